/*
 * Carries a tree cell's coordinates and a removal reason from server to client, as two 16-bit
 * values then the reason.
 */
namespace Talvizo.Core.Protocol;

/// <summary>Server confirms the state of a tree cell.</summary>
public sealed record TreeRemoved(ushort X, ushort Y, TreeRemovedReason Reason) : IServerMessage
{
    public MessageType Type => MessageType.TreeRemoved;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).Enum(Reason);

    /// <summary>
    /// Reads fields in the order WriteBody writes them, so changing either order breaks decoding.
    /// </summary>
    internal static TreeRemoved Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadEnum<TreeRemovedReason>());
}
