/*
 * Carries a friend request by name, written and read as one string limited to 20 characters.
 */
namespace Talvizo.Core.Protocol;

public sealed record FriendRequest(string Name) : IClientMessage
{
    public MessageType Type => MessageType.FriendRequest;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    internal static FriendRequest Read(ref PacketReader r) => new(r.ReadString(20));
}
