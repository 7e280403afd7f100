/*
 * There are four byte-backed achievement tiers, from Bronze at 0 to Legendary at 3.
 */
using Talvizo.Core.Protocol;

namespace Talvizo.Core.Items;

public enum AchievementTier : byte
{
    Bronze = 0,
    Silver = 1,
    Gold = 2,
    Legendary = 3,
}
