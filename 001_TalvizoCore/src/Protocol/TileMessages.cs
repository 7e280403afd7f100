namespace Talvizo.Core.Protocol;

/// <summary>Break a part (main OR detail). The main resolves the whole
/// composite; a detail breaks only itself. No client timestamp.</summary>
public sealed record TileBreakRequest(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.TileBreakRequest;
    /// <summary>
    /// Only coordinates travel; which part breaks is decided from what sits at that tile.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static TileBreakRequest Read(ref PacketReader r)
        => new(r.ReadU16(), r.ReadU16());
}

/// <summary>Place the build's tile. Rotation rides the build
/// rather than the request: the client places at the build it has selected.
/// No client timestamp.</summary>
public sealed record TilePlaceRequest(ushort X, ushort Y, byte Slot)
    : IClientMessage
{
    public MessageType Type => MessageType.TilePlaceRequest;
    /// <summary>
    /// Slot is a single byte, so a request can name at most 256 slots.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U8(Slot);
    internal static TilePlaceRequest Read(ref PacketReader r)
        => new(r.ReadU16(), r.ReadU16(), r.ReadU8());
}
