namespace Talvizo.Core.Protocol;

/// <summary>Throw away the <paramref name="Quantity"/> items in <paramref name="Slot"/> at your feet;
/// the server spawns them as a pickup there (kept off the floor decos).</summary>
public sealed record DropItemRequest(byte Slot, ushort Quantity) : IClientMessage
{
    public MessageType Type => MessageType.DropItemRequest;

    /// <summary>
    /// Three-byte body: one slot byte, then a 16-bit quantity.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U8(Slot).U16(Quantity);

    internal static DropItemRequest Read(ref PacketReader r) => new(r.ReadU8(), r.ReadU16());
}
