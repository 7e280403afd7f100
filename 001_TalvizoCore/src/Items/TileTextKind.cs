/*
 * Kinds of tile text are stored as a byte, with None at 0 as the default.
 */
namespace Talvizo.Core.Items;

public enum TileTextKind : byte {
    None = 0,
    Sign = 1,
    Door = 2,
    ItemRain = 3,
    Trophy = 4,
    Monitor = 5,
}
