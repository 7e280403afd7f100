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
    /// Ranks past the last target give empty text instead of throwing. Task's {0} receives the
    /// target with group separators, so 12000 becomes 12,000 under an English culture.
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
        // Two paths with the same Id make ToDictionary throw, so Ids must be unique.
        _byId = paths.ToDictionary(p => p.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Shared instance with no paths, so Get returns null for every id.
    /// </summary>
    public static readonly QuestRules Empty = new([], []);

    /// <summary>Stat names as quest_paths.json spells them: the enum's names in lower case.</summary>
    private static readonly Dictionary<string, Stat> StatNames =
        Enum.GetValues<Stat>().ToDictionary(s => s.ToString().ToLowerInvariant(), s => s);

    /// <summary>
    /// Lookup is ordinal and case-sensitive; an unknown id gives null rather than throwing.
    /// </summary>
    public QuestPath? Get(string id) => _byId.GetValueOrDefault(id);
}
