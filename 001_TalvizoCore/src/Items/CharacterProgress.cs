namespace Talvizo.Core.Items;

/// Laurel balance, the counters feeding weekly and milestone goals, the daily errand,
/// XP, achievements, appearance, and paths. A new balance overwrites the old -- a
/// purse, not a ledger.
public sealed record CharacterProgress(
    long Laurels,
    DateOnly Week, long[] WeekCounts, IReadOnlySet<string> WeekClaimed,
    long[] Totals, IReadOnlySet<string> MilestonesClaimed,
    DateOnly? ErrandDoneDay)
{
    public const int StatCount = 8;

    public long Xp { get; init; }
    public IReadOnlySet<string> Achievements { get; init; } = new HashSet<string>();
    public int BagSlots { get; init; } = 24;
    public PathProgress Paths { get; init; } = PathProgress.None;
    public string? SkinTone { get; init; }
    public string? FaceScar { get; init; }
    public string? Title { get; init; }
    public DateTimeOffset? PatronUntil { get; init; }
    public IReadOnlySet<string> FestivalMarks { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> Discovered { get; init; } = new HashSet<string>();
    public int UsedBellTowers { get; init; }

    public static CharacterProgress New(DateOnly week) =>
        new(0, week, new long[StatCount], new HashSet<string>(), new long[StatCount],
            new HashSet<string>(), null);

    /// <summary>
    /// Pads a stored array that is shorter than StatCount with zeros, and drops anything past it,
    /// so indexing by stat stays in range. It returns a fresh copy.
    /// </summary>
    static long[] Full(long[] counts)
    {
        var result = new long[StatCount];
        Array.Copy(counts, result, Math.Min(counts.Length, StatCount));
        return result;
    }

    /// <summary>
    /// Any stat beyond the stored totals counts as zero.
    /// </summary>
    public long Total(Stat stat) => (int)stat < Totals.Length ? Totals[(int)stat] : 0;

    /// At the week boundary the week counters and the weekly claimed flags reset
    /// together; totals and milestones carry on.
    public CharacterProgress AsOf(DateTimeOffset now)
    {
        var week = LaurelRules.WeekOf(now);
        // Returns the same instance when the week has not changed. Only a new week makes a copy.
        if (week == Week) return this;
        return this with { Week = week, WeekCounts = new long[StatCount],
            WeekClaimed = new HashSet<string>() };
    }

    public long Count(Goal goal) => goal.Kind == GoalKind.Weekly
        ? Full(WeekCounts)[(int)goal.Stat] : Total(goal.Stat);

    public bool Claimed(Goal goal) => goal.Kind == GoalKind.Weekly
        ? WeekClaimed.Contains(goal.Id) : MilestonesClaimed.Contains(goal.Id);

    /// One or more goals of this stat completing pays them all in this call, so a
    /// count that blows through two targets at once still gives both.
    public (CharacterProgress, IReadOnlyList<Goal> Completed) Add(
        Stat stat, long amount, DateTimeOffset now, LaurelRules? rules)
    {
        // The week rollover is applied first, so a count added after the boundary lands in a week
        // that starts from zero.
        var progress = AsOf(now);
        var week = Full(progress.WeekCounts);
        var totals = Full(progress.Totals);
        week[(int)stat] += amount;
        totals[(int)stat] += amount;
        var weekClaimed = new HashSet<string>(progress.WeekClaimed);
        var milestones = new HashSet<string>(progress.MilestonesClaimed);
        var laurels = progress.Laurels;
        var completed = new List<Goal>();

        // With no rules, counters still grow but no goal completes.
        foreach (var goal in (rules?.AllGoals ?? []).Where(g => g.Stat == stat))
        {
            var count = goal.Kind == GoalKind.Weekly ? week[(int)stat] : totals[(int)stat];
            var claimed = goal.Kind == GoalKind.Weekly ? weekClaimed : milestones;
            // Add on the set returns false for a goal already claimed, so each goal pays once per
            // week, or once ever for a milestone.
            if (count >= goal.Target && claimed.Add(goal.Id))
            {
                // The balance is capped at MaxBalance. Laurels above the cap are lost, but the
                // goal still counts as completed.
                laurels = Math.Min(LaurelRules.MaxBalance, laurels + goal.Laurels);
                completed.Add(goal);
            }
        }

        return (progress with { Laurels = laurels, WeekCounts = week, Totals = totals,
            WeekClaimed = weekClaimed, MilestonesClaimed = milestones }, completed);
    }
}
