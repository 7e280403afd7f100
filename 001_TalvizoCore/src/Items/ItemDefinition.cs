namespace Talvizo.Core.Items;

using Talvizo.Core.World;

/// <summary>
/// One catalogue entry per item: the positional fields are required for every item, and the
/// optional ones default to "absent", such as null, false, zero, None or Gems, so an entry only
/// names what sets it apart. Several derived answers below read these together: StaysInBag and
/// Tradeable overlap but differ, since a legendary item stays in the bag yet can still be traded,
/// and ComesBackWhole turns false as soon as any seed, mirror, crust, lock, vending, slot or ward
/// field is set, or DropsLikeBlock is true. Adding a new special field may mean adding it to that
/// exclusion list too. ReleasedFrom compares whole instants, so an item whose release falls at
/// exactly the current moment counts as released. Slot and Oven need only one of their two forms to
/// be set. WardItem gives the switch id when the ward itself can't be placed, and that id may be
/// null if no switch is named.
/// </summary>
public sealed record ItemDefinition(
    string Id,
    string Name,
    ItemKind Kind,
    int Rarity,
    int StackLimit,
    int Hits,
    bool Breakable,
    bool Placeable,
    string? Seed,
    string? Grows,
    double SelfDropChance,
    bool Solid = true,
    string? Hazard = null,
    int LockTiles = 0,
    bool LockWorld = false,
    WearInfo? Wear = null,
    StaffItem? Staff = null,
    ToolEffect? Tool = null,
    bool Crust = false,
    bool Mystery = false,
    ItemWorth? Worth = null,
    bool Vending = false,
    BlockBehaviour? Behaviour = null,
    TileTextKind Text = TileTextKind.None,
    bool Display = false,
    string? Weather = null,
    int? HarvestMax = null,
    int? GrowSeconds = null,
    int? GemsMax = null,
    bool Legendary = false,
    int? GrowthMist = null,
    bool LaurelItem = false,
    bool Front = false,
    bool Showcase = false,
    string? BonusDrop = null,
    double BonusDropChance = 0,
    double? SeedReturn = null,
    string? ReplacedBy = null,
    bool Portal = false,
    string? Gate = null,
    string? VariantOf = null,
    double? SeedChanceOverride = null,
    bool StoreOnly = false,
    bool DropsLikeBlock = false,
    double? CrustGemChance = null,
    double? CrustSeedChance = null,
    double? RandomSeedChance = null,
    string? OvenClosed = null,
    string? OvenOpen = null,
    bool Keepsake = false,
    string? SlotCooling = null,
    string? SlotReady = null,
    bool NoticeBoard = false,
    string? Ward = null,
    string? WardSwitch = null,
    bool WardActive = false,
    string? ThinIce = null,
    int? Advent = null,
    int? BugHunter = null,
    FishTier? Fish = null,
    double? SlotHours = null,
    SlotPayout SlotPays = SlotPayout.Gems,
    string? SlotPlaced = null,
    bool TankGlass = false,
    bool Fishport = false,
    bool Faces = false,
    string? MirrorOf = null,
    SeatKind Seat = SeatKind.None,
    SurgeryTool? SurgeryTool = null,
    bool SurgeryBed = false,
    bool SurgeryDummy = false,
    bool Mannequin = false,
    string? Paint = null,
    bool Varnish = false,
    DateTimeOffset? ReleasedFrom = null,
    bool BellTower = false,
    bool BuyMany = false)
{
    /// <summary>Whether the given time is at or past the item's release date. An item without
    /// a release date is always released.</summary>
    public bool ReleasedAt(DateTimeOffset now) => ReleasedFrom is not { } release || now >= release;

    /// <summary>Which item stands for the ward: the ward itself when it is placeable, otherwise
    /// its switch. <c>null</c> for what isn't part of a ward.</summary>
    public string? WardItem => Ward is null ? null : Placeable ? Id : WardSwitch;

    /// <summary>Whether this has a cooling or a ready form.</summary>
    public bool Slot => SlotCooling is not null || SlotReady is not null;

    /// <summary>Whether this has a closed or an open oven form.</summary>
    public bool Oven => OvenClosed is not null || OvenOpen is not null;

    /// <summary>Whether this item stays in the bag — bound staff items, legendary, laurel
    /// and keepsake items.</summary>
    public bool StaysInBag => (Staff?.Bound == true) || Legendary || LaurelItem || Keepsake;

    /// <summary>Whether this can be handed to someone else — bound staff items, laurel items
    /// and keepsakes don't pass on.</summary>
    public bool Tradeable => Staff?.Bound != true && !LaurelItem && !Keepsake;

    /// <summary>Whether breaking this hands back the item itself — a breakable tile with no seed,
    /// mirror, crust, lock, vending, slot or ward, that doesn't drop like a block.</summary>
    public bool ComesBackWhole => IsTile && Breakable && Seed is null && MirrorOf is null
        && !Crust && !IsLock && !Vending && !DropsLikeBlock && !Slot && Ward is null;

    /// <summary>Whether this is a lock, over a number of tiles or over the whole world.</summary>
    public bool IsLock => LockTiles > 0 || LockWorld;

    /// <summary>Whether this is something that occupies a spot in the world rather than sitting in
    /// somebody's pocket or shop.</summary>
    public bool IsTile => Kind is ItemKind.Block or ItemKind.Background;

    /// <summary>Whether this is a tile, a wearable, a paint or a varnish.</summary>
    public bool Grownable => IsTile || Kind == ItemKind.Wearable || Paint is not null || Varnish;

    /// <summary>Whether each one carries a weight of its own: a fish. Weighed items never stack.</summary>
    public bool Weighed => Fish is not null;
}
