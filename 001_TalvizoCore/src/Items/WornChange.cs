namespace Talvizo.Core.Items;

// One wear slot and the item in it, or null when nothing is worn there.
public readonly record struct WornChange(WearSlot Slot , string ItemId);
