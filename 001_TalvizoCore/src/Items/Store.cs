/*
 * Byte enums for currencies, store sections, tool effects and slot payouts.
 */
namespace Talvizo.Core.Items;

public enum Currency : byte
{
    Gems = 0,
    Laurels = 1,
}

public enum StoreSection : byte
{
    Items = 0,
    Locks = 1,
    Crates = 2,
    Sets = 3,
    Showpieces = 4,
    Seeds = 5,
    Laurels = 6,
    Weather = 7,
}

/// <summary>
/// Tool effects start at 1, so default(ToolEffect) names no effect.
/// </summary>
public enum ToolEffect : byte
{
    Hush = 1,
    Frost = 2,
    Ember = 3,
    Horn = 4,
    HauntedKey = 5,
    GhostResidue = 6,
    JungleWorld = 7,
    Bucket = 8,
    DoorMover = 9,
    GoldenBell = 10,
    Snowball = 11,
    Bait = 12,
    CleanSlate = 13,
    WorldSwap = 14,
    ZombieSyringe = 15,
}

/// <summary>
/// SlotPayout gives no explicit values, so Gems is 0 and Bait is 1, and adding a member first would
/// renumber both.
/// </summary>
public enum SlotPayout : byte
{
    Gems,
    Bait,
}
