namespace Talvizo.Core.Items;

/// <summary>
/// What the forge has seen you do, reduced to paths and the deeds of each.
/// Two maps of path to number are the whole of it.
///
/// The count grows from deeds that line up with the path you take up, and stops
/// at the mark for the path's current rank. Taking something else up is free and
/// the count just stops.
/// </summary>
public sealed record PathProgress(
    string? Active,
    IReadOnlyDictionary<string, int> Ranks,
    IReadOnlyDictionary<string, long> Counts)
{
    public static readonly PathProgress None = new(null, new Dictionary<string, int>(), new Dictionary<string, long>());

    /// <summary>Zero for a path never taken up. Missing keys are zero everywhere, so saves written before this existed still read.</summary>
    public int RankOf(string path) => Ranks.GetValueOrDefault(path);
    public long CountOf(string path) => Counts.GetValueOrDefault(path);

    public bool Maxed(string path) => RankOf(path) >= QuestRules.Ranks;

    /// <summary>
    /// The count of the path you take up has reached the mark for its rank.
    /// This answers only for the path you take up.
    /// </summary>
    public bool ReadyToClaim(QuestRules rules)
    {
        var id = Active;
        // Maxed is checked before indexing Targets, so a rank of 10 is never used as an index.
        return id is not null && rules.Get(id) is { } path && !Maxed(id) && CountOf(id) >= path.Targets[RankOf(id)];
    }

    /// <summary>
    /// A deed of this stat, measured. Counts only what the path you take up
    /// recognises as yours, and stops counting where it fills the bar, because the
    /// thing that bar is waiting for is the rank-up, not another handful.
    /// </summary>
    public PathProgress Counted(Stat stat, long amount, QuestRules rules)
    {
        var id = Active;
        // Each test here returns this unchanged, so a refused deed never allocates new maps and
        // the record stays reference-equal.
        if (amount <= 0 || id is null || rules.Get(id) is not { } path || !path.Stats.Contains(stat) || Maxed(id)) return this;

        var mark = path.Targets[RankOf(id)];
        var now = CountOf(id);
        // A bar that is already full is not rewritten, even if the mark has since dropped below
        // the stored count.
        if (now >= mark) return this;

        // The count is capped at the mark. With a mark of 100, a count of 90 and an amount of 25,
        // it is stored as 100, not 115.
        var counts = new Dictionary<string, long>(Counts) { [id] = Math.Min(mark, now + amount) };
        return this with { Counts = counts };
    }

    /// <summary>Take up a path. The others stop counting. Unchanged when it's already the one taken up.</summary>
    public PathProgress Following(string path) => this with { Active = path };

    /// <summary>The path you are still working across, if there is one.</summary>
    public string? LockedTo
    {
        get
        {
            var id = Active;
            return id is null || Maxed(id) ? null : id;
        }
    }

    /// <summary>Spend the count you stand on: the rank rises and the count is spent.</summary>
    public PathProgress RankedUp()
    {
        // Callers must have an active path. The count is reset to zero whatever it was, so any
        // excess over the mark is lost.
        var id = Active!;
        var ranks = new Dictionary<string, int>(Ranks) { [id] = RankOf(id) + 1 };
        var counts = new Dictionary<string, long>(Counts) { [id] = 0 };
        return this with { Ranks = ranks, Counts = counts };
    }

    public IEnumerable<string> Scars(QuestRules rules) => rules.Paths.Where(p => Maxed(p.Id)).Select(p => p.Scar);

    /// <summary>Stored as data: "path:rank:count". The map is stable data the way a list of names is.</summary>
    public string[] ToRows() => Ranks.Keys.Union(Counts.Keys).OrderBy(k => k, StringComparer.Ordinal).Select(k => $"{k}:{RankOf(k)}:{CountOf(k)}").ToArray();

    public static PathProgress FromRows(string? active, IEnumerable<string> rows)
    {
        var ranks = new Dictionary<string, int>();
        var counts = new Dictionary<string, long>();
        foreach (var row in rows)
        {
            // Any row that is not exactly three parts with numeric rank and count is dropped
            // silently. A path name that contains ':' never survives a round trip.
            var parts = row.Split(':');
            if (parts.Length == 3 && int.TryParse(parts[1], out var rank) && long.TryParse(parts[2], out var count))
            {
                // Rank is held to 0–10 so that Maxed and the Targets index stay in range after a
                // hand-edited save.
                ranks[parts[0]] = Math.Clamp(rank, 0, 10);
                counts[parts[0]] = Math.Max(0, count);
            }
        }
        return new PathProgress(active, ranks, counts);
    }

    /// <summary>
    /// This compares the row text, so two maps read the same only when they hold the same keys,
    /// including keys whose values are zero.
    /// </summary>
    public bool SameAs(PathProgress o) => Active == o.Active && ToRows().SequenceEqual(o.ToRows());
}
