namespace Talvizo.Core.Protocol;

/// <summary>Choose an inventory slot as the active tool.</summary>
public sealed record HotbarSelectRequest(byte Index) : IClientMessage
{
    public MessageType Type => MessageType.HotbarSelectRequest;

    public void WriteBody(PacketWriter w) => w.U8(Index);

    /// <summary>
    /// Index is read as written; no range check against the slot count happens here.
    /// </summary>
    internal static HotbarSelectRequest Read(ref PacketReader r) => new(r.ReadU8());
}
