/*
 * Runs the game in this process against a server on loopback and checks what the client world
 * shows after real input: a punch from a second client process, lock conversion in the bag, placed
 * and used items, and what a later login sees. A class fixture first registers three accounts,
 * makes one an admin through the stored server's role flag and has it give items by chat, so the
 * tests start their servers from one saved store. Helpers turn logins and chat into step scripts
 * and poll the world between short waits.
 */
using Talvizo.Client;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>What players see of one another and of the things they use, each job a run of the game from its start
/// against the server stand-in: punches, the busy mark, lock tiers, paint, ovens, crust, the season's sky, the
/// chunks kept near the body, portals and the admin's own emoji. ada's things are given by an admin (boss) with /give.</summary>
[Collection(Game.Name)]
public class EffectsTests(EffectsTests.Kits kits) : IClassFixture<EffectsTests.Kits>
{
    private static string[] LogIn(string name) =>
        ["wait 0.5", $"fill Username {name}", "fill Password secret-123", "press Log in", "wait 0.5"];

    private static string[] Say(string line) => ["action open_chat", $"type {line}", "key Enter", "wait 0.3"];

    /// <summary>
    /// Starts the game connected to the url, runs the caller's steps, then enters world DIGS and
    /// waits; the world returned is the ClientWorld found in the scene tree.
    /// </summary>
    private static (Playing Game, ClientWorld World) Join(string url, params string[] steps)
    {
        var game = Game.Start(Game.NewUserDir(), "--connect", url);
        game.Steps([.. steps, "fill \"Enter a world name\" DIGS", "press Go!", "wait 1.5"]);
        return (game, game.Find<ClientWorld>());
    }

    /// <summary>
    /// Polls in 0.1-second waits at most seconds×10 times, so 100 with the default, then asserts
    /// once more so that a condition never met fails the test.
    /// </summary>
    private static void Until(Playing game, Func<bool> condition, double seconds = 10)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++) game.Steps("wait 0.1");
        Assert.True(condition());
    }

    /// <summary>
    /// First throws when no base slot holds the item, which fails the test when the item was never
    /// given.
    /// </summary>
    private static int SlotOf(ClientWorld w, string item) => Enumerable.Range(0, Inventory.BaseSlots).First(i => w.Inventory[i]?.ItemId == item);

    /// <summary>The item taken in hand from the bag, then a click on the tile (as the mouse would point at it).</summary>
    private static void Use(Playing game, ClientWorld w, TileCoord tile, string item)
    {
        // The fist and wrench are taken with hotbar keys 1 and 2; any other item is picked from
        // its bag slot.
        if (item is "fist" or "wrench") game.Steps(item == "fist" ? "action hotbar_1" : "action hotbar_2", "wait 0.1");
        else
        {
            w.Hud.ClickInventorySlot(SlotOf(w, item));
            // The click must wait until the item is selected locally and the server reports the
            // same hotbar index, or the wrong item may be used.
            Until(game, () => w.Inventory[w.Hud.SelectedHotbarIndex]?.ItemId == item && w.ServerHotbarIndex == w.Hud.SelectedHotbarIndex);
        }
        w.HoveredTileOverride = tile;
        game.Steps("click", "wait 0.4");
        w.HoveredTileOverride = null;
    }

    [Fact]
    public void A_punch_throws_the_player_hit_who_sees_the_arm_and_a_panel_shows_the_busy_mark_to_the_others()
    {
        using var server = new Server();
        var (game, w) = Join(server.Url, ["wait 0.5", .. PlayTests.Register("sandbag")]);
        using var _ = game;
        // The second client runs in its own process: it registers, enters the same world, opens
        // and closes the friends panel, then punches at screen point 576,324 and quits.
        using var other = Game.Beside(Game.NewUserDir(), ["wait 0.5", .. PlayTests.Register("boxer"),
            "fill \"Enter a world name\" DIGS", "press Go!", "wait 2", "action toggle_friends", "wait 2", "action toggle_friends",
            "wait 1", "action hotbar_1", "mouse 576 324", "action primary_action 0.2", "wait 2", "quit"], "--connect", server.Url);
        Until(game, () => w.Remotes.PlayerIds.Any(), 30);
        var boxer = w.Remotes.AvatarOf(w.Remotes.PlayerIds.Single())!;
        Until(game, () => boxer.BusyShown);
        Until(game, () => !boxer.BusyShown);
        // Position taken before the punch lands; a move of more than 16 units afterwards shows
        // this player was thrown.
        float from = w.Controller.State.X;
        Until(game, () => w.Remotes.PunchesSeen > 0);
        game.Steps("wait 0.3");
        Assert.True(Math.Abs(w.Controller.State.X - from) > 16f, $"{from} -> {w.Controller.State.X}");
        Assert.True(other.WaitForExit(60_000));
    }

    [Fact]
    public void A_realm_lock_converts_down_to_latches_and_back_up_by_double_click()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server.Url, LogIn("ada"));
        using var _ = game;
        int Count(string item) => w.Inventory.Totals().GetValueOrDefault(item);

        game.Steps("action toggle_inventory", "wait 0.3", "pick \"Realm Lock (double-click to convert)\" double");
        // One realm lock converts into 100 latches, and double-clicking the latch stack turns them
        // back into one lock.
        Until(game, () => Count("block.lock_latch") == 100 && Count("block.lock_realm") == 0);
        game.Steps("pick \"Lock Latch ×100 (double-click to convert)\" double");
        Until(game, () => Count("block.lock_latch") == 0 && Count("block.lock_realm") == 1);
    }

    [Fact]
    public void Paint_varnish_an_oven_crust_and_a_portal_act_and_the_next_player_sees_the_paint_the_drop_the_winter_sky_and_near_chunks()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server.Url, LogIn("ada"));
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // Tiles around the spawn point: paint alone on one, paint then varnish on another, the
        // oven to the right and the crust to the left.
        TileCoord painted = new(x + 1, y + 1), varnished = new(x - 1, y + 1), oven = new(x + 2, y), crust = new(x - 2, y);
        Use(game, w, painted, "item.red_paint");
        Use(game, w, varnished, "item.red_paint");
        Use(game, w, varnished, "item.varnish");
        // Varnish must take off the paint just laid, so that tile shows none while the other keeps
        // its paint.
        Until(game, () => w.Renderer.PaintAt(painted) is not null && w.Renderer.PaintAt(varnished) is null);
        Use(game, w, oven, "block.oven");
        Use(game, w, oven, "fist");
        Until(game, () => w.Grid.Get(oven) == "block.oven_open");
        Use(game, w, crust, "block.crust");
        // At most four punches, stopping as soon as the crust is gone; breaking it must leave
        // exactly one drop.
        for (int i = 0; i < 4 && w.Grid.Get(crust) is not null; i++) Use(game, w, crust, "fist");
        Until(game, () => w.Grid.Get(crust) is null && w.Drops.Count == 1);
        game.Steps(Say("hello :admin:"));
        // Chat lines are compared whole: the line must read exactly this, without the closing
        // colon that was typed.
        Assert.Contains("ada: hello :admin", w.Hud.ChatLines);
        TileCoord portal = new(x + 1, y);
        Use(game, w, portal, "block.portal");
        Use(game, w, portal, "wrench");
        game.Steps("type elsewhere", "key Enter", "wait 0.3");
        Until(game, () => w.TileTexts.GetValueOrDefault(portal) == "ELSEWHERE");
        // Walking right into the portal moves this player to the named world; Find runs again
        // because the joined world is read from a ClientWorld looked up anew.
        game.Steps("action move_right 0.4");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "ELSEWHERE");
        game.Dispose();

        var (next, seen) = Join(server.Url, LogIn("cyd"));
        using var __ = next;
        // The next account sees the paint and the crust's drop, which outlast the first player's
        // game.
        Until(next, () => seen.Renderer.PaintAt(painted) is not null && seen.Drops.Count == 1);
        Assert.Null(seen.Renderer.PaintAt(varnished));
        // The expected weather depends on the current UTC month: winter_day in December and
        // January, empty otherwise.
        Assert.Equal(DateTime.UtcNow.Month is 12 or 1 ? "winter_day" : "", seen.Sky.Weather);
        // Walking a few tiles left brings the far-left chunk near and leaves the far-right one behind.
        ChunkCoord ChunkAt(int tileX) => new(tileX / WorldDimensions.ChunkSize, y / WorldDimensions.ChunkSize);
        // The chunk at tile column 0 starts unloaded; after a second of walking left it is loaded,
        // and the chunk two chunk-widths right of spawn is not.
        Assert.False(seen.Mirror!.IsLoaded(ChunkAt(0)));
        next.Steps("action move_left 1", "wait 0.5");
        Assert.True(seen.Mirror.IsLoaded(ChunkAt(0)));
        Assert.False(seen.Mirror.IsLoaded(ChunkAt(x + 2 * WorldDimensions.ChunkSize)));
    }

    /// <summary>The saved accounts the tests start from: boss an admin who gives ada her things.</summary>
    public sealed class Kits
    {
        public readonly string Store;

        public Kits()
        {
            // Builds the store once for the class: register three accounts, stop the server, set
            // the admin role on the stored directory, then restart it and have the admin give each
            // kit item.
            var dir = Directory.CreateTempSubdirectory("talvizo-effects-").FullName;
            using (var server = new StoredServer(dir))
            {
                foreach (var name in new[] { "ada", "cyd", "boss" })
                    Assert.Equal(0, Game.Run(Game.NewUserDir(), ["wait 0.5", .. PlayTests.Register(name), "quit"], "--connect", server.Url).Code);
                server.Stop();
            }
            Assert.Equal(0, StoredServer.Run(dir, "--set-role", "boss", "admin"));
            using (var server = new StoredServer(dir))
            {
                var kit = new[] { "block.lock_realm 1", "item.red_paint 2", "item.varnish 1", "block.oven 1", "block.crust 1", "block.portal 1" };
                // Each kit entry becomes a /give chat command; a nonzero exit fails the fixture
                // with what the game printed.
                var (code, said) = Game.Run(Game.NewUserDir(), [.. LogIn("boss"), .. PlayTests.EnterStart,
                    .. kit.SelectMany(k => Say("/give ada " + k)), "wait 0.5", "quit"], "--connect", server.Url);
                Assert.True(code == 0, said);
                server.Stop();
            }
            Store = Path.Combine(dir, "talvizo-store.json");
        }
    }
}
