using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>A tile changed. Carries the tile's new revision so the
/// client's chunk can pass the conflict check.</summary>
public sealed record TileChangeEvent
    (ushort X, ushort Y, TileLayer Layer, string? TileId, uint ChunkRevision)
    : IServerMessage
{
    public MessageType Type => MessageType.TileChangeEvent;

    /// <summary>
    /// An absent tile goes out as an empty string capped at 48, so the reader's 48-character limit
    /// always accepts what this writer emits.
    /// </summary>
    public void WriteBody(PacketWriter w) => w
        .U16(X).U16(Y).Enum(Layer).String(TileId ?? "", 48)
        .U32(ChunkRevision);

    /// <summary>
    /// Fields are read in the exact order WriteBody writes them; reordering either side
    /// desynchronises every later field.
    /// </summary>
    internal static TileChangeEvent Read(ref PacketReader r)
    {
        var x = r.ReadU16();
        var y = r.ReadU16();
        var layer = r.ReadEnum<TileLayer>();
        var tile = r.ReadString(48);
        // An empty id means the tile was cleared, so only non-empty ids are checked against the
        // codec's id rules.
        if (tile.Length > 0 && !ChunkCodec.IsValidId(tile))
            throw new ProtocolException($"Invalid tile id '{tile}'.");
        // The revision is read last, after the id has passed, matching its position on the wire.
        return new TileChangeEvent(x, y, layer, tile.Length == 0 ? null : tile, r.ReadU32());
    }
}

/// <summary>A chunk left the client's interest set. The client drops
/// it and every outgoing action touching it clears from the ledger.</summary>
public sealed record ChunkUnloaded(ushort ChunkX, ushort ChunkY) : IServerMessage
{
    public MessageType Type => MessageType.ChunkUnloaded;
    /// <summary>
    /// Chunk coordinates, not tile coordinates; two unsigned 16-bit values and nothing else.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(ChunkX).U16(ChunkY);
    internal static ChunkUnloaded Read(ref PacketReader r)
        => new(r.ReadU16(), r.ReadU16());
}

/// <summary>The server ended this client's world session. Explicit
/// rather than a silent EOF: a character whose prefab registry no longer
/// contains their class is shown a clear error instead of looking
/// like a timeout.</summary>
public sealed record LeftWorld(LeftWorldReason Reason)
    : IServerMessage
{
    public MessageType Type => MessageType.LeftWorld;
    public void WriteBody(PacketWriter w) => w.Enum(Reason);
    /// <summary>
    /// The reason is the whole body, so an unknown reason fails in ReadEnum rather than passing
    /// through.
    /// </summary>
    internal static LeftWorld Read(ref PacketReader r)
        => new(r.ReadEnum<LeftWorldReason>());
}
