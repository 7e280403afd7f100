using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Core.Protocol;

/// <summary>
/// One row of a player's staff-only history. <c>Since</c> is the first time
/// the action happened when consecutive identical ones have been folded into
/// it - login/logout rows turn into "login x14" rather than filling the
/// window, and that count is the whole point of asking; <c>Times</c> is how
/// many it stands for.
/// </summary>
public sealed record HistoryRow(DateTimeOffset At, DateTimeOffset Since,
    string World, string Kind, ushort Times, IReadOnlyList<HistoryItem> Items, string Note)
{
    /// <summary>
    /// Record equality would compare Items by reference, so this compares the items in order, and
    /// two rows decoded from the same bytes still come out equal.
    /// </summary>
    public bool Equals(HistoryRow? other) =>
        other is not null && At == other.At && Since == other.Since && World == other.World
        && Kind == other.Kind && Times == other.Times && Items.SequenceEqual(other.Items)
        && Note == other.Note;

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal rows always get the same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(At, Kind, Times);
}

/// <summary>
/// Recent log entries that mention one player. Sent only to staff, and only
/// when they ask (<see cref="ModRequest"/>) - a player's IP and movements are
/// not for everyone, which is why a profile the player asks for about
/// themselves can never come back with one.
/// </summary>
public sealed record StaffHistory(string Target, ushort Actions, bool More,
    IReadOnlyList<HistoryRow> Rows) : IServerMessage
{
    /// <summary>
    /// The writer caps at this many rows and the reader rejects more, so both sides must keep the
    /// same value.
    /// </summary>
    public const int MaxRows = 600;

    public const int MaxItems = 12;
    public const int MaxKindChars = 40;
    public const int MaxNoteChars = 60;

    public MessageType Type => MessageType.StaffHistory;

    /// <summary>
    /// The field order here is the wire format; Read must consume fields in exactly this sequence.
    /// </summary>
    public void WriteBody(PacketWriter w)
    {
        w.String(Target, 20).U16(Actions).Bool(More)
         .U16((ushort)Math.Min(MaxRows, Rows.Count));
        foreach (var row in Rows.Take(MaxRows))
        {
            // Times go out as Unix milliseconds, so anything finer than a millisecond is lost and
            // a decoded row may not equal the one that was sent.
            w.I64(row.At.ToUnixTimeMilliseconds()).I64(row.Since.ToUnixTimeMilliseconds())
             .String(row.World, 24).String(row.Kind, MaxKindChars).U16(row.Times)
             .U8((byte)Math.Min(MaxItems, row.Items.Count));
            foreach (var item in row.Items.Take(MaxItems)) w.String(item.ItemId, 48).U32(item.Count);
            w.String(row.Note, MaxNoteChars);
        }
    }

    internal static StaffHistory Read(ref PacketReader r)
    {
        var target = r.ReadString(20);
        var actions = r.ReadU16();
        var more = r.ReadBool();
        int rows = r.ReadU16();
        // The check runs before allocating, so a hostile count cannot size the list beyond the
        // cap.
        if (rows > MaxRows) throw new ProtocolException("Too many history rows.");
        var list = new List<HistoryRow>(rows);
        for (var i = 0; i < rows; i++)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadI64());
            var since = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadI64());
            var world = r.ReadString(24);
            var kind = r.ReadString(MaxKindChars);
            var times = r.ReadU16();
            int items = r.ReadU8();
            // A count byte can reach 255, so it is checked against the cap before anything is
            // read.
            if (items > MaxItems) throw new ProtocolException("Too many items in a history row.");
            var stacks = new List<HistoryItem>(items);
            for (var j = 0; j < items; j++) stacks.Add(new HistoryItem(r.ReadString(48), r.ReadU32()));
            // The note is read last because it follows the items on the wire.
            list.Add(new HistoryRow(at, since, world, kind, times, stacks, r.ReadString(MaxNoteChars)));
        }
        return new StaffHistory(target, actions, more, list);
    }

    /// <summary>
    /// Compares Rows element by element, which relies on HistoryRow's own Equals.
    /// </summary>
    public bool Equals(StaffHistory? other) =>
        other is not null && Target == other.Target && Actions == other.Actions
        && More == other.More && Rows.SequenceEqual(other.Rows);

    public override int GetHashCode() => HashCode.Combine(Target, Rows.Count);
}
