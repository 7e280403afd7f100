namespace Talvizo.Core.World;

/// <summary>
/// The client's copy of the server's tiles. Each chunk arrives whole as a snapshot; after that its
/// tile changes are accepted only in exact revision order, like ClientInventoryMirror's deltas.
/// </summary>
public sealed class ClientWorldMirror
{
    private readonly Dictionary<ChunkCoord, uint> _revisions = new();

    public ClientWorldMirror(WorldDimensions dimensions) => Grid = new TileGrid(dimensions);

    public TileGrid Grid { get; }

    public WorldDimensions Dimensions => Grid.Dimensions;

    public IReadOnlyCollection<ChunkCoord> LoadedChunks => _revisions.Keys;

    public bool IsLoaded(ChunkCoord chunk) => _revisions.ContainsKey(chunk);

    /// <summary>The held revision of a chunk, or null when it is not loaded.</summary>
    public long? RevisionOf(ChunkCoord chunk) => _revisions.TryGetValue(chunk, out var revision) ? revision : null;

    /// <summary>
    /// Writes both layers of a chunk and records its revision. False, with nothing applied, for a
    /// chunk outside the world, sides that don't fit it, or a snapshot older than the one held.
    /// </summary>
    public bool ApplySnapshot(ChunkCoord chunk, uint revision, ChunkData data)
    {
        if (!Dimensions.TryGetChunkBounds(chunk, out var bounds) || bounds.Width != data.Width
            || bounds.Height != data.Height)
            return false;
        if (_revisions.TryGetValue(chunk, out var held) && revision < held) return false;
        for (int y = 0; y < bounds.Height; y++)
        for (int x = 0; x < bounds.Width; x++)
        {
            var tile = new TileCoord(bounds.X + x, bounds.Y + y);
            Grid.Set(tile, data.Foreground[y * bounds.Width + x]);
            Grid.SetBackground(tile, data.Background[y * bounds.Width + x]);
        }
        _revisions[chunk] = revision;
        return true;
    }

    /// <summary>
    /// One tile change. Applied only when it is the chunk's next revision; an older one is a
    /// Duplicate, a later one a Gap (the chunk needs a fresh snapshot).
    /// </summary>
    public DeltaResult ApplyTileChange(TileCoord tile, TileLayer layer, string? id, uint chunkRevision)
    {
        if (!Dimensions.TryGetChunk(tile, out var chunk)) return DeltaResult.OutOfBounds;
        if (!_revisions.TryGetValue(chunk, out var held)) return DeltaResult.NotLoaded;
        if (chunkRevision <= held) return DeltaResult.Duplicate;
        if (chunkRevision != held + 1) return DeltaResult.Gap;
        if (layer == TileLayer.Foreground) Grid.Set(tile, id);
        else Grid.SetBackground(tile, id);
        _revisions[chunk] = chunkRevision;
        return DeltaResult.Applied;
    }

    /// <summary>Clears a chunk's cells and drops its revision. True when it was loaded.</summary>
    public bool Forget(ChunkCoord chunk)
    {
        if (!_revisions.Remove(chunk)) return false;
        if (Dimensions.TryGetChunkBounds(chunk, out var bounds))
            for (int y = bounds.Y; y < bounds.Y + bounds.Height; y++)
            for (int x = bounds.X; x < bounds.X + bounds.Width; x++)
            {
                Grid.Set(new TileCoord(x, y), null);
                Grid.SetBackground(new TileCoord(x, y), null);
            }
        return true;
    }
}
