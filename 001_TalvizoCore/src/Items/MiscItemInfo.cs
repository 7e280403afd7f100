/*
 * Immutable item records: one links an item to a staff role, one lists effects worn gear gives,
 * with defaults meaning no effect.
 */
using System.Collections.Frozen;
using Talvizo.Core.Auth;

namespace Talvizo.Core.Items;

public sealed record StaffItem(StaffRole Role, bool Bound, int Daily);

/// <summary>
/// Effects an item gives while worn in its slot.
/// </summary>
public sealed record WearInfo(
    WearSlot Slot,
    bool DoubleJump = false,
    double RunSpeed = 1.0,
    int BreakBonus = 0,
    string? Flair = null,
    bool SlowFall = false,
    bool HidesLegs = false,
    bool Harvests = false,
    bool Plants = false,
    bool HoldsStill = false,
    bool EyeLightning = false,
    double HarvestBonusChance = 0.0,
    int FishingReach = 0,
    bool Paints = false,
    double DoubleGemsChance = 0.0)
{
    /// <summary>
    /// Set of known flair names, using default case-sensitive string comparison, so "Dust" does not
    /// match "dust".
    /// </summary>
    public static readonly IReadOnlySet<string> Flairs = new HashSet<string>
    {
        "dust", "stars", "glint", "shimmer", "wisps", "snowfall", "leaves",
    };
}
