using System.Text;
using System.Text.Json;

namespace Talvizo.Core.Items;

/// <summary>
/// The item catalog, loaded from one declarative file. No code defines items.
///
/// Two chained entries make a value ladder: an entry with a <c>worth</c> names the item and how many of it a pile
/// of this one is worth. The ladder's base is the item no entry is worth but that another entry is worth in.
/// </summary>
public sealed partial class ItemCatalog
{
    /// <summary>The schema version this build understands.</summary>
    public const int SupportedSchemaVersion = 1;

    private readonly Dictionary<string, ItemDefinition> _items;
    /// <summary>
    /// Filled on the first call to IsBonusDrop and then reused.
    /// </summary>
    private HashSet<string>? _bonusDrops;

    /// <summary>The most tiles a fishing rod can reach. Enforced at load.</summary>
    public const int MaxFishingReach = 10;

    /// <summary>The most often a breaking abyss tile throws up gems, even stacked.</summary>
    public const double MaxDoubleGemsChance = 0.05;

    /// <summary>Whether an item in <c>bonusDrop</c> pools this id (for receipts).</summary>
    public bool IsBonusDrop(string id) => (_bonusDrops ??= _items.Values
        .Where(d => d.BonusDrop is not null).Select(d => d.BonusDrop!).ToHashSet()).Contains(id);

    /// <summary>Every item in the catalog, in declaration order — blocks, tools and currency alike.</summary>
    public IReadOnlyCollection<ItemDefinition> Items => _items.Values;

    /// <summary>
    /// The dictionary is held as given and never copied, so the catalog keeps the caller's
    /// instance.
    /// </summary>
    private ItemCatalog(Dictionary<string, ItemDefinition> items) => _items = items;

    /// <summary>Looks an item up; null when the id is unknown.</summary>
    public ItemDefinition? Get(string id) => id is not null && _items.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// The lowest currency item — the ladder's base, the one with no worth of its own that another item is worth
    /// in. Null when no such entry exists.
    /// </summary>
    public ItemDefinition? Currency => _items.Values.FirstOrDefault(d => d.Worth is null && TierAbove(d.Id) is not null);

    /// <summary>
    /// The value ladder, top tier first: each tier's id with how many of the base item one of it is worth (the
    /// base itself counts 1).
    /// </summary>
    public IReadOnlyList<(string ItemId, int CountToNext)> CurrencyTiers()
    {
        var tiers = new List<(string ItemId, int CountToNext)>();
        var sizeOfPile = 1; // the base is worth one of itself
        // The walk only ends when no entry is worth the current item, so a ladder whose worths
        // loop back on themselves would never end.
        for (var item = Currency; item is not null; item = TierAbove(item.Id))
        {
            tiers.Add((item.Id, sizeOfPile));
            // The running total is multiplied by the worth of the tier above, so with 100 base per
            // silver and 50 silver per gold, the tiers read base 1, silver 100, gold 5000.
            if (TierAbove(item.Id) is { Worth: { } worth }) sizeOfPile *= worth.Count;
        }
        // The tiers are built from the base upward, so reversing them puts the top tier first.
        tiers.Reverse(); // ladder from the top down
        return tiers;
    }

    /// <summary>The item whose worth is expressed in this one — one rung up; null at the top.</summary>
    public ItemDefinition? TierAbove(string itemId) =>
        _items.Values.FirstOrDefault(d => d.Worth?.ItemId == itemId);

    /// <summary>The block-physics maps planes read from this catalog.</summary>
    public Talvizo.Core.World.BlockProperties ToBlockProperties() => new(
        _items.Values.Where(d => d.Kind == ItemKind.Block && !d.Solid).Select(d => d.Id),
        _items.Values.Where(d => d.Kind == ItemKind.Block && d.Hazard == "lava").Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Platform: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Bounce: > 0 })
            .ToDictionary(d => d.Id, d => d.Behaviour!.Bounce),
        _items.Values.Where(d => d.Behaviour is { Slippery: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Pain: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Climb: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Checkpoint: true }).Select(d => d.Id),
        _items.Values.Where(d => d.VariantOf is not null).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Deadly: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Swim: true }).Select(d => d.Id),
        _items.Values.Where(d => d.Behaviour is { Downflow: true }).Select(d => d.Id))
    {
        // A seat is flipped whenever the item is a mirror of another.
        Seats = (IReadOnlyDictionary<string, (Talvizo.Core.World.SeatKind Kind, bool Flip)>)_items.Values
            .Where(d => d.Seat != Talvizo.Core.World.SeatKind.None)
            .ToDictionary(d => d.Id, d => (d.Seat, d.MirrorOf is not null), StringComparer.Ordinal),
    };

    /// <summary>Parses and validates the catalog.</summary>
    public static (ItemCatalog Catalog, IReadOnlyList<string> Warnings) Parse(string itemsJson)
        => ParseItems(itemsJson, 0d, 1, new List<string>());

    /// <summary>Lists each required tile id that this catalog does not define as a tile.</summary>
    public IReadOnlyList<string> MissingFrom(IEnumerable<string> requiredBlockIds) =>
        requiredBlockIds.Where(id => Get(id) is not { IsTile: true })
            .Select(id => $"Tile '{id}' is used by worlds but not defined.").ToList();

    /// <summary>
    /// The wear block's fields — what putting the piece on does to the person wearing it. Fields outside their
    /// band are reported in <paramref name="errors"/>; an unknown slot gives null.
    /// </summary>
    private static WearInfo? ParseWear(JsonElement w, string where, List<string> errors)
    {
        var slotName = Str(w, "slot");
        var slot = Enum.GetValues<WearSlot>()
            .FirstOrDefault(v => v.ToString().Equals(slotName, StringComparison.OrdinalIgnoreCase));
        // The lookup falls back to the enum's default value when nothing matches, so a miss is
        // caught here by comparing names again rather than by a null result.
        if (slot.ToString().Equals(slotName, StringComparison.OrdinalIgnoreCase) is false)
        {
            errors.Add($"{where}: wear.slot must be one of " +
                       $"{string.Join(", ", Enum.GetNames<WearSlot>().Select(n => n.ToLowerInvariant()))}.");
            return null;
        }
        // An absent runSpeed means no change, 1; a present value of the wrong type reads as -1 and
        // so fails the band check below.
        var runSpeed = w.TryGetProperty("runSpeed", out _) ? Num(w, "runSpeed") : 1d;
        // An absent breakBonus adds nothing; a mistyped or non-integer value reads as -1 and is
        // reported as out of the 0..25 band.
        var breakBonus = w.TryGetProperty("breakBonus", out _) ? Int(w, "breakBonus") : 0;
        if (runSpeed < Gear.MinRunSpeed || runSpeed > Gear.MaxRunSpeed) errors.Add($"{where}: wear.runSpeed must be " +
            $"{Gear.MinRunSpeed}..{Gear.MaxRunSpeed}.");
        if (breakBonus is not (>= 0 and <= Gear.MaxBreakBonus)) errors.Add($"{where}: wear.breakBonus must be 0..{Gear.MaxBreakBonus}.");
        var doubleJump = Bool(w, "doubleJump");
        // Bool alone reads anything but true as false, so a present value that is neither true nor
        // false is reported here rather than read silently as false.
        if (w.TryGetProperty("doubleJump", out var doubleJumpJson) && doubleJumpJson.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            errors.Add($"{where}: wear.doubleJump must be true or false.");
        var flair = Str(w, "flair");
        if (w.TryGetProperty("flair", out _) && (flair is null || !WearInfo.Flairs.Contains(flair)))
            errors.Add($"{where}: wear.flair must be one of {string.Join(", ", WearInfo.Flairs)}.");
        var slowFall = Bool(w, "slowFall");
        if (w.TryGetProperty("slowFall", out var slowFallJson) && slowFallJson.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            errors.Add($"{where}: wear.slowFall must be true or false.");
        var holdsStill = Bool(w, "holdsStill");
        if (holdsStill && slot != WearSlot.Hand) errors.Add($"{where}: wear.holdsStill is for things held in the hand.");
        var eyeLightning = Bool(w, "eyeLightning");
        if (eyeLightning && slot != WearSlot.Face) errors.Add($"{where}: wear.eyeLightning is for things worn on the face.");
        var harvestBonus = w.TryGetProperty("harvestBonusChance", out _) ? Num(w, "harvestBonusChance") : 0d;
        if (harvestBonus < 0 || harvestBonus > 1) errors.Add($"{where}: wear.harvestBonusChance must be 0..1.");
        var reach = 0;
        if (w.TryGetProperty("fishing", out var f))
        {
            // A fishing block that is not an object, or that lacks reach, gives 0, which the next
            // line reports as below 1.
            reach = f.ValueKind == JsonValueKind.Object && f.TryGetProperty("reach", out _) ? Int(f, "reach") : 0;
            if (reach is < 1 or > MaxFishingReach) errors.Add($"{where}: wear.fishing.reach must be 1..{MaxFishingReach} tiles.");
            if (slot != WearSlot.Hand) errors.Add($"{where}: wear.fishing is for a rod held in the hand.");
        }
        var doubleGems = w.TryGetProperty("doubleGemsChance", out _) ? Num(w, "doubleGemsChance") : 0d;
        if (doubleGems < 0 || doubleGems > MaxDoubleGemsChance) errors.Add($"{where}: wear.doubleGemsChance must be " +
            $"0..{MaxDoubleGemsChance}.");
        var paints = Bool(w, "paints");
        if (paints && slot != WearSlot.Hand) errors.Add($"{where}: wear.paints is for a brush held in the hand.");
        // Values outside their band are reported but still returned, so reach and doubleGems are
        // clamped: a reach of 14 is stored as 10, and a chance of 0.2 as 0.05.
        return new WearInfo(slot, doubleJump, runSpeed, breakBonus, flair, slowFall,
            Bool(w, "hidesLegs"), Bool(w, "harvests"), Bool(w, "plants"), holdsStill, eyeLightning, harvestBonus,
            Math.Clamp(reach, 0, MaxFishingReach), paints, Math.Clamp(doubleGems, 0, MaxDoubleGemsChance));
    }

    // Read a field of the given kind; an absent or mistyped field gives null, -1 or false.
    private static string? Str(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A missing field, a non-number, or a number that does not fit an int, such as 2.5, gives -1,
    /// so bands starting at 0 or 1 report it.
    /// </summary>
    private static int Int(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : -1;
    /// <summary>
    /// A missing or non-number field gives -1, which fails every band here that starts at 0.
    /// </summary>
    private static double Num(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : -1;
    private static bool Bool(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>The weathers the renderer knows how to draw. The empty string means clear.</summary>
public static class Weathers
{
    /// <summary>The ids a tile may be given — or the empty string, for clear.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "sunset", "night", "snow", "blossom", "aurora", "rain", "halloween", "jungle",
        "winter_night", "frostpeak", "winter_day", "item_rain", "ocean", "cloudy", "space",
    ];

    /// <summary>Whether <paramref name="id"/> is one of them, or the empty string.</summary>
    public static bool IsValid(string id) => id.Length == 0 || All.Contains(id);
}
