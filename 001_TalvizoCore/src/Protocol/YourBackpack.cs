/*
 * Carries the server's bag status, writing occupied slots, the slot maximum and the next price in
 * the fixed order that Read mirrors and validates.
 */
namespace Talvizo.Core.Protocol;

/// <summary>Bag state: slots occupied, maximum and the next purchase price.</summary>
public sealed record YourBackpack(byte Slots, byte MaxSlots, uint NextPrice) : IServerMessage
{
    public MessageType Type => MessageType.YourBackpack;

    public void WriteBody(PacketWriter w) => w.U8(Slots).U8(MaxSlots).U32(NextPrice);

    internal static YourBackpack Read(ref PacketReader r)
    {
        byte slots = r.ReadU8(), max = r.ReadU8();
        // Both counts must be 0–128 and occupancy cannot exceed the maximum; e.g. 5/4 throws
        // before the price is read.
        if (slots > 128 || max > 128 || slots > max)
            throw new ProtocolException($"Bag of {slots}/{max} slots.");
        return new YourBackpack(slots, max, r.ReadU32());
    }
}
