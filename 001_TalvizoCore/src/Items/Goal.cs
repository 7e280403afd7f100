namespace Talvizo.Core.Items;

/// <summary>A goal: reach <c>Target</c> on a stat to earn laurels.</summary>
public sealed record Goal(string Id, GoalKind Kind, Stat Stat, long Target, int Laurels);
