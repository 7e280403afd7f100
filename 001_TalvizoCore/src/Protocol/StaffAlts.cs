using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Core.Protocol;

/// <param name="Name">A screen name, so it runs in display casing; the client
/// folds case for matching, never for showing.</param>
/// <param name="SameComputer">They have used a computer this one has used, so
/// they are the same person on a second account - the strongest reason there is
/// to suspect ban evasion.</param>
/// <param name="SameAddress">They have connected from the same place.</param>
/// <param name="Banned">They are in the ban list right now.</param>
/// <param name="Online">They are playing now.</param>
public readonly record struct AltEntry(string Name, bool SameComputer, bool SameAddress,
    bool Banned, bool Online);

/// <summary>
/// Accounts linked to one player, staff-only and on request: the same computer,
/// the same place, banned or about to be. None of that belongs on a public
/// profile, which is why the player cannot have it about themselves.
/// </summary>
public sealed record StaffAlts(string Target, IReadOnlyList<AltEntry> Accounts) : IServerMessage
{
    /// <summary>
    /// The writer clamps to this value and the reader rejects anything above it; both sides depend
    /// on the same number.
    /// </summary>
    public const int MaxAccounts = 200;

    public MessageType Type => MessageType.StaffAlts;

    public void WriteBody(PacketWriter w)
    {
        // The prefix matches the Take below, so a reader never expects more entries than were
        // written.
        w.String(Target, 20).U16((ushort)Math.Min(MaxAccounts, Accounts.Count));
        foreach (var account in Accounts.Take(MaxAccounts))
        {
            // The four flags go in a fixed order, and Read takes them positionally in that same
            // order.
            w.String(account.Name, 20)
             .Bool(account.SameComputer).Bool(account.SameAddress).Bool(account.Banned).Bool(account.Online);
        }
    }

    internal static StaffAlts Read(ref PacketReader r)
    {
        var target = r.ReadString(20);
        int count = r.ReadU16();
        // Rejected before the list is sized, so a forged count cannot force a large allocation.
        if (count > MaxAccounts) throw new ProtocolException("Too many accounts.");
        var list = new List<AltEntry>(count);
        for (var i = 0; i < count; i++)
            list.Add(new AltEntry(r.ReadString(20),
                r.ReadBool(), r.ReadBool(), r.ReadBool(), r.ReadBool()));
        return new StaffAlts(target, list);
    }

    public bool Equals(StaffAlts? other) =>
        other is not null && Target == other.Target && Accounts.SequenceEqual(other.Accounts);

    public override int GetHashCode() => HashCode.Combine(Target, Accounts.Count);
}
