/*
 * Loads weekly and milestone goals and the daily errand's block pool from JSON, and derives each
 * character's errand for a day. Parse checks every field and collects all errors before deciding,
 * so a bad file reports all its problems at once. Only an error-free parse builds an instance.
 * CharacterProgress.Add reads AllGoals to pay out laurels and caps the balance at MaxBalance.
 * CharacterProgress.AsOf uses WeekOf to decide when weekly counters reset.
 */
using System.Text.Json;

namespace Talvizo.Core.Items;

/// Weekly and milestone goals and the daily errand, loaded from data.
public sealed class LaurelRules
{
    public const int SupportedSchemaVersion = 1;
    /// <summary>
    /// Checked separately for the weekly and milestone arrays, after each array's goals are read.
    /// </summary>
    public const int MaxGoals = 16;
    public const int MaxBalance = 1_000_000;

    /// <summary>
    /// Block ids are sorted ordinally in Parse, so a given hash picks the same blocks each time the
    /// same catalog and data are loaded.
    /// </summary>
    readonly List<string> _errandBlocks;
    readonly ItemCatalog _items;
    /// <summary>
    /// When set, ErrandFor skips the pool and the hash and returns a fixed errand of one of each of
    /// two blocks.
    /// </summary>
    readonly bool _easy;

    /// ------------------------------------------------------------ content ---

    public int ErrandLaurels { get; }
    /// The quantity asked of a rarity-1 block; rarer blocks are asked for proportionally fewer.
    public double ErrandQuantityBase { get; }
    public IReadOnlyList<Goal> Weekly { get; }
    public IReadOnlyList<Goal> Milestones { get; }
    public IEnumerable<Goal> AllGoals => Weekly.Concat(Milestones);
    public IReadOnlyList<string> ErrandBlocks => _errandBlocks;

    LaurelRules(ItemCatalog items, List<string> errandBlocks, double quantityBase,
        int errandLaurels, IReadOnlyList<Goal> weekly, IReadOnlyList<Goal> milestones,
        bool easy = false)
    {
        _items = items;
        _errandBlocks = errandBlocks;
        ErrandQuantityBase = quantityBase;
        ErrandLaurels = errandLaurels;
        Weekly = weekly;
        Milestones = milestones;
        _easy = easy;
    }

    /// <summary>
    /// The copy shares this instance's catalog, pool list and goal lists; only the easy flag
    /// differs.
    /// </summary>
    public LaurelRules WithEasyErrands() => new(_items, _errandBlocks, ErrandQuantityBase,
        ErrandLaurels, Weekly, Milestones, easy: true);

    /// ------------------------------------------------------- clock and errand ---

    public static DateOnly DayOf(DateTimeOffset now) => DateOnly.FromDateTime(now.UtcDateTime);

    /// Monday-based, because weekly village goals start with the week, not Sunday.
    public static DateOnly WeekOf(DateTimeOffset now)
    {
        var day = DayOf(now);
        // This maps Sunday (0) to 6 and Monday (1) to 0, so a Sunday steps back six days to the
        // Monday that starts its week.
        var offset = ((int)day.DayOfWeek + 6) % 7;
        return day.AddDays(-offset);
    }

    public static TimeSpan UntilNextDay(DateTimeOffset now)
    {
        var next = DayOf(now).AddDays(1);
        // This is the time left until the next UTC midnight, whatever offset now carries; at 23:30
        // UTC it is 30 minutes.
        return next.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) - now.UtcDateTime;
    }

    public static TimeSpan UntilNextWeek(DateTimeOffset now)
    {
        var next = WeekOf(now).AddDays(7);
        // This is the time left until the next Monday at 00:00 UTC.
        return next.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) - now.UtcDateTime;
    }

    public Errand ErrandFor(Guid characterId, DateOnly day)
    {
        if (_easy)
            return new Errand(day, "block.grass_soil", 1, "block.soil", 1);

        // FNV-1a of the id plus the day: the same pair of blocks all day, even across
        // restarts; tomorrow, another.
        var hash = Fnv(characterId.ToByteArray().Concat(BitConverter.GetBytes(day.DayNumber)));
        // a is the hash modulo the pool size. b takes the rest of the hash modulo one less than
        // the size, then steps past a, so the two blocks always differ. With 5 blocks and hash 18,
        // a is 3 and b is 3, which is bumped to 4. This needs at least two blocks, and Parse
        // rejects smaller pools.
        var a = (int)(hash % (ulong)_errandBlocks.Count);
        var b = (int)((hash / (ulong)_errandBlocks.Count) % (ulong)(_errandBlocks.Count - 1));
        if (b >= a) b++;
        return new Errand(day, _errandBlocks[a], Quantity(_errandBlocks[a]),
            _errandBlocks[b], Quantity(_errandBlocks[b]));
    }

    /// Fewer breaks the rarer the block: keeps quantities fair instead of asking
    /// for as many rare blocks as common ones.
    int Quantity(string block)
    {
        var rarity = _items.Get(block).Rarity;
        // The quantity is base divided by rarity, rounded half away from zero, with a floor of 1.
        // With a base of 10, rarity 4 gives 2.5, which rounds to 3, and rarity 30 gives 0, which
        // is raised to 1.
        return Math.Max(1, (int)Math.Round(ErrandQuantityBase / rarity,
            MidpointRounding.AwayFromZero));
    }

    static ulong Fnv(IEnumerable<byte> bytes)
    {
        // These are the standard 64-bit FNV-1a offset basis and prime: each byte is XORed into the
        // hash, which is then multiplied.
        ulong hash = 14695981039346656037;
        foreach (var b in bytes) { hash = (hash ^ b) * 1099511628211; }
        return hash;
    }

    /// ------------------------------------- parse / validate (config tooling) ---

    public static (LaurelRules? Rules, IReadOnlyList<string> Errors) Parse(
        string json, ItemCatalog items)
    {
        var errors = new List<string>();
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, ["Invalid JSON: " + e.Message]); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, ["Root must be an object."]);
            // Num returns -1 for a missing value, so an absent schemaVersion also fails this
            // check.
            if (Num(root, "schemaVersion") != SupportedSchemaVersion)
                errors.Add($"schemaVersion must be {SupportedSchemaVersion}.");

            // A missing errand object becomes a default element, so Num yields -1 for all four
            // fields and each errand check below reports an error.
            var errand = root.TryGetProperty("errand", out var e) ? e : default;
            var rarityMin = Num(errand, "rarityMin");
            var rarityMax = Num(errand, "rarityMax");
            var quantityBase = Num(errand, "quantityBase");
            // The cast truncates a fractional value before the range check.
            var laurels = (int)Num(errand, "laurels");
            if (rarityMin < 1 || rarityMax < rarityMin)
                errors.Add("errand.rarityMin/rarityMax must satisfy 1 <= min <= max.");
            if (quantityBase is < 1 or > 10_000)
                errors.Add("errand.quantityBase must be 1..10000.");
            if (laurels is < 1 or > 100)
                errors.Add("errand.laurels must be 1..100.");
            var pool = items.Items
                .Where(i => i.Kind == ItemKind.Block && i.Breakable && i.Placeable
                       && i.Seed != null && !i.IsLock
                       && i.Rarity >= rarityMin && i.Rarity <= rarityMax)
                .Select(i => i.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            if (pool.Count < 2)
                errors.Add("errand: fewer than two farmable blocks in the rarity band.");

            var weekly = Goals(root, "weekly", GoalKind.Weekly, errors);
            // Milestones may be omitted, which gives an empty list; a milestones value that is
            // present but not an array is still reported by Goals.
            var milestones = root.TryGetProperty("milestones", out var m)
                ? Goals(root, "milestones", GoalKind.Milestone, errors) : [];

            // The errors list is returned in both cases; the rules exist only when it is empty.
            return (errors.Count > 0 ? null
                : new LaurelRules(items, pool, quantityBase, laurels, weekly, milestones),
                errors);
        }
    }

    static List<Goal> Goals(JsonElement root, string name, GoalKind kind, List<string> errors)
    {
        var result = new List<Goal>();
        if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            errors.Add($"'{name}' array is required.");
            return result;
        }

        foreach (var g in array.EnumerateArray())
        {
            var id = g.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                ? i.GetString() : null;
            var where = $"{name} goal '{id ?? "?"}'";
            var statName = g.TryGetProperty("stat", out var st)
                && st.ValueKind == JsonValueKind.String ? st.GetString() : null;
            // Boxing to Stat? makes an unknown or missing name come back as null instead of the
            // enum's first value. The match ignores case.
            var stat = Enum.GetValues<Stat>()
                .Select(x => (Stat?)x)
                .FirstOrDefault(x => x.ToString().Equals(statName, StringComparison.OrdinalIgnoreCase));
            var target = Num(g, "target");
            var laurels = Num(g, "laurels");

            // The duplicate check compares only against goals already accepted, and runs only when
            // the id is well formed.
            if (id == null || !StoreCatalog.OfferIdPattern().IsMatch(id))
                errors.Add($"{where}: id must be 1..32 of a-z, 0-9, _.");
            else if (result.Any(x => x.Id == id))
                errors.Add($"{where}: defined more than once.");
            if (!stat.HasValue)
                errors.Add($"{where}: stat must be one of "
                    + string.Join(", ", Enum.GetNames<Stat>().Select(n => n.ToLowerInvariant())) + ".");
            if (target is < 1 or > 1_000_000_000)
                errors.Add($"{where}: target must be 1..1000000000.");
            if (laurels is < 1 or > 100)
                errors.Add($"{where}: laurels must be 1..100.");

            // A goal is kept whenever its id and stat are known, even if target or laurels are out
            // of range. The recorded errors still make Parse return null, and the kept entry lets
            // a later repeat of the id be caught.
            if (id != null && stat.HasValue)
                result.Add(new Goal(id, kind, stat.Value, (long)target, (int)laurels));
        }
        if (result.Count > MaxGoals)
            errors.Add($"At most {MaxGoals} {name} goals.");
        return result;
    }

    /// <summary>
    /// Num gives -1 for a non-object, a missing property, or a non-number, and every range check
    /// above rejects -1.
    /// </summary>
    static double Num(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : -1;
}
