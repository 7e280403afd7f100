/*
 * Eight tracked stats take the byte values 0 to 7, and Breaks at 0 is the default.
 */
namespace Talvizo.Core.Items;

public enum Stat : byte
{
    Breaks = 0,
    Harvests = 1,
    Splices = 2,
    Gems = 3,
    Plants = 4,
    Places = 5,
    Fish = 6,
    SurgerySaves = 7,
}
