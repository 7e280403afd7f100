using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Core.Protocol;

namespace Talvizo.Core.Items;

/// <summary>
/// Mirrors the server's 128-slot inventory; deltas are accepted only in exact revision order after
/// a snapshot.
/// </summary>
public sealed class ClientInventoryMirror
{
    /// <summary>
    /// Built once on first RoomFor and reused, so each call doesn't allocate a new lookup.
    /// </summary>
    private Func < int, ItemStack ? > _slotAt;

    private readonly ItemStack ? [] _slots = new ItemStack ? [128];

    public uint Revision { get; private set; }

    public bool HasSnapshot { get; private set; }

    public ItemStack ? this[int slot] => slot < 0 || slot >= 128 ? null : _slots[slot];

    /// <summary>
    /// Wipes every slot first, so a slot missing from the snapshot ends up empty rather than
    /// keeping an old stack.
    /// </summary>
    public void ApplySnapshot(InventorySnapshot snapshot)
    {
        Array.Clear(_slots);
        foreach (var slot in snapshot.Slots)
            Set(slot);
        Revision = snapshot.Revision;
        HasSnapshot = true;
    }

    // Exactly one result tells the caller what to do next:
    //   Applied       — apply it, tell nobody.
    //   Duplicate     — stale, ignore it, say nothing. A snapshot and a delta can cross in flight.
    //   NeedsSnapshot — applying it would fork. Ask for a fresh snapshot and drop it.
    public InventoryUpdate ApplyDelta(InventoryDelta delta)
    {
        // Without a baseline a delta has nothing to patch, so a snapshot is always needed first.
        if ( ! HasSnapshot) return InventoryUpdate.NeedsSnapshot;
        if (delta.Revision <= Revision) return InventoryUpdate.Duplicate;
        // A gap means a change was missed; e.g. at revision 5, delta 7 is refused and 6 is
        // applied.
        if (delta.Revision != Revision + 1) return InventoryUpdate.NeedsSnapshot;

        foreach (var slot in delta.Slots)
            Set(slot);
        Revision = delta.Revision;
        return InventoryUpdate.Applied;
    }

    /// <summary>
    /// Capacity is capped at 128 so the count never reads past the mirrored slots.
    /// </summary>
    public int RoomFor(ItemDefinition def, int capacity) => Inventory.RoomIn(_slotAt
        ??= i => this[i], Math.Min(capacity, 128), def);

    // What each item adds up to across all slots.
    public Dictionary < string, int > Totals()
    {
        var totals = new Dictionary < string, int > (StringComparer.Ordinal);
        foreach (var stack in _slots.Where(slot => slot.HasValue).Select(slot => slot!.Value))
            totals[stack.ItemId] =
                totals.GetValueOrDefault(stack.ItemId) + stack.Quantity;
        return totals;
    }

    // How much each item rose by from one set of totals to the next, ordered by item id.
    // Items that fell or stayed the same are left out.
    public static IReadOnlyList < (string Id , int Quantity ) > Gains
        (IReadOnlyDictionary < string, int > before, IReadOnlyDictionary < string, int > after)
        => after
          . Select(kv => (Id : kv.Key , Quantity : kv.Value - before.GetValueOrDefault(kv.Key)))
          . Where(g => g.Quantity > 0).OrderBy(g => g.Id, StringComparer.Ordinal)
          .ToList();

    private void Set(WireSlot slot)
    {
        // Slots beyond the array are dropped rather than throwing.
        if (slot.Slot >= 128) return;
        // A null item id on the wire clears the slot.
        _slots[slot.Slot] = slot.ItemId is null
            ? null
            : new ItemStack(slot.ItemId, slot.Quantity, (int)slot.Weight);
    }
}
