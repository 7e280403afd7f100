/*
 * Carries chunk traffic: a client request naming one chunk by coordinates, and the server reply
 * with that chunk's revision and tile contents. WriteBody and Read handle fields in matching
 * order, and snapshot equality compares both tile layers element by element.
 */
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>C2S. Lazily fetch a chunk.</summary>
public sealed record RequestChunk(ushort ChunkX, ushort ChunkY) : IClientMessage
{
    public MessageType Type => MessageType.RequestChunk;
    public void WriteBody(PacketWriter w) => w.U16(ChunkX).U16(ChunkY);
    internal static RequestChunk Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

/// <summary>S2C. The authoritative contents of a chunk that the client asked about.</summary>
public sealed record ChunkSnapshot(ushort ChunkX, ushort ChunkY, uint Revision, ChunkData Data) : IServerMessage
{
    public MessageType Type => MessageType.ChunkSnapshot;

    public void WriteBody(PacketWriter w)
    {
        w.U16(ChunkX).U16(ChunkY).U32(Revision);
        ChunkCodec.Write(w, Data);
    }

    /// <summary>
    /// C# evaluates constructor arguments left to right, so the three header fields are read before
    /// ChunkCodec.Read consumes the body, matching the order WriteBody uses.
    /// </summary>
    internal static ChunkSnapshot Read(ref PacketReader r)
        => new(r.ReadU16(), r.ReadU16(), r.ReadU32(), ChunkCodec.Read(ref r));

    public bool Equals(ChunkSnapshot? other)
        => other is not null
            && ChunkX == other.ChunkX
            && ChunkY == other.ChunkY
            && Revision == other.Revision
            && Data.Width == other.Data.Width
            && Data.Height == other.Data.Height
            && Data.Foreground.SequenceEqual(other.Data.Foreground)
            && Data.Background.SequenceEqual(other.Data.Background);

    /// <summary>
    /// Hashes only coordinates and revision; any two snapshots that Equals accepts agree on these,
    /// so equal values share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ChunkX, ChunkY, Revision);
}
