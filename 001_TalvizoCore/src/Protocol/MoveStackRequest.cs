namespace Talvizo.Core.Protocol;

/// <summary>Move <paramref name="Quantity"/> items from one slot to another. Empty destination ⇒ split;
/// same id ⇒ stack; different ⇒ swap.</summary>
public sealed record MoveStackRequest(byte FromSlot, byte ToSlot, ushort Quantity) : IClientMessage
{
    public MessageType Type => MessageType.MoveStackRequest;

    /// <summary>
    /// Quantity is 16-bit, so a single move carries at most 65535 items.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U8(FromSlot).U8(ToSlot).U16(Quantity);

    /// <summary>
    /// Fields are read in the same order WriteBody writes them; reordering either side breaks the
    /// other.
    /// </summary>
    internal static MoveStackRequest Read(ref PacketReader r) => new(r.ReadU8(), r.ReadU8(), r.ReadU16());
}
