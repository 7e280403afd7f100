/*
 * Defines the binary form of the store offer list as a server message. StoreOffers writes a count
 * byte and then each WireOffer, and Read mirrors that field order exactly, so the write and read
 * sides must change together. WireOffer.From builds the wire form from a StoreOffer and turns each
 * roll's pool weights into per-mille values. Reading checks ids, enum bytes, counts and roll
 * values, and throws ProtocolException on bad input. Equality compares list contents rather than
 * list references.
 */
using Talvizo.Core.Items;
namespace Talvizo.Core.Protocol;

public readonly record struct WireOfferItem(string ItemId, ushort Value);

public sealed record WireRoll(byte Count, IReadOnlyList<WireOfferItem> Odds)
{
    /// <summary>
    /// Default record equality would compare the Odds list by reference, so this compares its
    /// elements in order instead. The hash uses only Count and the list length, which stays
    /// consistent with this equality.
    /// </summary>
    public bool Equals(WireRoll? o) => o is not null && Count == o.Count && Odds.SequenceEqual(o.Odds);

    public override int GetHashCode() => HashCode.Combine(Count, Odds.Count);
}

public sealed record WireOffer(string OfferId, string ItemId, ushort Quantity, uint Price)
{
    public string Name { get; init; } = "";
    public StoreSection Section { get; init; } = StoreSection.Items;
    public Currency Currency { get; init; } = Currency.Gems;
    public string Art { get; init; } = "";
    public IReadOnlyList<WireOfferItem> Fixed { get; init; } = [];
    public IReadOnlyList<WireRoll> Rolls { get; init; } = [];
    public uint EndsAt { get; init; }

    /// <summary>
    /// Fixed and Rolls are compared element by element, and each roll in turn uses WireRoll's
    /// content equality.
    /// </summary>
    public bool Equals(WireOffer? o) => o is not null && OfferId == o.OfferId && ItemId == o.ItemId
        && Quantity == o.Quantity && Price == o.Price && Name == o.Name && Section == o.Section
        && Currency == o.Currency && Art == o.Art && Fixed.SequenceEqual(o.Fixed)
        && Rolls.SequenceEqual(o.Rolls) && EndsAt == o.EndsAt;

    public override int GetHashCode() => HashCode.Combine(OfferId, Price);

    internal void Write(PacketWriter w)
    {
        // The string limits are 48 for the item id and art and 32 for the name, and Read uses the
        // same limits in the same order.
        w.String(OfferId, ProtocolConstants.MaxOfferIdChars).String(ItemId, 48).U16(Quantity).U32(Price)
            .String(Name, 32).U8((byte)Section).U8((byte)Currency).String(Art, 48);
        WriteItems(w, Fixed);
        // The roll count and each list count are written as one byte each, and Read rejects more
        // than StoreCatalog.MaxRolls rolls.
        w.U8((byte)Rolls.Count);
        foreach (var roll in Rolls) { w.U8(roll.Count); WriteItems(w, roll.Odds); }
        w.U32(EndsAt);
    }

    internal static WireOffer Read(ref PacketReader r)
    {
        var id = r.ReadString(ProtocolConstants.MaxOfferIdChars);
        var item = r.ReadString(48);
        if (!World.ChunkCodec.IsValidId(item)) throw new ProtocolException($"Invalid offer item '{item}'.");
        var quantity = r.ReadU16();
        var price = r.ReadU32();
        var name = r.ReadString(32);
        var section = r.ReadU8();
        // The raw byte is checked with Enum.IsDefined before it is cast, so an unknown section is
        // rejected rather than stored.
        if (!Enum.IsDefined((StoreSection)section)) throw new ProtocolException($"Unknown store section {section}.");
        var currency = r.ReadU8();
        if (!Enum.IsDefined((Currency)currency)) throw new ProtocolException($"Unknown currency {currency}.");
        var art = r.ReadString(48);
        // Art may be empty, but any non-empty value must be a valid id.
        if (art.Length > 0 && !World.ChunkCodec.IsValidId(art)) throw new ProtocolException($"Invalid offer art '{art}'.");
        var fixed_ = ReadItems(ref r);
        var rollCount = r.ReadU8();
        if (rollCount > StoreCatalog.MaxRolls) throw new ProtocolException($"Too many rolls ({rollCount}).");
        var rolls = new List<WireRoll>(rollCount);
        for (var i = 0; i < rollCount; i++)
        {
            var count = r.ReadU8();
            var odds = ReadItems(ref r);
            // Each roll needs a count of at least 1, at least one entry, and every value in the
            // range 1 to 1000, which is the range From produces.
            if (count == 0 || odds.Count == 0 || odds.Any(o => o.Value is 0 or > 1000))
                throw new ProtocolException("Invalid roll.");
            rolls.Add(new WireRoll(count, odds));
        }
        var endsAt = r.ReadU32();
        return new WireOffer(id, item, quantity, price)
        {
            Name = name, Section = (StoreSection)section, Currency = (Currency)currency, Art = art,
            Fixed = fixed_, Rolls = rolls, EndsAt = endsAt,
        };
    }

    private static void WriteItems(PacketWriter w, IReadOnlyList<WireOfferItem> items)
    {
        w.U8((byte)items.Count);
        foreach (var item in items) w.String(item.ItemId, 48).U16(item.Value);
    }

    private static IReadOnlyList<WireOfferItem> ReadItems(ref PacketReader r)
    {
        var count = r.ReadU8();
        // Each Fixed or Odds list holds at most 32 entries.
        if (count > 32) throw new ProtocolException($"Too many offer items ({count}).");
        var items = new List<WireOfferItem>(count);
        for (var i = 0; i < count; i++)
        {
            var id = r.ReadString(48);
            if (!World.ChunkCodec.IsValidId(id)) throw new ProtocolException($"Invalid offer item '{id}'.");
            items.Add(new WireOfferItem(id, r.ReadU16()));
        }
        return items;
    }

    public static WireOffer From(StoreOffer o) => new(o.Id, o.ItemId, (ushort)o.Quantity, (uint)o.Price)
    {
        Name = o.Name, Section = o.Section, Currency = o.Currency, Art = o.Art,
        Fixed = [.. o.Fixed.Select(f => new WireOfferItem(f.ItemId, (ushort)f.Quantity))],
        Rolls = [.. o.Rolls.Select(roll => new WireRoll((byte)roll.Count,
            [.. roll.Pool.Select(p => new WireOfferItem(p.ItemId,
                (ushort)Math.Clamp((int)Math.Round(p.Weight * 1000d / roll.TotalWeight), 1, 1000)))])
        )],
        EndsAt = (uint)Math.Clamp(o.Until?.ToUnixTimeSeconds() ?? 0, 0, uint.MaxValue),
    };
}

public sealed record StoreOffers(IReadOnlyList<WireOffer> Offers) : IServerMessage
{
    public MessageType Type => MessageType.StoreOffers;

    public void WriteBody(PacketWriter w)
    {
        w.U8((byte)Offers.Count);
        foreach (var offer in Offers) offer.Write(w);
    }

    internal static StoreOffers Read(ref PacketReader r)
    {
        var count = r.ReadU8();
        // Read caps the offer count at ProtocolConstants.MaxStoreOffers.
        if (count > ProtocolConstants.MaxStoreOffers) throw new ProtocolException($"Too many store offers ({count}).");
        var offers = new List<WireOffer>(count);
        for (var i = 0; i < count; i++) offers.Add(WireOffer.Read(ref r));
        return new StoreOffers(offers);
    }

    public bool Equals(StoreOffers? o) => o is not null && Offers.SequenceEqual(o.Offers);

    /// <summary>
    /// The hash uses only the list length, so equal lists always get equal hashes.
    /// </summary>
    public override int GetHashCode() => Offers.Count;
}
