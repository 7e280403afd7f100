/*
 * Defines the wire messages for gear and the store. These are a client request to equip one slot,
 * and server notices of a player's changed look, the mover's worn gear with its stat values, and a
 * store purchase with each item's value. Each message writes its body with PacketWriter and
 * rebuilds it from PacketReader in the same field order. Out-of-range values are rejected on read
 * with ProtocolException.
 */
using System.Buffers.Binary;

namespace Talvizo.Core.Protocol;

/// <summary>Client → server: equip the piece in gear slot <c>slot</c>.</summary>
public sealed record EquipRequest(byte Slot) : IClientMessage
{
    public MessageType Type => MessageType.EquipRequest;
    public void WriteBody(PacketWriter w) => w.U8(Slot);
    internal static EquipRequest Read(ref PacketReader r) => new(r.ReadU8());
}

/// <summary>Server → area: a player's worn look changed.</summary>
public sealed record PlayerLookChanged(uint PlayerId, IReadOnlyList<string> Look) : IServerMessage
{
    public MessageType Type => MessageType.PlayerLookChanged;

    public void WriteBody(PacketWriter w)
    {
        w.U32(PlayerId);
        // The look list goes through WireLook, the same encoding YourGear uses for its worn list.
        WireLook.Write(w, Look);
    }

    internal static PlayerLookChanged Read(ref PacketReader r) => new(r.ReadU32(), WireLook.Read(ref r));

    /// <summary>
    /// Compares the look lists element by element in order, because the record's generated equality
    /// would compare the list references instead.
    /// </summary>
    public bool Equals(PlayerLookChanged? o) => o is not null && PlayerId == o.PlayerId && Look.SequenceEqual(o.Look);

    /// <summary>
    /// Hashes only the list count, so equal messages always hash alike. Lists that differ only in
    /// content share a hash but still compare unequal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PlayerId, Look.Count);
}

/// <summary>Server → mover: the worn gear and the stats it grants.</summary>
public sealed record YourGear(IReadOnlyList<string> Worn, byte AirJumps, ushort RunSpeedPermille,
    byte BreakBonus, bool SlowFall = false, bool Flying = false, ushort InvertedSeconds = 0) : IServerMessage
{
    public MessageType Type => MessageType.YourGear;

    public void WriteBody(PacketWriter w)
    {
        WireLook.Write(w, Worn);
        // Packs the two flags into one byte, with SlowFall as bit 0 and Flying as bit 1. Both set
        // gives 3, and neither gives 0.
        w.U8(AirJumps).U16(RunSpeedPermille).U8(BreakBonus).U8((byte)((SlowFall ? 1 : 0) | (Flying ? 2 : 0))).U16(InvertedSeconds);
    }

    internal static YourGear Read(ref PacketReader r)
    {
        var worn = WireLook.Read(ref r);
        byte airJumps = r.ReadU8();
        ushort speed = r.ReadU16();
        byte breakBonus = r.ReadU8();
        byte traits = r.ReadU8();
        ushort inverted = r.ReadU16();
        // All fields are read before the check, so the whole body is consumed. A traits value
        // above 3 means a bit other than the two flags was set.
        if (airJumps > 1 || speed < 700 || speed > 1350 || breakBonus > 25 || traits > 3 || inverted > 600)
            throw new ProtocolException("Gear out of range.");
        return new YourGear(worn, airJumps, speed, breakBonus, (traits & 1) != 0, (traits & 2) != 0, inverted);
    }

    public bool Equals(YourGear? o) => o is not null && Worn.SequenceEqual(o.Worn) && AirJumps == o.AirJumps
        && RunSpeedPermille == o.RunSpeedPermille && BreakBonus == o.BreakBonus && SlowFall == o.SlowFall
        && Flying == o.Flying && InvertedSeconds == o.InvertedSeconds;

    /// <summary>
    /// Uses the count and three scalars, all of which Equals compares, so equal gear always hashes
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Worn.Count, AirJumps, RunSpeedPermille, BreakBonus);
}

/// <summary>Server → player: a store purchase landed in the satchel, with each piece's value.</summary>
public sealed record StorePurchased(string OfferId, IReadOnlyList<WireOfferItem> Items) : IServerMessage
{
    public MessageType Type => MessageType.StorePurchased;

    public void WriteBody(PacketWriter w)
    {
        // The item count is sent as a single byte, and the reader accepts only 1 to 24 items.
        w.String(OfferId, ProtocolConstants.MaxOfferIdChars).U8((byte)Items.Count);
        foreach (var it in Items) w.String(it.ItemId, 48).U16(it.Value);
    }

    internal static StorePurchased Read(ref PacketReader r)
    {
        string offer = r.ReadString(ProtocolConstants.MaxOfferIdChars);
        int count = r.ReadU8();
        // An empty purchase is rejected as well as one with more than 24 items.
        if (count is 0 or > 24) throw new ProtocolException($"Invalid purchase size ({count}).");
        var items = new List<WireOfferItem>(count);
        for (int i = 0; i < count; i++)
        {
            string id = r.ReadString(48);
            ushort value = r.ReadU16();
            // Each id must pass the chunk codec's id check and carry a nonzero value. The first
            // bad item rejects the whole message.
            if (!World.ChunkCodec.IsValidId(id) || value == 0)
                throw new ProtocolException($"Invalid purchased item '{id}'.");
            items.Add(new(id, value));
        }
        return new(offer, items);
    }

    public bool Equals(StorePurchased? o) => o is not null && OfferId == o.OfferId && Items.SequenceEqual(o.Items);

    public override int GetHashCode() => HashCode.Combine(OfferId, Items.Count);
}
