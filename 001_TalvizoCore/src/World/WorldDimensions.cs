namespace Talvizo.Core.World;

/// <summary>
/// A world's shape: how many tiles it is across and up.
/// </summary>
/// <remarks>
/// Every bounds check reads these rather than a fixed constant. Each side is capped at
/// <see cref="MaxSide"/>.
/// </remarks>
public sealed class WorldDimensions
{
    /// <summary>The chunk side: what the manifest and the streaming machinery think in.</summary>
    public const int ChunkSize = 16;

    /// <summary>The largest side either axis may be.</summary>
    public const int MaxSide = 4096;

    public int Width { get; }
    public int Height { get; }

    /// <summary>How many chunk columns the dimension is, rounded up — the last column may be partly air.</summary>
    public int ChunkColumns { get; }

    public int ChunkRows { get; }

    public WorldDimensions(int width, int height)
    {
        // The bounds are enforced here, so every other member can rely on 1..MaxSide without
        // checking again.
        if (width is < 1 or > MaxSide)
            throw new ArgumentOutOfRangeException(nameof(width), width, $"World width must be 1..{MaxSide}.");
        if (height is < 1 or > MaxSide)
            throw new ArgumentOutOfRangeException(nameof(height), height, $"World height must be 1..{MaxSide}.");

        Width = width;
        Height = height;
        // Ceiling division: a width of 33 gives 3 columns, and the third covers only tile 32.
        ChunkColumns = (width + ChunkSize - 1) / ChunkSize;
        ChunkRows = (height + ChunkSize - 1) / ChunkSize;
    }

    public bool Contains(TileCoord tile) => tile.X >= 0 && tile.X < Width && tile.Y >= 0 && tile.Y < Height;

    public bool Contains(ChunkCoord chunk) =>
        chunk.X >= 0 && chunk.X < ChunkColumns && chunk.Y >= 0 && chunk.Y < ChunkRows;

    /// <summary>
    /// The chunk a tile lives in, or false for a tile outside the world.
    /// </summary>
    public bool TryGetChunk(TileCoord tile, out ChunkCoord chunk)
    {
        if (!Contains(tile))
        {
            chunk = default;
            return false;
        }
        chunk = new ChunkCoord(tile.X / ChunkSize, tile.Y / ChunkSize);
        return true;
    }

    /// <summary>The index of a tile inside its own chunk, row-major.</summary>
    public bool TryGetLocalIndex(TileCoord tile, out int index)
    {
        if (!Contains(tile))
        {
            index = -1;
            return false;
        }
        // This is only valid because Contains has ruled out negative coordinates, where % would
        // give negative results. Tile (17, 35) gives (35 % 16) * 16 + 17 % 16 = 3 * 16 + 1 = 49.
        index = (tile.Y % ChunkSize) * ChunkSize + (tile.X % ChunkSize);
        return true;
    }

    /// <summary>
    /// The tiles a chunk covers. The eastern and northern chunks stop at the world's edge.
    /// </summary>
    public bool TryGetChunkBounds(ChunkCoord chunk, out TileRect bounds)
    {
        if (!Contains(chunk))
        {
            bounds = default;
            return false;
        }
        int x = chunk.X * ChunkSize;
        int y = chunk.Y * ChunkSize;
        // On a 33-wide world, chunk X 2 starts at tile 32 and is Math.Min(16, 1) = 1 tile wide.
        bounds = new TileRect(x, y, Math.Min(ChunkSize, Width - x), Math.Min(ChunkSize, Height - y));
        return true;
    }
}
