using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvizo.Core.Items;

/// <summary>
/// An achievement is a goal with a reward, checked the moment a player
/// reaches it.
/// </summary>
public sealed record Achievement(
    /// <summary>Unique name; 1 to 40 of a-z, 0-9 and _.</summary>
    string Id,
    /// <summary>Shown name. 1 to 40 characters.</summary>
    string Name,
    /// <summary>On the badge the player is shown. 1 to 120 characters.</summary>
    string Description,
    /// <summary>The group the achievement is listed under.
    /// 1 to 24 characters.</summary>
    string Category,
    /// <summary>Which badge is shown.</summary>
    AchievementTier Tier,
    /// <summary>A lifetime statistic. Exactly one of Stat
    /// and Level and Event decides when the achievement completes.</summary>
    Stat? Stat,
    /// <summary>The level a skill must reach; 2 to 125.</summary>
    int? Level,
    /// <summary>A named one-off thing the code records, see
    /// <see cref="AchievementRules.Events" />.</summary>
    string? Event,
    /// <summary>How many times it must happen. Required with an event;
    /// a skill's goal is its own level.</summary>
    long Target,
    /// <summary>The player does not see its goal until it is overcome
    /// with the achievement.</summary>
    bool Hidden,
    /// <summary>Laurels the world gives when this is earned.
    /// 0 to 100.</summary>
    int Laurels,
    /// <summary>
    /// A worn title; 1 to 24 characters, allowed only with
    /// the Legendary tier.
    /// </summary>
    string? Title,
    /// <summary>The Id of an achievement this one stands
    /// in for: when both are earned the player's laurels are what this
    /// one gives alone.</summary>
    string? Replaces);

public sealed partial class AchievementRules
{
    /// <summary>The largest number of achievements the game can show.</summary>
    public const int MaxAchievements = 250;

    /// <summary>The most laurels one achievement may give.</summary>
    public const int MaxLaurels = 100;

    /// <summary>
    /// The achievements the mod carries, checked in order as it loads;
    /// ids are unique.
    /// </summary>
    public IReadOnlyList<Achievement> All { get; }

    /// <summary>The achievement with this id, or null.</summary>
    public Achievement? Get(string id) => _byId.GetValueOrDefault(id);

    private readonly Dictionary<string, Achievement> _byId;

    private static readonly Dictionary<string, AchievementTier> Tiers =
        Enum.GetValues<AchievementTier>().ToDictionary(t => t.ToString().ToLowerInvariant(), t => t);

    // Fishing and tank events the code may record. The splice list lives in SpliceJournal.Events.
    public static readonly IReadOnlyList<string> FishingEvents =
    [
        "fish_tier:rare", "fish_tier:epic", "fish_tier:trophy", "fish_tier:giant",
        "fish_giant", "fish_under:0.2", "fish_over:50", "fish_over:150", "fish_whopper",
        "fish_weight:100.0", "fish_tugs:4", "fish_streak:10", "fish_scared", "fish_lost",
        "fish_worm_trophy", "fish_starbait_epic", "fish_sky:night", "fish_sky:rain", "fish_junk",
        "tank_put", "tank_full", "tank_ports:5", "tank_whale", "tank_giant",
        "fish_traded", "fish_kind:sunken_crown", "fish_lantern_night", "fish_kind:glass_eel",
    ];

    public static readonly IReadOnlySet<string> Events = new HashSet<string>(StringComparer.Ordinal)
    {
        // Firsts and communities.
        "met_creator", "met_staff", "crowd",
        // Building and land.
        "world_lock", "area_lock", "trade", "friends",
        // Survival.
        "lava_death",
        // Style, equipment, appearance and pets.
        "wings", "full_outfit", "max_bag",
        // Story and localized storylines.
        "legendary_quest_start", "haunted_run", "frostpeak_climb", "advent_complete",
        "path_farmer", "path_miner", "path_builder", "path_splicer", "path_gem_hunter",
    };

    /// <summary>
    /// The forms of event name that vary with a lock's ID, matched by prefix
    /// plus the pattern for such ids.
    /// </summary>
    public static readonly IReadOnlyList<string> LockEventPrefixes = ["lock_placed:", "lock_made:"];

    [GeneratedRegex(@"^[a-z0-9_]{1,40}$")]
    private static partial Regex IdPattern();

    public static bool IsKnownEvent(string evt) =>
        Events.Contains(evt) || SpliceJournal.Events.Contains(evt) || FishingEvents.Contains(evt) ||
        LockEventPrefixes.Any(p => evt.StartsWith(p, StringComparison.Ordinal)
            && Regex.IsMatch(evt[p.Length..], @"^block\.[a-z0-9_]+$"));

    /// <summary>
    /// Reports every error it finds across all entries rather than stopping at the first; rules are
    /// returned only when the list is empty.
    /// </summary>
    public static (AchievementRules? Rules, IReadOnlyList<string> Errors) Parse(string json)
    {
        JsonDocument doc;
        // Only malformed JSON is caught; other parse failures propagate.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, [$"Invalid JSON: {e.Message}"]); }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("achievements", out var list)
                || list.ValueKind != JsonValueKind.Array)
                return (null, ["'achievements' array is required."]);

            var errors = new List<string>();
            var achievements = new List<Achievement>();
            foreach (var item in list.EnumerateArray())
            {
                // A missing or non-string id becomes empty, which fails the id pattern and labels
                // errors as Achievement ''.
                var id = Str(item, "id") ?? "";
                var where = $"Achievement '{id}'";
                if (!IdPattern().IsMatch(id)) errors.Add($"{where}: id must be 1..40 of a-z, 0-9, _.");
                else if (achievements.Any(a => a.Id == id)) errors.Add($"{where}: defined more than once.");

                var name = Str(item, "name") ?? "";
                var description = Str(item, "description") ?? "";
                var category = Str(item, "category") ?? "";
                if (name.Length is < 1 or > 40) errors.Add($"{where}: name must be 1..40 characters.");
                if (description.Length is < 1 or > 120) errors.Add($"{where}: description must be 1..120 characters.");
                if (category.Length is < 1 or > 24) errors.Add($"{where}: category must be 1..24 characters.");

                // Tier names are matched against lower-cased enum names, so "Gold" is rejected and
                // only "gold" is accepted.
                if (!Tiers.TryGetValue(Str(item, "tier") ?? "", out var tier))
                    errors.Add($"{where}: tier must be bronze, silver, gold or legendary.");

                var statName = Str(item, "stat");
                var evt = Str(item, "event");
                // GetInt32 throws if the number has a fraction or exceeds int range; that
                // exception is not caught here.
                var level = item.TryGetProperty("level", out var levelJson)
                    && levelJson.ValueKind == JsonValueKind.Number ? levelJson.GetInt32() : (int?)null;
                // Stat names match case-insensitively, unlike tier and event names.
                var stat = statName == null ? (Stat?)null
                    : Enum.GetValues<Stat>().Select(s => (Stat?)s)
                        .FirstOrDefault(s => s.ToString().Equals(statName, StringComparison.OrdinalIgnoreCase));
                if (statName != null && stat == null)
                    errors.Add($"{where}: stat must be one of {string.Join(", ", Enum.GetNames<Stat>().Select(n => n.ToLowerInvariant()))}.");
                if (evt != null && !IsKnownEvent(evt))
                    errors.Add($"{where}: event must be one of {string.Join(", ", Events)}, or lock_placed:/lock_made: and a lock's ID.");
                // Counts present condition fields; zero or more than one is an error, independent
                // of whether each one was valid.
                if (((statName != null ? 1 : 0) + (level != null ? 1 : 0) + (evt != null ? 1 : 0)) != 1)
                    errors.Add($"{where}: needs exactly one of stat, level or event.");
                if (level != null && level is < 2 or > Leveling.MaxLevel)
                    errors.Add($"{where}: level must be 2..{Leveling.MaxLevel}.");

                // A missing target defaults to 0 for stat or level entries and -1 for event
                // entries; both fail the range check unless level is set.
                var target = item.TryGetProperty("target", out var targetJson) && targetJson.ValueKind == JsonValueKind.Number
                    ? targetJson.GetInt64() : evt == null ? 0 : -1;
                // Level achievements skip the target check because their goal is the level itself;
                // their stored target is forced to 0.
                if (level is null && target is < 1 or > 1_000_000_000)
                    errors.Add($"{where}: target must be 1..1000000000.");

                var laurels = item.TryGetProperty("laurels", out var laurelsJson) && laurelsJson.ValueKind == JsonValueKind.Number
                    ? laurelsJson.GetInt32() : -1;
                if (laurels is < 0 or > MaxLaurels) errors.Add($"{where}: laurels must be 0..{MaxLaurels}.");

                var title = Str(item, "title");
                if (title != null && (title.Length is < 1 or > 24 || tier != AchievementTier.Legendary))
                    errors.Add($"{where}: only legendary achievements have a title (1..24 characters).");

                var hidden = item.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True;
                achievements.Add(new Achievement(id, name, description, category, tier, stat, level,
                    evt, level != null ? 0 : target, hidden, Math.Max(0, laurels), title, Str(item, "replaces")));
            }
            // An empty list is an error, so a successful parse always yields at least one
            // achievement.
            if (achievements.Count is < 1 or > MaxAchievements)
                errors.Add($"There must be 1..{MaxAchievements} achievements.");
            return errors.Count > 0 ? (null, errors) : (new AchievementRules(achievements), errors);
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The rules with no achievements.</summary>
    public static readonly AchievementRules Empty = new([]);

    private AchievementRules(List<Achievement> all)
    {
        All = all;
        // Parse already rejects duplicate ids, so ToDictionary here cannot throw for parsed rules.
        _byId = all.ToDictionary(a => a.Id, StringComparer.Ordinal);
    }
}
