namespace Talvizo.Core.Assets;

/// <summary>
/// Where a biome block's texture sits inside its atlas image, and how big that image's
/// cells are. The atlas is a grid of equally-sized cells, numbered row by row.
/// </summary>
public sealed record AtlasDefinition(
    string Id,
    string Path,
    int CellSize,
    int Columns,
    int Rows)
{
    /// <summary>The cell height; it starts out equal to <see cref="CellSize"/>.</summary>
    public int CellHeight { get; init; } = CellSize;
}

/// <summary>
/// The autotiling recipe for one block: which atlas row it lives on, and which
/// neighbours it connects to.
/// </summary>
public sealed record ConnectedTexture(
    string Id,
    string AtlasId,
    int Row,
    IReadOnlySet<string> Joins,
    bool JoinsAny,
    /// <summary>The cycle length when the art animates; <c>1</c> is a still picture.</summary>
    int Frames = 1,
    /// <summary>How long each frame holds before the next.</summary>
    double Seconds = 0)
{
    /// <summary>An empty neighbour never joins; any other joins when all are joined or it is listed.</summary>
    public bool JoinsWith(string? neighbour) =>
        neighbour is not null && (JoinsAny || Joins.Contains(neighbour));

    /// <summary>
    /// The 16-case bitmask for the cell around <paramref name="at"/>. <paramref name="cellAt"/> reads the
    /// whole-world block an offset away; <paramref name="inside"/> says whether that cell is in the world.
    /// Anywhere outside the world counts as joined, so the world edge keeps its edge art rather than growing
    /// a fringe no chunk holds.
    /// </summary>
    public int Mask(TileCoordLike at, Func<int, int, string?> cellAt, Func<int, int, bool> inside)
    {
        // Each call tests one side and returns either its bit or 0, so the results combine with
        // OR.
        int Edge(int dx, int dy, int bit)
        {
            // The neighbour is addressed in whole-world coordinates, never chunk-local ones. Both
            // callbacks receive the same x and y, so they must agree on the coordinate space.
            int x = at.X + dx, y = at.Y + dy;
            // The bit is set unless the cell is inside the world and its block does not join. So
            // an outside cell sets the bit without its block being read, and an empty inside cell
            // (null) clears it. For example, a joining block to the north plus the world edge to
            // the east gives 1 | 2 = 3.
            return !(inside(x, y) && !JoinsWith(cellAt(x, y))) ? bit : 0;
        }

        // North is dy = -1, so y grows downward, matching "up" on screen. The four bits are
        // distinct, so the result is always in 0..15, one value per case. No neighbours joined
        // gives 0, and all four joined or outside gives 15.
        return Edge(0, -1, North) | Edge(1, 0, East) | Edge(0, 1, South) | Edge(-1, 0, West);
    }

    /// <summary>The mask bits, read the way the art is drawn: north is "up" on screen.</summary>
    public const int North = 1, East = 2, South = 4, West = 8;
}

/// <summary>
/// A block's own clock: it cycles its frames on its own, whatever the block does.
/// </summary>
public sealed record TileAnimation(int Frames, double Seconds);

/// <summary>
/// A block that holds one frame until its trigger fires, then plays further frames.
/// </summary>
public sealed record TileSequence(
    SequenceTrigger When,
    /// <summary>The frame shown when the block is at rest.</summary>
    string From,
    /// <summary>The frames after <see cref="From"/>, in the order they play. One frame is a
    /// single flip, several are an animation.</summary>
    IReadOnlyList<string> Frames,
    /// <summary>How long each frame holds.</summary>
    double Seconds,
    /// <summary>How long the last frame lasts.</summary>
    double LastSeconds);

/// <summary>
/// A block that stands above the tiles around it, shifted on its cell and able to cover
/// the cell above it.
/// </summary>
public sealed record SeatArt(
    /// <summary>How far the block is shifted along x.</summary>
    int ShiftX,
    /// <summary>How far the block is raised.</summary>
    int ShiftY,
    /// <summary>What the cell above also draws.</summary>
    string? Cover,
    /// <summary>What is drawn closer than the block.</summary>
    string? Front);

/// <summary>
/// A tile's cell, as the art reads it. Art sees only this, so it never names the world.
/// </summary>
public readonly record struct TileCoordLike(int X, int Y);
