using System.Text.Json;
using System.Text.Json.Serialization;
using Talvizo.Core.Protocol;

namespace Talvizo.Core.Items;

/// <summary>
/// No explicit values, so reordering these members changes their numbers.
/// </summary>
public enum ItemKind { Block, Seed, Background, Consumable, Wearable }

/// <summary>
/// Sent as a byte; each value names one equipment position.
/// </summary>
public enum WearSlot : byte
{
    Hair = 0,
    Hat = 1,
    Face = 2,
    Shirt = 3,
    Pants = 4,
    Feet = 5,
    Back = 6,
    Hand = 7,
    Neck = 8,
}

/// <summary>
/// NeedsSnapshot means the delta cannot be applied and a full inventory must be requested.
/// </summary>
public enum InventoryUpdate
{
    Applied = 0,
    Duplicate = 1,
    NeedsSnapshot = 2,
}

/// <summary>
/// None is zero, so a default value means the move was accepted.
/// </summary>
public enum MoveRefusal
{
    None = 0,
    BadSlot = 1,
    EmptySource = 2,
    BadQuantity = 3,
    TargetFull = 4,
    SlotConflict = 5,
    OneStackPerItem = 6,
    NotForHotbar = 7,
}

public sealed partial class Inventory
{
    /// <summary>Replaces every slot with the given stacks, the rest emptied; the hotbar history stays. An item
    /// this catalog doesn't know throws before anything changes.</summary>
    public void Load(IEnumerable<SlotChange> stacks)
    {
        var next = new ItemStack?[MaxSlots];
        foreach (var (slot, stack) in stacks)
        {
            if (stack is { } s && _catalog.Get(s.ItemId) is null)
                throw new InvalidDataException($"Unknown item '{s.ItemId}'.");
            next[slot] = stack;
        }
        Array.Copy(next, _slots, MaxSlots);
    }
}
