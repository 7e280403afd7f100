namespace Talvizo.Core.Items;

// What creative mode hands out: placeable blocks, one per material, leaving out variants,
// locks, bag-bound items, machine states and content not yet released.
public static class CreativePalette
{
    /// <summary>
    /// Every condition must hold; ReleasedAt keeps unreleased content out until its time.
    /// </summary>
    public static bool Offers(ItemDefinition item, DateTimeOffset now)
        => item.IsTile && item.Placeable && item.MirrorOf is null && item.VariantOf is null
        && item.Advent is null
        && ! item.IsLock && ! item.StaysInBag && ! item.Vending && item.SlotCooling is null
        && item.SlotReady is null && item.Ward is null && ! item.BellTower
        && item.ReleasedAt(now);
}
