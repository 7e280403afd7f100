/*
 * Defines server-to-client messages for path progress, a player death at an X/Y position, and
 * haunted-run timing. In each record, WriteBody and the static Read lay out the same fields in the
 * same order, which keeps both ends in step.
 */
namespace Talvizo.Core.Protocol;

public readonly record struct WirePath(string Id, byte Rank, uint Count, uint Target);

public sealed record PathsState(string Active, IReadOnlyList<WirePath> Paths) : IServerMessage
{
    public MessageType Type => MessageType.PathsState;

    public void WriteBody(PacketWriter w)
    {
        // The path count goes on the wire as one byte, followed by one Id, Rank, Count, Target
        // entry per path.
        w.String(Active, 24).U8((byte)Paths.Count);
        foreach (var p in Paths) w.String(p.Id, 24).U8(p.Rank).U32(p.Count).U32(p.Target);
    }
    internal static PathsState Read(ref PacketReader r)
    {
        var active = r.ReadString(24);
        int n = r.ReadU8();
        // Rejects a count above MaxPaths before the list is sized by it.
        if (n > ProtocolConstants.MaxPaths) throw new ProtocolException($"{n} paths");
        var paths = new List<WirePath>(n);
        for (int i = 0; i < n; i++)
            paths.Add(new WirePath(r.ReadString(24), r.ReadU8(), r.ReadU32(), r.ReadU32()));
        return new PathsState(active, paths);
    }
    /// <summary>
    /// Compares the path lists element by element, since record equality would compare only the
    /// list references. The hash uses just the count, which still agrees with Equals because equal
    /// lists have equal counts.
    /// </summary>
    public bool Equals(PathsState? o) => o is not null && Active == o.Active && Paths.SequenceEqual(o.Paths);
    public override int GetHashCode() => HashCode.Combine(Active, Paths.Count);
}

public sealed record PlayerDied(uint PlayerId, ushort X, ushort Y) : IServerMessage
{
    public MessageType Type => MessageType.PlayerDied;
    public void WriteBody(PacketWriter w) => w.U32(PlayerId).U16(X).U16(Y);
    internal static PlayerDied Read(ref PacketReader r) => new(r.ReadU32(), r.ReadU16(), r.ReadU16());
}

public sealed record HauntedRunState(HauntedRunStatus Status, ushort LimitSeconds, uint ElapsedMs)
    : IServerMessage
{
    public MessageType Type => MessageType.HauntedRunState;
    public void WriteBody(PacketWriter w) => w.U8((byte)Status).U16(LimitSeconds).U32(ElapsedMs);
    internal static HauntedRunState Read(ref PacketReader r)
    {
        byte b = r.ReadU8();
        // Checks the status byte against the enum before casting, so an undefined value fails here
        // instead of reaching callers.
        if (!Enum.IsDefined((HauntedRunStatus)b)) throw new ProtocolException($"Unknown run status {b}.");
        return new((HauntedRunStatus)b, r.ReadU16(), r.ReadU32());
    }
}
