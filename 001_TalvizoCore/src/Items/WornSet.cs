namespace Talvizo.Core.Items;

// Which item one player wears in each wear slot.
public sealed class WornSet
{
    /// <summary>
    /// One item per slot; setting an occupied slot replaces its item.
    /// </summary>
    private readonly Dictionary < WearSlot, string > _slots = new ();

    public IReadOnlyDictionary < WearSlot, string > Slots => _slots;
    // Ordered by slot rather than by the dictionary's own order.
    public IEnumerable < string > Items => _slots.OrderBy(kv => kv.Key).Select(kv => kv.Value);
    public int Count => _slots.Count;

    public string this[WearSlot slot] => _slots.GetValueOrDefault(slot);

    /// <summary>
    /// Linear scan over the worn items.
    /// </summary>
    public bool IsWorn(string itemId) => _slots.ContainsValue(itemId);

    // null takes the slot off.
    public void Set(WearSlot slot, string itemId)
    {
        if (itemId is null)
            _slots.Remove(slot);
        else
            _slots[slot] = itemId;
    }

    /// <summary>
    /// The copy has its own dictionary, so changing it leaves this set as it was.
    /// </summary>
    public WornSet Clone()
    {
        var copy = new WornSet();
        foreach (var (slot , item) in _slots)
            copy._slots[slot] = item;
        return copy;
    }

    // What was saved, keeping only items the catalog wears in the slot they were saved under;
    // a slot recorded twice keeps the later one.
    public static WornSet Load(ItemCatalog catalog, IEnumerable < WornChange > saved)
    {
        // Items unknown to the catalog or saved under another slot are dropped silently.
        var set = new WornSet();
        foreach (var (slot , itemId) in saved)
            if (
                itemId is { } id && catalog.Get(id) is {} def && def.Wear?.Slot == slot
            )
                set._slots[slot] = id;
        return set;
    }
}
