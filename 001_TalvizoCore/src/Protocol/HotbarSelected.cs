/*
 * Server message whose body is just the one-byte Index, read exactly as written.
 */
namespace Talvizo.Core.Protocol;

public sealed record HotbarSelected(byte Index) : IServerMessage
{
    public MessageType Type => MessageType.HotbarSelected;

    public void WriteBody(PacketWriter w) => w.U8(Index);

    internal static HotbarSelected Read(ref PacketReader r) => new(r.ReadU8());
}
