using Talvizo.Client;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>Playing in a world, each job a run of the game from its start against the server stand-in.</summary>
[Collection(Game.Name)]
public class PlayTests
{
    internal static string[] Register(string name) =>
        [$"fill Username {name}", "fill Password secret-123", "press Create account", "fill \"Password again\" secret-123",
         "press Create account", "wait 0.5", "press Log in", "wait 0.5"];

    internal static readonly string[] EnterStart = ["fill \"Enter a world name\" START", "press Go!", "wait 1.5"];

    [Fact]
    public void Joining_START_opens_the_world_with_the_spawn_doors_chunk()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);

        var tree = game.Steps(["wait 0.5", .. Register("alice"), .. EnterStart, "tree"]);

        var world = game.Find<ClientWorld>();
        Assert.NotNull(world);
        Assert.NotNull(world.Hud);
        Assert.NotNull(world.Controller);
        Assert.Contains("Hud", tree);
        Assert.Equal("block.spawn_door", world.Grid.Get(world.Spawn));
        Assert.True(world.Mirror!.IsLoaded(new ChunkCoord(world.Spawn.X / WorldDimensions.ChunkSize, world.Spawn.Y / WorldDimensions.ChunkSize)));
    }
}
