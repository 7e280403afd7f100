// A plain stand-in for the game server: the real one is not part of this repository. Worlds are made
// on first join and kept in memory with the players in them: the plainest generated world (air
// above, a grass top, soil, stone, bedrock at the bottom, the spawn door on the surface) on the
// Core's TileGrid, split into chunks by its WorldDimensions.
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

/// <summary>An item lying on the ground, at a pixel position, since MadeMs.</summary>
public sealed record Drop(uint Id, string ItemId, int Quantity, float X, float Y)
{
    public readonly ulong MadeMs = Godot.Time.GetTicksMsec();
}

/// <summary>The hits a tile has taken so far.</summary>
public sealed class Damage
{
    public string Id;
    public TileLayer Layer;
    public int Hits;
    public ulong LastMs;
}

public sealed partial class World
{
    public const int Width = 100, Height = 60;
    public readonly string Name;
    public readonly TileCoord Spawn = new(Width / 2, Height / 2 - 1);
    public readonly List<Session> Players = new();
    public readonly TileGrid Grid;
    public readonly Dictionary<uint, Drop> Drops = new();
    public readonly Dictionary<TileCoord, Damage> Hits = new();
    private readonly Dictionary<ChunkCoord, uint> _revisions = new();
    private uint _nextDropId;

    public World(string name, BlockProperties properties)
    {
        Name = name;
        Grid = new TileGrid(new WorldDimensions(Width, Height)) { Properties = properties };
        // Rows grow downward: the spawn door stands on the grass row, soil and stone below it, bedrock last.
        for (int y = Spawn.Y + 1; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            var tile = new TileCoord(x, y);
            Grid.Set(tile, y == Height - 1 ? BlockRules.Bedrock
                : y == Spawn.Y + 1 ? "block.grass_soil"
                : y <= Spawn.Y + 8 ? "block.soil"
                : "block.stone");
            Grid.SetBackground(tile, "bg.cave_dirt");
        }
        Grid.Set(Spawn, BlockRules.SpawnDoor);
    }

    /// <summary>Every chunk of the world.</summary>
    public IEnumerable<ChunkCoord> Chunks =>
        from y in Enumerable.Range(0, Grid.Dimensions.ChunkRows)
        from x in Enumerable.Range(0, Grid.Dimensions.ChunkColumns)
        select new ChunkCoord(x, y);

    public ChunkSnapshot Snapshot(ChunkCoord chunk) =>
        new((ushort)chunk.X, (ushort)chunk.Y, _revisions.GetValueOrDefault(chunk), ChunkData.FromGrid(Grid, chunk));

    /// <summary>Changes one tile; its chunk's revision goes up by one, which the event carries.</summary>
    public TileChangeEvent Change(TileCoord tile, TileLayer layer, string id)
    {
        if (layer == TileLayer.Foreground) Grid.Set(tile, id);
        else Grid.SetBackground(tile, id);
        Grid.Dimensions.TryGetChunk(tile, out var chunk);
        uint revision = _revisions[chunk] = _revisions.GetValueOrDefault(chunk) + 1;
        return new TileChangeEvent((ushort)tile.X, (ushort)tile.Y, layer, id, revision);
    }

    public Drop AddDrop(string itemId, int quantity, float x, float y)
    {
        var drop = new Drop(++_nextDropId, itemId, quantity, x, y);
        Drops[drop.Id] = drop;
        return drop;
    }
}

public sealed class Worlds
{
    public const string Start = "START";
    private readonly BlockProperties _properties;
    private readonly Dictionary<string, World> _worlds = new();
    private uint _nextPlayerId;

    public Worlds(BlockProperties properties)
    {
        _properties = properties;
        _worlds[Start] = new World(Start, properties);
    }

    public IEnumerable<World> All => _worlds.Values;

    public World Get(string normalizedName) =>
        _worlds.TryGetValue(normalizedName, out var w) ? w : _worlds[normalizedName] = new World(normalizedName, _properties);

    public uint NextPlayerId() => ++_nextPlayerId;
}
