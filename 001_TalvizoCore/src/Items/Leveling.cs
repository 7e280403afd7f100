using System;

namespace Talvizo.Core.Items;

/// <summary>
/// The gentle curve: 100 XP to leave level 1, and the XP needed for a
/// level doubles every seven levels, up to level 125.
/// </summary>
public static class Leveling
{
    /// <summary>
    /// Level 125 is the cap: XpForLevel clamps to it, and LevelOf never returns more than it.
    /// </summary>
    public const int MaxLevel = 125;
    public const int FirstLevelXp = 100;
    public const int DoublingLevels = 7;

    private static long[] BuildTotals()
    {
        // Index 0 is unused and index 1 stays 0, so level 1 starts at 0 XP.
        var t = new long[MaxLevel + 1];
        for (int level = 2; level <= MaxLevel; level++)
            t[level] = t[level - 1] + XpToLeave(level - 1);

        return t;
    }

    /// Total XP at the start of `level` (level 1 = 0 XP and on).
    public static long XpForLevel(int level) => Totals[System.Math.Clamp(level, 1, MaxLevel)];

    /// XP between `level` and `level + 1`.
    public static long XpToLeave(int level) => (long)System.Math.Round(FirstLevelXp * System.Math.Pow(2, (level - 1) / (double)DoublingLevels));

    /// The level for a total XP count.
    public static int LevelOf(long xp)
    {
        int level = 1;

        // Walks up the totals one level at a time. Example: 99 XP is level 1 and 100 XP is level
        // 2. Negative XP stays at level 1.
        while (level < MaxLevel && xp >= Totals[level + 1])
            level++;

        return level;
    }

    /// The XP a character banks for dismantling an item of a rarity:
    /// one, plus one for every three rarity steps.
    public static long BreakXp(int rarity) => 1 + rarity / 3;

    /// The XP a character banks for a harvest of a rarity: two, plus
    /// one for every two rarity steps.
    public static long HarvestXp(int rarity) => 2 + rarity / 2;

    /// The XP a character banks for splicing a seed of a rarity: one,
    /// plus two thirds of the rarity.
    public static long SpliceXp(int rarity) => 1 + rarity * 2 / 3;

    /// <summary>
    /// This must stay above MaxXp, because static fields are initialised in the order they are
    /// written. If it moved below, MaxXp would read a null array.
    /// </summary>
    private static readonly long[] Totals = BuildTotals();

    /// Total XP at the start of the top level.
    public static readonly long MaxXp = Totals[MaxLevel];
}
