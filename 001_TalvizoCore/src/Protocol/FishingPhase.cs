/*
 * Fishing phases are a byte, with None at 0 followed by Cast through Tug at 1 to 7.
 */
namespace Talvizo.Core.Protocol;

public enum FishingPhase : byte
{
    None = 0,
    Cast = 1,
    Waiting = 2,
    Nibble = 3,
    Bite = 4,
    Reeling = 5,
    Fight = 6,
    Tug = 7,
}
