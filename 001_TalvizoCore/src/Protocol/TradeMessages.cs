namespace Talvizo.Core.Protocol;

/// <summary>Accept (<paramref name="Accept"/> = true) or refuse an incoming trade request.</summary>
public sealed record TradeRespond(string Name, bool Accept) : IClientMessage
{
    public MessageType Type => MessageType.TradeRespond;
    /// <summary>
    /// The 20 passed to String must match the 20 passed to ReadString, or the fields that follow
    /// misalign.
    /// </summary>
    public void WriteBody(PacketWriter w) => w.String(Name, 20).Bool(Accept);
    internal static TradeRespond Read(ref PacketReader r) => new(r.ReadString(20), r.ReadBool());
}

/// <summary>One stack in a trade offer: <paramref name="Slot"/> is the backpack slot,
/// <paramref name="Quantity"/> the amount to trade.</summary>
public readonly record struct WireTradeSlot(byte Slot, ushort Quantity);

/// <summary>Replaces the sender's whole trade offer with up to <see cref="MaxStacks"/> stacks.</summary>
public sealed record TradeOffer(IReadOnlyList<WireTradeSlot> Slots) : IClientMessage
{
    public const int MaxStacks = 4;

    public MessageType Type => MessageType.TradeOffer;

    public void WriteBody(PacketWriter w)
    {
        // The count goes out as one byte and the reader rejects anything above MaxStacks, so
        // callers must keep offers to four stacks or fewer.
        w.U8((byte)Slots.Count);
        foreach (var s in Slots) w.U8(s.Slot).U16(s.Quantity);
    }

    internal static TradeOffer Read(ref PacketReader r)
    {
        int count = r.ReadU8();
        // The count is checked before the list is allocated, so capacity stays bounded. A count of
        // zero gives an empty offer.
        if (count > MaxStacks) throw new ProtocolException($"Too many trade stacks ({count}).");
        var slots = new List<WireTradeSlot>(count);
        // Each stack is a slot byte then a U16 quantity, three bytes in all, so two stacks make a
        // body of 1 + 6 = 7 bytes. The field order must match WriteBody.
        for (int i = 0; i < count; i++) slots.Add(new WireTradeSlot(r.ReadU8(), r.ReadU16()));
        return new TradeOffer(slots);
    }

    // IReadOnlyList has no structural equality, so "same offer" compares content.
    public bool Equals(TradeOffer? o) =>
        o is not null && Slots.SequenceEqual(o.Slots);

    /// <summary>
    /// Hashing only the count agrees with SequenceEqual, since equal sequences always have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => Slots.Count;
}

/// <summary>Accept the given revision of the trade.</summary>
public sealed record TradeAccept(uint Revision) : IClientMessage
{
    public MessageType Type => MessageType.TradeAccept;
    public void WriteBody(PacketWriter w) => w.U32(Revision);
    internal static TradeAccept Read(ref PacketReader r) => new(r.ReadU32());
}

/// <summary>Confirm the given revision of the trade.</summary>
public sealed record TradeConfirm(uint Revision) : IClientMessage
{
    public MessageType Type => MessageType.TradeConfirm;
    public void WriteBody(PacketWriter w) => w.U32(Revision);
    internal static TradeConfirm Read(ref PacketReader r) => new(r.ReadU32());
}

/// <summary>Cancel the trade.</summary>
public sealed record TradeCancel : IClientMessage
{
    public MessageType Type => MessageType.TradeCancel;
    /// <summary>
    /// The body is empty; the message type alone carries the meaning.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static TradeCancel Read(ref PacketReader r) => new();
}

/// <summary>Someone asked to trade with you. <paramref name="Name"/> is them.</summary>
public sealed record TradeRequested(string Name) : IServerMessage
{
    public MessageType Type => MessageType.TradeRequested;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    internal static TradeRequested Read(ref PacketReader r) => new(r.ReadString(20));
}

/// <summary>One stack in a trade window, read-only: the item's catalog id, its quantity,
/// and its weight.</summary>
public readonly record struct WireTradeItem(string ItemId, ushort Quantity, uint Weight = 0);
