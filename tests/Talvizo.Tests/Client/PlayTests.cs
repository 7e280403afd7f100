/*
 * Drives the real client through scripted steps against a fresh Server for each test, then
 * inspects the live ClientWorld, with its Hud, Grid, Inventory, Remotes and Sounds. The steps
 * include fill, press, wait, action, key, mouse, tree and dump. Each test registers a new account
 * with Register and enters a world with EnterStart or EnterDigs before looking anything up with
 * Find. Where two players are needed, a second game runs beside through Game.Beside with its own
 * whole script. The test waits on that game with Until or WaitForExit and reads its standard
 * output. Steps run in order, so a script's waits give the server time to answer before the next
 * check.
 */
using Talvizo.Client;
using Talvizo.Client.Presentation;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>Playing in a world, each job a run of the game from its start against the server stand-in.</summary>
[Collection(Game.Name)]
public class PlayTests
{
    /// <summary>
    /// The "Password again" field is filled only after the first Create account press, and the
    /// second press submits. The waits leave time for the server to answer before Log in.
    /// SocialTests and StaffTests share this too.
    /// </summary>
    internal static string[] Register(string name) =>
        [$"fill Username {name}", "fill Password secret-123", "press Create account", "fill \"Password again\" secret-123",
         "press Create account", "wait 0.5", "press Log in", "wait 1"];

    /// <summary>
    /// The 1.5 s wait leaves time for the world to load, so callers can Find the ClientWorld
    /// straight after.
    /// </summary>
    internal static readonly string[] EnterStart = ["fill \"Enter a world name\" START", "press Go!", "wait 1.5"];

    /// <summary>A world of the players' own: START is a world where nobody builds (ClientWorld.NobodyBuildsHere).</summary>
    private static readonly string[] EnterDigs = ["fill \"Enter a world name\" DIGS", "press Go!", "wait 1.5"];

    /// <summary>Runs the game until the condition holds.</summary>
    private static void Until(Playing game, Func<bool> done, string what, double seconds = 60)
    {
        // The condition is checked before each step, so one already true costs no game time. With
        // the default 60 s the loop allows about 300 steps of 0.2 s, then fails with the given
        // description.
        for (double waited = 0; !done(); waited += 0.2)
        {
            Assert.True(waited < seconds, "Waited in vain for " + what);
            game.Steps("wait 0.2");
        }
    }

    [Fact]
    public void Joining_START_opens_the_world_with_the_spawn_doors_chunk()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);

        // The "tree" step returns a listing of the scene's nodes, which is searched for the Hud.
        var tree = game.Steps(["wait 0.5", .. Register("alice"), .. EnterStart, "tree"]);

        var world = game.Find<ClientWorld>();
        Assert.NotNull(world);
        Assert.NotNull(world.Hud);
        Assert.NotNull(world.Controller);
        Assert.Contains("Hud", tree);
        Assert.Equal("block.spawn_door", world.Grid.Get(world.Spawn));
        // The spawn's chunk comes from integer division of its tile coordinates. For example, tile
        // (70, 40) with a chunk size of 32 lies in chunk (2, 1).
        Assert.True(world.Mirror!.IsLoaded(new ChunkCoord(world.Spawn.X / WorldDimensions.ChunkSize, world.Spawn.Y / WorldDimensions.ChunkSize)));
    }

    [Fact]
    public void Walking_right_for_a_second_moves_the_avatar_where_the_server_has_it()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("walker"), .. EnterStart]);
        var world = game.Find<ClientWorld>();
        PlayerSnapshotEntry? reported = null;
        // The handler is subscribed after joining, so it keeps the last entry for this player from
        // snapshots received during the walk. Single throws if a snapshot lists the player other
        // than exactly once.
        world.Net!.MessageReceived += m =>
        {
            if (m is PlayerSnapshot s) reported = s.Players.Single(p => p.PlayerId == world.Joined!.YourPlayerId);
        };
        var from = world.Controller.State.X;

        // The action is held for one second; the extra half second lets a later snapshot arrive.
        game.Steps("action move_right 1", "wait 0.5");

        // One second of walking must cover 120 to 200 units; a start at 400 must end between 520
        // and 600. The predicted X, the last X the server reported and the drawn avatar must then
        // agree within 1.
        Assert.InRange(world.Controller.State.X - from, 120f, 200f);
        Assert.Equal(world.Controller.State.X, reported!.Value.X, 1f);
        Assert.Equal(world.LocalAvatar!.Position.X, world.Controller.State.X, 1f);
    }

    [Fact]
    public void A_jump_plays_the_jump_sound_once()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("jumper"), .. EnterStart]);
        var world = game.Find<ClientWorld>();
        Assert.Equal(0, world.Sounds.PlayCount("jump"));

        // Holding jump for 0.3 s and then waiting a second must still give exactly one play.
        game.Steps("action jump 0.3", "wait 1");

        Assert.Equal(1, world.Sounds.PlayCount("jump"));
    }

    [Fact]
    public void A_block_punched_until_it_breaks_is_gone_for_the_other_player_who_picks_up_its_drop()
    {
        // The test waits for a drop to appear (Drops.Count > 0), so the server starts with
        // --dev-always-drop.
        using var server = new Server("--dev-always-drop");
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("picker"), .. EnterDigs]);
        var world = game.Find<ClientWorld>();
        var block = new TileCoord(world.Spawn.X + 1, world.Spawn.Y + 1);
        // The id is read before the break, so the same item can be looked for in the inventory
        // afterwards.
        var id = world.Grid.Get(block)!;

        // The other player stands on the same door and punches the block below and right of it.
        using var puncher = Game.Beside(Game.NewUserDir(),
            ["wait 0.5", .. Register("puncher"), .. EnterDigs, "mouse 608 354", "action primary_action 1", "quit"],
            "--connect", server.Url);
        // Both the tile clearing and a drop showing in this client are needed: they show that the
        // other player's break reached it.
        Until(game, () => world.Grid.Get(block) is null && world.Drops.Count > 0, "the block to break");
        Assert.True(puncher.WaitForExit(60_000));

        // Walking right for 0.3 s takes the avatar onto the drop. Picking it up must add exactly
        // one of the broken block's id.
        game.Steps("action move_right 0.3", "wait 0.5");

        Assert.Equal(1, world.Inventory.Totals().GetValueOrDefault(id));
    }

    [Fact]
    public void The_block_picked_up_is_placed_from_the_hotbar_and_an_empty_hand_places_nothing()
    {
        using var server = new Server("--dev-always-drop");
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("builder"), .. EnterDigs]);
        var world = game.Find<ClientWorld>();
        var block = new TileCoord(world.Spawn.X + 1, world.Spawn.Y + 1);
        var id = world.Grid.Get(block)!;
        // Setting the hovered tile directly aims the actions at this block without moving the
        // mouse.
        world.HoveredTileOverride = block;
        // This player breaks the block alone and walks onto its drop, which lands in inventory
        // slot 0.
        game.Steps("action primary_action 0.8", "action move_right 0.3", "wait 0.3");
        Assert.Equal((id, 1), (world.Inventory[0]?.ItemId, world.Inventory[0]?.Quantity));

        // Key 3 picks the first hotbar slot (1 and 2 are the fist and the wrench); the right button
        // places what the hand holds.
        var spot = new TileCoord(world.Spawn.X + 2, world.Spawn.Y);
        world.HoveredTileOverride = spot;
        // The short wait lets the slot choice take effect before the place action.
        game.Steps("key 3", "wait 0.2", "action place_action 0.1", "wait 0.3");

        Assert.Equal(id, world.Grid.Get(spot));
        // Placing the slot's only item empties the slot.
        Assert.Null(world.Inventory[0]);

        // With the hand empty the client sends nothing; the server refuses one sent all the same,
        // and the client says why in its own words.
        var empty = new TileCoord(world.Spawn.X + 2, world.Spawn.Y - 1);
        world.HoveredTileOverride = empty;
        game.Steps("action place_action 0.1", "wait 0.3");
        Assert.Null(world.Grid.Get(empty));
        // An empty flash shows that the client neither sent the request nor showed anything.
        Assert.Equal("", world.Hud.LastFlash);
        // Sending the request by hand skips the client's own empty-hand check, so the refusal
        // comes from the server. The tile coordinates are cast to ushort.
        world.Net!.Send(new UseItemRequest((ushort)empty.X, (ushort)empty.Y));
        game.Steps("wait 0.3");
        Assert.Equal("Nothing in that slot.", world.Hud.LastFlash);
    }

    [Fact]
    public void Chat_reaches_both_players_cleaned_and_a_sixth_line_at_once_is_refused()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("talker"), .. EnterStart]);
        var world = game.Find<ClientWorld>();
        RejectReason? refused = null;
        world.Net!.MessageReceived += m => { if (m is ActionRejected r) refused = r.Reason; };
        // The listener waits 3 s so the chat can reach it, then dump prints what it shows to its
        // standard output.
        using var listener = Game.Beside(Game.NewUserDir(), ["wait 0.5", .. Register("listener"), .. EnterStart, "wait 3", "dump", "quit"],
            "--connect", server.Url);
        // Chatting waits until the listener is in the world, so its output can hold the lines.
        Until(game, () => world.Remotes.PlayerIds.Any(), "the listener to come");

        // Enter opens the chat box, the line is typed, and a second Enter sends it.
        string[] Say(string line) => ["key Enter", "type " + line, "key Enter"];
        // Six lines go out in one burst. The second carries two invisible formatting characters,
        // which must be stripped, and the sixth must be refused as rate limited.
        game.Steps([.. Say("hello"), .. Say("sneaky\u202etxt\u200b here"), .. Say("three"), .. Say("four"), .. Say("five"), .. Say("six"),
            "wait 0.5"]);

        // Only lines from "talker: " are compared, so other chat lines do not matter. Exactly the
        // first five are shown, in order.
        Assert.Equal(["talker: hello", "talker: sneakytxt here", "talker: three", "talker: four", "talker: five"],
            world.Hud.ChatLines.Where(l => l.StartsWith("talker: ")));
        Assert.Equal(RejectReason.RateLimited, refused);
        // The listener's output is read only after it exits, once its dump has run.
        Assert.True(listener.WaitForExit(60_000));
        var seen = listener.StandardOutput.ReadToEnd();
        Assert.Contains("talker: hello", seen);
        Assert.Contains("talker: sneakytxt here", seen);
    }

    [Fact]
    public void A_second_player_in_START_is_seen_by_name_moving_and_punching_until_it_leaves()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("watcher"), .. EnterStart]);
        var world = game.Find<ClientWorld>();
        using var other = Game.Beside(Game.NewUserDir(),
            ["wait 0.5", .. Register("visitor"), .. EnterStart, "action move_right 0.5", "mouse 608 354", "action primary_action 0.5",
             "key Escape", "press Leave world", "wait 0.5", "quit"],
            "--connect", server.Url);

        Until(game, () => world.Remotes.Shown().Any(), "the visitor to be seen");
        // Exactly one remote player must be shown. Its id and first seen position are kept.
        var (id, _, at) = world.Remotes.Shown().Single();
        Assert.Equal("visitor", world.Remotes.NameShownOf(id));
        var furthest = at.X;
        // The visitor may move, punch and leave between checks, so the furthest X seen so far is
        // kept. A null position leaves it as it was. The condition needs more than 50 units right
        // of the first sighting and at least one punch seen.
        Until(game, () => (furthest = Math.Max(furthest, world.Remotes.PositionOf(id)?.X ?? furthest)) > at.X + 50
            && world.Remotes.PunchesSeen > 0, "the visitor to move and punch");
        // An empty Remotes list shows that the visitor's Leave world reached this client.
        Until(game, () => !world.Remotes.PlayerIds.Any(), "the visitor to leave");
        Assert.True(other.WaitForExit(60_000));
    }

    [Fact]
    public void Leaving_from_the_pause_menu_goes_back_to_the_world_list()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        game.Steps(["wait 0.5", .. Register("leaver"), .. EnterStart]);

        // Escape opens the pause menu, and the dump prints the screen after leaving.
        var shown = game.Steps("key Escape", "press Leave world", "wait 0.5", "dump");

        // No ClientWorld is left once the world is left.
        Assert.Null(game.Find<ClientWorld>());
        Assert.Contains("Left START.", shown);
        Assert.Contains("[Enter a world name]", shown);
    }

    [Fact]
    public void The_menu_music_plays_a_broken_block_s_gems_sound_and_chat_emoji_show_as_pictures()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        // Before logging in, the menu music must be audible and looping.
        game.Steps("wait 0.5");
        var music = game.Find<MusicPlayer>();
        Assert.True(music.Audible && music.Loops);

        game.Steps([.. Register("gemmer"), .. EnterDigs]);
        var world = game.Find<ClientWorld>();
        world.HoveredTileOverride = new TileCoord(world.Spawn.X + 1, world.Spawn.Y + 1);
        // The block is broken and its drop collected. Then a chat line with two emoji codes is
        // sent and the screen is dumped.
        var shown = game.Steps("action primary_action 0.8", "action move_right 0.3", "wait 0.5",
            "key Enter", "type hot :fire: :)", "key Enter", "wait 0.5", "dump");

        // The menu music is no longer audible inside the world.
        Assert.False(music.Audible);
        Assert.True(world.Sounds.PlayCount("gems") >= 1);
        // Each emoji shows in the dumped chat label as U+FFFC, the object replacement character,
        // where a picture goes.
        Assert.Contains("\"gemmer: hot \uFFFC \uFFFC\"", shown);
    }
}
