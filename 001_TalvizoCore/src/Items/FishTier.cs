/*
 * Six fish tiers are numbered 1 to 6, so the value 0 names no tier.
 */
namespace Talvizo.Core.Items;

public enum FishTier : byte {
    Common = 1,
    Uncommon = 2,
    Rare = 3,
    Epic = 4,
    Trophy = 5,
    Giant = 6,
}
