/*
 * Tile layers, seat kinds, and the five outcomes of applying a delta, where Applied is 0.
 */
namespace Talvizo.Core.World;

public enum TileLayer : byte { Foreground, Background }

public enum SeatKind : byte
{
    None = 0,
    Sit = 1,
    Lie = 2,
}

public enum DeltaResult
{
    Applied,
    Duplicate,
    Gap,
    NotLoaded,
    OutOfBounds,
}
