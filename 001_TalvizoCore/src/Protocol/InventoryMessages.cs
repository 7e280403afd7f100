using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>Ask for a fresh snapshot. Self-only, a no-op when the
/// character is elsewhere: that is how a reconnected client gets its
/// backpack-as-saved alongside the location-as-saved WorldEntered.</summary>
public sealed record RequestInventory : IClientMessage
{
    public MessageType Type => MessageType.RequestInventory;
    /// <summary>
    /// The message has no body; its type alone is the request.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static RequestInventory Read(ref PacketReader r) => new();
}

/// <summary>A slot's content as carried on the wire: one slot, field
/// by field. Not the server's <c>ItemStack</c>: the protocol library knows
/// nothing of the simulation's types, and these are the things that must stay
/// frozen as the simulation gains fields.</summary>
public readonly record struct WireSlot
    (byte Slot, string? ItemId, ushort Quantity, uint Weight = 0);

/// <summary>Bounded slot lists shared by the inventory messages.
/// A count says how many slots follow, then each slot's index, content,
/// quantity and weight (0 for empty and unweighted
/// slots).</summary>
internal static class WireSlots
{
    /// <summary>Upper bound on the slots a list may carry and on any slot index.</summary>
    public const int MaxSlots = 128;

    public static void Write(PacketWriter w, IReadOnlyList<WireSlot> slots)
    {
        // The count is cast to a byte, so a list over 255 entries would wrap; the reader rejects
        // anything above MaxSlots.
        w.U8((byte)slots.Count);
        foreach (var s in slots)
            w.U8(s.Slot).String(s.ItemId ?? "", 48)
             .U16(s.ItemId == null ? (ushort)0 : s.Quantity)
             // A loose item still carries its weight (per piece),
             // however many it stacks to; only an empty slot has none.
             .U32(s.ItemId == null ? 0u : s.Weight);
    }

    /// <summary>
    /// Every field of a slot is read before any check, so the reader stays aligned even when the
    /// error message is built.
    /// </summary>
    public static WireSlot[] Read(ref PacketReader r)
    {
        var count = r.ReadU8();
        if (count > MaxSlots) throw new ProtocolException($"{count} slots listed.");
        var slots = new WireSlot[count];
        for (var i = 0; i < count; i++)
        {
            var slot = r.ReadU8();
            var id = r.ReadString(48);
            var q = r.ReadU16();
            var weight = r.ReadU32();
            // Indices run 0 to 127; a listed index equal to MaxSlots is already out of range.
            if (slot >= MaxSlots)
                throw new ProtocolException($"Slot {slot} out of range.");
            // A named item must have a valid id and at least one piece; zero quantity would be an
            // empty slot in disguise.
            if (id.Length > 0 && (!ChunkCodec.IsValidId(id) || q == 0))
                throw new ProtocolException($"Invalid slot content '{id}' x{q}.");
            // Mirrors the writer, which zeroes quantity and weight for an empty slot, so anything
            // else there is malformed.
            if (id.Length == 0 && (q != 0 || weight != 0))
                throw new ProtocolException("Empty slot with a quantity or weight.");
            // Weight is per piece, bounded at 100000 regardless of quantity.
            if (weight > Items.ItemStack.MaxWeight)
                throw new ProtocolException($"Weight {weight} out of range.");
            slots[i] = new WireSlot(slot, id.Length == 0 ? null : id,
                                    id.Length == 0 ? (ushort)0 : q, weight);
        }
        return slots;
    }
}

/// <summary>The character's backpack in full, revision-stamped so a
/// client can tell a later view from this one (named consumers retarget
/// on it, outgoing actions clear on it).</summary>
public sealed record InventorySnapshot
    (uint Revision, IReadOnlyList<WireSlot> Slots) : IServerMessage
{
    public MessageType Type => MessageType.InventorySnapshot;

    public void WriteBody(PacketWriter w)
    {
        w.U32(Revision);
        WireSlots.Write(w, Slots);
    }

    internal static InventorySnapshot Read(ref PacketReader r)
        => new(r.ReadU32(), WireSlots.Read(ref r));

    // Array sequence: the generated record equality compares IReadOnlyList by
    // reference, which would call byte-identical snapshots different.
    public bool Equals(InventorySnapshot? o) => o != null && Revision == o.Revision
        && Slots.SequenceEqual(o.Slots);
    /// <summary>
    /// Hashes only the revision and count, which stays consistent with the sequence equality above.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Revision, Slots.Count);
}
