/*
 * Carries the staff-only lock report for one account: its target name, the worlds it is locked out
 * of one by one, an area-lock count, and the world names under those area locks. WriteBody and
 * Read use the same field order. Both lists are capped at MaxWorlds: the writer cuts off the
 * excess without error, and the reader throws on any larger count through the shared Names helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Core.Protocol;

/// <summary>
/// What one account has been kept out of, by world as <c>AREA/name</c> and by
/// area all worlds at once. Staff-only and on request.
/// </summary>
public sealed record StaffWorlds(string Target, IReadOnlyList<string> WorldLocks,
    ushort AreaLocks, IReadOnlyList<string> AreaWorlds) : IServerMessage
{
    public const int MaxWorlds = 500;

    public MessageType Type => MessageType.StaffWorlds;

    public void WriteBody(PacketWriter w)
    {
        // The count is clamped so it matches what Take writes below; with 650 locks, the prefix
        // says 500 and exactly 500 names follow.
        w.String(Target, 20).U16((ushort)Math.Min(MaxWorlds, WorldLocks.Count));
        foreach (var id in WorldLocks.Take(MaxWorlds)) w.String(id, 24);
        // AreaLocks sits between the two lists, so Read must take it after the first Names call;
        // moving it on either side misreads every later field.
        w.U16(AreaLocks).U16((ushort)Math.Min(MaxWorlds, AreaWorlds.Count));
        foreach (var id in AreaWorlds.Take(MaxWorlds)) w.String(id, 24);
    }

    internal static StaffWorlds Read(ref PacketReader r)
    {
        var target = r.ReadString(20);
        var worlds = Names(ref r);
        var areaLocks = r.ReadU16();
        return new StaffWorlds(target, worlds, areaLocks, Names(ref r));
    }

    private static List<string> Names(ref PacketReader r)
    {
        int count = r.ReadU16();
        // The count is checked before the list is sized from it; a count of 0 gives an empty list.
        if (count > MaxWorlds) throw new ProtocolException("Too many worlds.");
        var list = new List<string>(count);
        for (var i = 0; i < count; i++) list.Add(r.ReadString(24));
        return list;
    }

    public bool Equals(StaffWorlds? other) =>
        other is not null && Target == other.Target && AreaLocks == other.AreaLocks
        && WorldLocks.SequenceEqual(other.WorldLocks) && AreaWorlds.SequenceEqual(other.AreaWorlds);

    /// <summary>
    /// Only the name and counts are hashed, so any two records that Equals accepts also get the
    /// same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Target, WorldLocks.Count, AreaLocks);
}
