/*
 * Turns a JSON document of quest paths and per-rank rewards into a fixed rule set, gathering every
 * validation error instead of stopping at the first. Parse checks the root's shape, then each
 * path's id, text fields, stats and targets, then the rewards list. Any error means null rules
 * plus the full message list. On success the constructor indexes paths by id for Get, and TaskFor
 * fills a path's task text with one rank's target.
 */
using System.Text.Json;

namespace Talvizo.Core.Items;

/// <summary>A path: its task, the stats it uses and a target per rank.</summary>
public sealed record QuestPath(
    string Id,   // seeker | smith | keeper
    string Name,
    string Task, // number placeholder formatted at display time
    IReadOnlyList<Stat> Stats,
    IReadOnlyList<long> Targets,
    string Scar,
    string Icon = ""
)
{
    /// <summary>
    /// Task is a composite format string: with Targets[2] = 12000, "Walk {0} steps" gives "Walk
    /// 12,000 steps", grouped by the current culture. A rank at or past Targets.Count gives empty
    /// text, and rank must not be negative.
    /// </summary>
    public string TaskFor(int rank) => rank < Targets.Count ? string.Format(Task, Targets[rank].ToString("N0")) : "";
    public string MasteryEvent => "path_" + Id;
}

/// <summary>What clearing a rank pays.</summary>
public sealed record QuestReward(long Gems, long Xp, int Laurels = 0);

/// <summary>The Paths of the Pilgrim: their tasks, targets and prizes. Rules only: the save side lives in sb.quests.</summary>
public sealed class QuestRules
{
    public const int Ranks = 10;

    public IReadOnlyList<QuestPath> Paths { get; }
    public IReadOnlyList<QuestReward> Rewards { get; }
    private readonly Dictionary<string, QuestPath> _byId;

    private QuestRules(IReadOnlyList<QuestPath> paths, IReadOnlyList<QuestReward> rewards)
    {
        Paths = paths;
        Rewards = rewards;
        // Parse reports duplicate ids before building, which matters because ToDictionary throws
        // on a repeated key.
        _byId = paths.ToDictionary(p => p.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// With no paths and no rewards, Get returns null for every id.
    /// </summary>
    public static readonly QuestRules Empty = new([], []);

    /// <summary>Stat names as quest_paths.json spells them: the enum's names in lower case.</summary>
    private static readonly Dictionary<string, Stat> StatNames =
        Enum.GetValues<Stat>().ToDictionary(s => s.ToString().ToLowerInvariant(), s => s);

    /// <summary>Parses data/quests.json: the rules, or every error found in it.</summary>
    public static (QuestRules? Rules, IReadOnlyList<string> Errors) Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, [$"Invalid JSON: {e.Message}"]); }
        using (doc)
        {
            var root = doc.RootElement;
            // The root must be an object holding both arrays; otherwise a single error returns at
            // once, since no per-entry check can run.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("paths", out var pathList) || pathList.ValueKind != JsonValueKind.Array
                || !root.TryGetProperty("rewards", out var rewardList) || rewardList.ValueKind != JsonValueKind.Array)
                return (null, ["'paths' and 'rewards' arrays are required."]);

            var errors = new List<string>();
            var paths = new List<QuestPath>();
            foreach (var p in pathList.EnumerateArray())
            {
                var id = Str(p, "id");
                var where = $"Path '{id}'";
                // An empty id is reported only as missing, not also as a duplicate.
                if (id.Length == 0) errors.Add($"{where}: id is required.");
                else if (paths.Any(x => x.Id == id)) errors.Add($"{where}: defined more than once.");
                var name = Str(p, "name");
                var task = Str(p, "task");
                var scar = Str(p, "scar");
                if (name.Length == 0 || task.Length == 0 || scar.Length == 0)
                    errors.Add($"{where}: name, task and scar are required.");

                var stats = new List<Stat>();
                // Each stat must be a string naming a Stat in lower case, and each bad element
                // adds its own message, so two bad stats give two errors.
                foreach (var st in Elements(p, "stats"))
                    if (st.ValueKind == JsonValueKind.String && StatNames.TryGetValue(st.GetString()!, out var stat)) stats.Add(stat);
                    else errors.Add($"{where}: stats must be among {string.Join(", ", StatNames.Keys)}.");
                if (stats.Count == 0) errors.Add($"{where}: needs at least one stat.");

                // Non-numbers, fractions and values beyond long become 0 so that the check below
                // reports them; [5, "x", 3.5] reads as [5, 0, 0].
                var targets = Elements(p, "targets").Select(t => t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var v) ? v : 0).ToList();
                if (targets.Count != Ranks || targets.Any(t => t < 1))
                    errors.Add($"{where}: targets must be {Ranks} whole numbers of at least 1.");

                // The path is added even when invalid, so later ids are still checked against it
                // and parsing goes on to report every error.
                paths.Add(new QuestPath(id, name, task, stats, targets, scar, Str(p, "icon")));
            }

            // One reward per rank: a claim reads the reward of the rank being cleared.
            var rewards = rewardList.EnumerateArray().Select(r => new QuestReward(Num(r, "gems"), Num(r, "xp"), (int)Num(r, "laurels"))).ToList();
            // Num reads a missing field as 0 and a non-integer as -1, so an absent laurels passes
            // while "laurels": "two" fails the below-0 test.
            if (rewards.Count != Ranks || rewards.Any(r => r.Gems < 0 || r.Xp < 0 || r.Laurels < 0))
                errors.Add($"rewards must be {Ranks} entries of gems, xp and laurels, none below 0.");

            // On success the returned error list is empty.
            return errors.Count > 0 ? (null, errors) : (new QuestRules(paths, rewards), errors);
        }
    }

    /// <summary>
    /// Missing fields, non-string values and non-object elements all read as empty text, so the
    /// required-field checks see one case.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    // A missing field reads as 0; a field that is not a whole number reads as -1.
    private static long Num(JsonElement e, string name) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ? 0
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : -1;

    /// <summary>
    /// An absent or non-array field yields no elements, so a missing stats list triggers "needs at
    /// least one stat" and missing targets fail the count check.
    /// </summary>
    private static IEnumerable<JsonElement> Elements(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : [];

    /// <summary>
    /// The lookup is ordinal and case-sensitive, and returns null for an unknown id.
    /// </summary>
    public QuestPath? Get(string id) => _byId.GetValueOrDefault(id);
}
