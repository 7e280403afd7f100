namespace Talvizo.Core.World;

/// <summary>
/// The world a dimension hosts: a foreground and a background layer of block ids over the dimension's
/// bounds, and what the blocks do.
/// </summary>
public sealed class TileGrid
{
    public const int TilePixels = 32;

    private readonly string?[] _foreground;
    private readonly string?[] _background;

    public WorldDimensions Dimensions { get; }

    /// <summary>Every block check this grid does reads this instance. Default until content is set.</summary>
    public BlockProperties Properties { get; set; } = BlockProperties.Default;

    public TileGrid(WorldDimensions dimensions)
    {
        Dimensions = dimensions;
        // Both layers are row-major with Width * Height cells. The constructor's MaxSide cap keeps
        // this at most 4096 * 4096 cells, well inside int.
        _foreground = new string?[dimensions.Width * dimensions.Height];
        _background = new string?[dimensions.Width * dimensions.Height];
    }

    // Both lookups are bounds-checked: callers get "nothing there" outside the world rather than running
    // off the end of the array.
    public string? Get(TileCoord c) => Dimensions.Contains(c) ? _foreground[Index(c)] : null;

    /// <summary>The background layer's block id at <paramref name="c"/>, or null where nothing is
    /// placed / outside the world.</summary>
    public string? GetBackground(TileCoord c) => Dimensions.Contains(c) ? _background[Index(c)] : null;

    // Writes outside the world throw.
    public void Set(TileCoord c, string? id) => _foreground[CheckedIndex(c)] = id;
    public void SetBackground(TileCoord c, string? id) => _background[CheckedIndex(c)] = id;

    /// <summary>
    /// Whether the cell at (x, y) blocks movement. Outside the world counts as solid.
    /// </summary>
    public bool IsSolidForMovement(int x, int y)
    {
        // This is the same bounds test as Dimensions.Contains. Keeping it inline avoids building a
        // TileCoord on the movement path.
        if (x < 0 || x >= Dimensions.Width || y < 0 || y >= Dimensions.Height)
            return true;

        // Row-major, like Index: on a 100-wide world, (3, 2) is cell 203.
        return Properties.IsSolid(_foreground[y * Dimensions.Width + x]);
    }

    /// <summary>What is in the foreground cell at (x, y), or null outside the world.</summary>
    public string? MovementBlock(int x, int y) =>
        x >= 0 && x < Dimensions.Width && y >= 0 && y < Dimensions.Height
            ? _foreground[y * Dimensions.Width + x]
            : null;

    public bool IsLava(TileCoord c) => Properties.IsLava(Get(c));
    public bool IsPain(TileCoord c) => Properties.IsPain(Get(c));

    public bool IsDeadly(TileCoord c) => Properties.IsDeadly(Get(c));

    /// <summary>
    /// Unchecked. Callers must test Dimensions.Contains first, or a negative X could wrap into the
    /// previous row instead of throwing.
    /// </summary>
    private int Index(TileCoord c) => c.Y * Dimensions.Width + c.X;

    private int CheckedIndex(TileCoord c)
    {
        if (!Dimensions.Contains(c))
            throw new ArgumentOutOfRangeException(nameof(c), c, "Outside the world.");
        return Index(c);
    }
}
