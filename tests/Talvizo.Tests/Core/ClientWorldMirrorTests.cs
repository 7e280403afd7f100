using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Core;

public class ClientWorldMirrorTests
{
    // 20 x 20 tiles: chunk (1, 0) is the edge column, cut to 4 tiles across and 16 down.
    private static readonly ChunkCoord Edge = new(1, 0);

    private static ChunkData EdgeChunk(string? front = null, string? back = null)
    {
        var data = new ChunkData(4, 16, new string?[64], new string?[64]);
        data.Foreground[1 * 4 + 2] = front;   // tile (18, 1)
        data.Background[0] = back;            // tile (16, 0)
        return data;
    }

    private static ClientWorldMirror Loaded(uint revision = 5)
    {
        var mirror = new ClientWorldMirror(new WorldDimensions(20, 20));
        Assert.True(mirror.ApplySnapshot(Edge, revision, EdgeChunk("block.soil", "bg.cave_dirt")));
        return mirror;
    }

    [Fact]
    public void A_snapshot_writes_both_layers_of_its_chunk_and_its_revision()
    {
        var mirror = Loaded();

        Assert.Equal("block.soil", mirror.Grid.Get(new TileCoord(18, 1)));
        Assert.Equal("bg.cave_dirt", mirror.Grid.GetBackground(new TileCoord(16, 0)));
        Assert.Null(mirror.Grid.Get(new TileCoord(16, 0)));
        Assert.Equal(5, mirror.RevisionOf(Edge));
        Assert.False(mirror.IsLoaded(new ChunkCoord(0, 0)));
    }

    [Fact]
    public void A_snapshot_of_other_sides_or_older_than_the_one_held_changes_nothing()
    {
        var mirror = Loaded();

        Assert.False(mirror.ApplySnapshot(Edge, 9, new ChunkData(16, 16, new string?[256], new string?[256])));
        Assert.False(mirror.ApplySnapshot(Edge, 4, EdgeChunk("block.stone")));
        Assert.False(mirror.ApplySnapshot(new ChunkCoord(2, 0), 1, EdgeChunk()));

        Assert.Equal("block.soil", mirror.Grid.Get(new TileCoord(18, 1)));
        Assert.Equal(5, mirror.RevisionOf(Edge));
        Assert.True(mirror.ApplySnapshot(Edge, 5, EdgeChunk("block.stone")));
        Assert.Equal("block.stone", mirror.Grid.Get(new TileCoord(18, 1)));
    }

    [Fact]
    public void The_next_revision_is_applied_to_its_layer()
    {
        var mirror = Loaded();

        Assert.Equal(DeltaResult.Applied, mirror.ApplyTileChange(new TileCoord(18, 1), TileLayer.Foreground, null, 6));
        Assert.Equal(DeltaResult.Applied, mirror.ApplyTileChange(new TileCoord(17, 15), TileLayer.Background, "bg.fish_tank", 7));

        Assert.Null(mirror.Grid.Get(new TileCoord(18, 1)));
        Assert.Equal("bg.fish_tank", mirror.Grid.GetBackground(new TileCoord(17, 15)));
        Assert.Null(mirror.Grid.Get(new TileCoord(17, 15)));
        Assert.Equal(7, mirror.RevisionOf(Edge));
    }

    [Fact]
    public void A_revision_already_had_is_a_duplicate_and_a_later_one_a_gap_and_neither_changes_the_tile()
    {
        var mirror = Loaded();
        var tile = new TileCoord(18, 1);

        Assert.Equal(DeltaResult.Duplicate, mirror.ApplyTileChange(tile, TileLayer.Foreground, null, 5));
        Assert.Equal(DeltaResult.Duplicate, mirror.ApplyTileChange(tile, TileLayer.Foreground, null, 3));
        Assert.Equal(DeltaResult.Gap, mirror.ApplyTileChange(tile, TileLayer.Foreground, null, 7));

        Assert.Equal("block.soil", mirror.Grid.Get(tile));
        Assert.Equal(5, mirror.RevisionOf(Edge));
    }

    [Fact]
    public void A_change_outside_the_world_or_in_a_chunk_not_loaded_is_told_apart()
    {
        var mirror = Loaded();

        Assert.Equal(DeltaResult.OutOfBounds, mirror.ApplyTileChange(new TileCoord(20, 1), TileLayer.Foreground, "block.soil", 6));
        Assert.Equal(DeltaResult.OutOfBounds, mirror.ApplyTileChange(new TileCoord(-1, 1), TileLayer.Foreground, "block.soil", 6));
        Assert.Equal(DeltaResult.NotLoaded, mirror.ApplyTileChange(new TileCoord(15, 1), TileLayer.Foreground, "block.soil", 1));

        Assert.Null(mirror.Grid.Get(new TileCoord(15, 1)));
        Assert.Equal(5, mirror.RevisionOf(Edge));
    }

    [Fact]
    public void A_forgotten_chunk_is_emptied_and_takes_no_more_changes()
    {
        var mirror = Loaded();

        Assert.True(mirror.Forget(Edge));

        Assert.Null(mirror.Grid.Get(new TileCoord(18, 1)));
        Assert.Null(mirror.Grid.GetBackground(new TileCoord(16, 0)));
        Assert.Null(mirror.RevisionOf(Edge));
        Assert.False(mirror.Forget(Edge));
        Assert.Equal(DeltaResult.NotLoaded, mirror.ApplyTileChange(new TileCoord(18, 1), TileLayer.Foreground, "block.soil", 6));
    }
}
