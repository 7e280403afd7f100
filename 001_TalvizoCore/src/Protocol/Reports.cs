namespace Talvizo.Core.Protocol;

/// <summary>Creative mode flag of the own character.</summary>
public sealed record YourCreative(bool On) : IServerMessage
{
    public MessageType Type => MessageType.YourCreative;
    public void WriteBody(PacketWriter w) => w.Bool(On);
    internal static YourCreative Read(ref PacketReader r) => new(r.ReadBool());
}

/// <summary>Patron purchase at the stated price.</summary>
public sealed record PatronBuyRequest(uint Price) : IClientMessage
{
    public MessageType Type => MessageType.PatronBuyRequest;
    public void WriteBody(PacketWriter w) => w.U32(Price);
    internal static PatronBuyRequest Read(ref PacketReader r) => new(r.ReadU32());
}

/// <summary>Patron status: remaining seconds of the patron flag, price
/// and days of the next purchase.</summary>
public sealed record YourPatron(uint SecondsLeft, uint Price, ushort Days) : IServerMessage
{
    public MessageType Type => MessageType.YourPatron;

    /// <summary>
    /// Field order must match Read: two u32 values, then a u16, ten bytes in all.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.U32(SecondsLeft).U32(Price).U16(Days);

    internal static YourPatron Read(ref PacketReader r)
    {
        uint left = r.ReadU32(), price = r.ReadU32();
        ushort days = r.ReadU16();
        // Rejects more than 400 days of patron time (400 × 86400 = 34,560,000 s) or a next
        // purchase of more than 90 days; the price is never range-checked.
        if (left > 400u * 86400u || days > 90)
            throw new ProtocolException($"Patron of {left} s, {days} days.");
        return new YourPatron(left, price, days);
    }
}
