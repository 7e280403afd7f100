namespace Talvizo.Core.World;

/// <summary>A tile position. Ints, not bytes: worlds exceed 255 tiles in each axis.</summary>
/// <param name="X">Left to right. Covers the world, so 0 is the west wall.</param>
/// <param name="Y">Bottom to top.</param>
public readonly record struct TileCoord(int X, int Y);

/// <summary>
/// A chunk position — a TileCoord divided by WorldDimensions.ChunkSize. A second type, because "which
/// tile" and "which slice of the world" are not interchangeable and keep being confused.
/// </summary>
public readonly record struct ChunkCoord(int X, int Y)
{
    public override string ToString() => $"chunk({X},{Y})";
}

/// <summary>
/// Half-open rectangle: X and Y are inside, X + Width and Y + Height are not. A zero or negative
/// Width or Height contains no tile.
/// </summary>
public readonly record struct TileRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// For example, (0, 0, 16, 16) contains (15, 15) but not (16, 0).
    /// </summary>
    public bool Contains(TileCoord c) => c.X >= X && c.X < X + Width && c.Y >= Y && c.Y < Y + Height;
}
