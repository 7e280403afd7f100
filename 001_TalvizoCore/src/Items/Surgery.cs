/*
 * Surgery cases, surgery tools and surgery outcomes, each stored as one byte.
 */
namespace Talvizo.Core.Items;

/// <summary>
/// Cases and tools both start at 1, so their default value 0 is unnamed.
/// </summary>
public enum SurgeryCase : byte
{
    CarCrash = 1,
    LavaBurn = 2,
    Fall = 3,
    FishHook = 4,
    Frostbite = 5,
    SnakeBite = 6,
    KitchenFire = 7,
    ScrapedKnee = 8,
    StubbedToe = 9,
    Sunburn = 10,
    SnowballFight = 11,
    CutFinger = 12,
}

public enum SurgeryTool : byte
{
    Gauze = 1,
    Cleanse = 2,
    Calm = 3,
    Suture = 4,
    Scalpel = 5,
    Splint = 6,
    BurnGel = 7,
    Antivenom = 8,
    Paddles = 9,
}

/// <summary>
/// None at 0 is the default value and is kept apart from the four named outcomes.
/// </summary>
public enum SurgeryOutcome : byte
{
    None = 0,
    Saved = 1,
    Lost = 2,
    GaveUp = 3,
    CalledOff = 4,
}
