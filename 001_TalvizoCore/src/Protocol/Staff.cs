using System.Linq;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;

namespace Talvizo.Core.Protocol;

/// <summary>A player's current details, sent on a staff request.</summary>
/// <param name="AreaLocks">Area lock flags, sent as a u16.</param>
/// <param name="AreaWorlds">Worlds listed for the player's areas.</param>
public sealed record StaffPlayerInfo(
    string Name,
    bool Online,
    string World,
    long Gems,
    IReadOnlyList<SlotChange> Bag,
    IReadOnlyList<string> WorldLocks,
    ushort AreaLocks,
    IReadOnlyList<string> AreaWorlds) : IServerMessage
{
    public const int MaxWorlds = 64;
    public MessageType Type => MessageType.StaffPlayerInfo;

    public void WriteBody(PacketWriter w)
    {
        w.String(Name, 20).Bool(Online).String(World, 24).I64(Gems);
        // Slots whose Stack is null are dropped and never sent, so a read-back Bag holds only
        // filled slots and can be shorter than the one written.
        var bag = Bag.Where(c => c.Stack is not null).ToList();
        w.U16((ushort)bag.Count);
        foreach (var c in bag)
            w.U16((ushort)c.Slot).String(c.Stack!.Value.ItemId, 48).U16((ushort)c.Stack.Value.Quantity);

        // The two world lists, each capped at MaxWorlds and preceded by its count.
        foreach (var ids in new[] { WorldLocks, AreaWorlds })
        {
            // Lists longer than MaxWorlds are cut to their first 64 entries, which keeps the count
            // within the reader's limit; a list of 70 sends 64.
            var shown = ids.Take(MaxWorlds).ToList();
            w.U16((ushort)shown.Count);
            foreach (var id in shown) w.String(id, 24);
        }
        w.U16(AreaLocks);
    }

    internal static StaffPlayerInfo Read(ref PacketReader r)
    {
        var name = r.ReadString(20);
        var online = r.ReadBool();
        var world = r.ReadString(24);
        var gems = r.ReadI64();

        var n = r.ReadU16();
        // The reader allows at most 128 bag entries and slots below 128, with a quantity of at
        // least 1, so a written Bag outside those limits fails on read.
        if (n > 128) throw new ProtocolException("Too many bag slots.");
        var bag = new List<SlotChange>(n);
        for (var i = 0; i < n; i++)
        {
            var slot = r.ReadU16();
            var item = r.ReadString(48);
            var q = r.ReadU16();
            if (slot >= 128 || q == 0) throw new ProtocolException("Bad bag slot.");
            bag.Add(new SlotChange(slot, new ItemStack(item, q)));
        }

        var lists = new List<string>[2];
        for (var l = 0; l < 2; l++)
        {
            var k = r.ReadU16();
            // The count is checked before any strings are read, so an oversized count fails at
            // once instead of reading on.
            if (k > MaxWorlds) throw new ProtocolException("Too many worlds.");
            lists[l] = new List<string>(k);
            for (var i = 0; i < k; i++) lists[l].Add(r.ReadString(24));
        }
        // AreaLocks is read here, after both world lists, because the writer puts it last; the
        // constructor takes it before AreaWorlds, so the argument order differs from the wire
        // order.
        return new StaffPlayerInfo(name, online, world, gems, bag, lists[0], r.ReadU16(), lists[1]);
    }

    /// <summary>
    /// Compares the lists element by element, since the record's default equality would compare
    /// list references.
    /// </summary>
    public bool Equals(StaffPlayerInfo? o) => o is not null
        && Name == o.Name && Online == o.Online && World == o.World && Gems == o.Gems
        && Bag.SequenceEqual(o.Bag) && WorldLocks.SequenceEqual(o.WorldLocks)
        && AreaLocks == o.AreaLocks && AreaWorlds.SequenceEqual(o.AreaWorlds);
    /// <summary>
    /// Hashes only a few fields, which stays consistent with Equals because equal values always
    /// share Name, Gems and Bag length.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Gems, Bag.Count);
}

/// <summary>
/// A staff role granted to the player. <c>Player</c> is rejected on read.
/// </summary>
public sealed record Promoted(StaffRole Role) : IServerMessage
{
    public MessageType Type => MessageType.Promoted;

    public void WriteBody(PacketWriter w) => w.U8((byte)Role);

    internal static Promoted Read(ref PacketReader r)
    {
        var role = (StaffRole)r.ReadU8();
        // Any byte that is not a defined StaffRole is rejected along with Player.
        if (!Enum.IsDefined(role) || role == StaffRole.Player) throw new ProtocolException("Bad promotion.");
        return new Promoted(role);
    }
}

/// <summary>
/// How many bug reports a moderator has helped with.
/// </summary>
public sealed record BugReportsHelped(ushort Count) : IServerMessage
{
    public MessageType Type => MessageType.BugReportsHelped;
    public void WriteBody(PacketWriter w) => w.U16(Count);
    internal static BugReportsHelped Read(ref PacketReader r) => new(r.ReadU16());
}

/// <summary>One player report.</summary>
/// <param name="Number">The report's number.</param>
/// <param name="World">The world the report refers to.</param>
/// <param name="MinutesAgo">How many minutes ago the report was filed.</param>
/// <param name="RecentChat">The target's recent chat lines.</param>
/// <param name="TargetOnline">Whether the target is online.</param>
/// <param name="TargetWorld">The world the target is in.</param>
public readonly record struct ReportEntry(
    uint Number, string Target, string Reporter, string Reason,
    string World, uint MinutesAgo, string RecentChat, bool TargetOnline, string TargetWorld);

/// <summary>The list of player reports shown to staff.</summary>
/// <param name="Open">Whether reports are open.</param>
public sealed record StaffReports(bool Open, IReadOnlyList<ReportEntry> Reports) : IServerMessage
{
    public const int MaxReports = 50;
    public const int MaxChat = 600;

    public MessageType Type => MessageType.StaffReports;

    public void WriteBody(PacketWriter w)
    {
        // Unlike the world lists, Reports is not capped when written, so more than MaxReports
        // entries fail on read.
        w.Bool(Open).U16((ushort)Reports.Count);
        foreach (var rp in Reports)
            w.U32(rp.Number).String(rp.Target, 20).String(rp.Reporter, 20)
             .String(rp.Reason, 200).String(rp.World, 24).U32(rp.MinutesAgo)
             .String(rp.RecentChat, MaxChat).Bool(rp.TargetOnline).String(rp.TargetWorld, 24);
    }

    internal static StaffReports Read(ref PacketReader r)
    {
        var open = r.ReadBool();
        var n = r.ReadU16();
        // Checked before the list is sized, so the capacity never exceeds MaxReports.
        if (n > MaxReports) throw new ProtocolException("Too many reports.");
        var list = new List<ReportEntry>(n);
        // The arguments are evaluated left to right, which matches the field order the writer
        // uses.
        for (var i = 0; i < n; i++)
            list.Add(new ReportEntry(r.ReadU32(), r.ReadString(20), r.ReadString(20),
                r.ReadString(200), r.ReadString(24), r.ReadU32(), r.ReadString(MaxChat),
                r.ReadBool(), r.ReadString(24)));
        return new StaffReports(open, list);
    }

    public bool Equals(StaffReports? o) => o is not null && Open == o.Open
        && Reports.SequenceEqual(o.Reports);
    public override int GetHashCode() => HashCode.Combine(Open, Reports.Count);
}

/// <summary>An item and how many of it a player has been seen with.</summary>
public readonly record struct HistoryItem(string ItemId, uint Count);
