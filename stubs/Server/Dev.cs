// A plain stand-in for the game server: the real one is not part of this repository. The development
// flags the net test runs against: --dev-tile-churn toggles tiles between grass and dirt each tick,
// --dev-crowd fills the CROWD world with the Core's counts of trees and drops.
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public sealed partial class World
{
    /// <summary>Set once --dev-crowd has filled this world.</summary>
    public bool Crowded;
}

public partial class ServerBoot
{
    private const string Grass = "block.grass_soil", Dirt = "block.soil";

    /// <summary>One tick of the development flags in a world: the crowd is filled before anyone is sent
    /// it; a world with players in it has its grass row churned.</summary>
    private void Dev(World world)
    {
        if (_options.DevCrowd && !world.Crowded && world.Name == SharedRules.DevCrowdWorld) Crowd(world);
        if (_options.DevTileChurn == 0 || !InWorld(world).Any()) return;
        for (int i = 0; i < _options.DevTileChurn; i++)
        {
            var tile = new TileCoord(_random.Next(World.Width), world.Spawn.Y + 1);
            var id = world.Grid.Get(tile);
            if (id is Grass or Dirt) Broadcast(world, world.Change(tile, TileLayer.Foreground, id == Grass ? Dirt : Grass));
        }
    }

    /// <summary>Trees row by row from the top, drops spread through the air above the spawn: all out of
    /// the way of a player at the door.</summary>
    private void Crowd(World world)
    {
        world.Crowded = true;
        for (int i = 0; i < SharedRules.DevCrowdTrees; i++)
            world.Trees[new TileCoord(i % World.Width, i / World.Width)] = new Tree
                { SeedId = "seed.grass_soil", PlantedMs = Time.GetTicksMsec(), GrowMs = TreeGrowSeconds * 1000L, Fruit = 1 };
        int high = (world.Spawn.Y - 4) * TileGrid.TilePixels;
        for (int i = 0; i < SharedRules.DevCrowdDrops; i++)
            world.AddDrop("block.soil", 1, _random.Next(World.Width * TileGrid.TilePixels), _random.Next(high));
    }
}
