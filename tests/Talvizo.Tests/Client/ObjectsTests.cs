/*
 * Drives the real game client, scripted as step strings, against a StoredServer built from a
 * shared saved store, to check how placed world objects, gardening, fishing, surgery and world
 * events behave for a player. The Kits fixture builds that store once: it registers each account,
 * makes boss an admin, and has boss /give every kit. Each test then starts its own server from the
 * store, joins one player with Join, and acts through Hold, Click and Use, which select an item
 * and click a tile named through HoveredTileOverride. Some tests run a second player with Beside
 * in a separate process and read that player's dumped text through Output after it quits.
 * ObjectRulesTests checks the Core rules directly, with no game running.
 */
using System.Diagnostics;
using Godot;
using Talvizo.Client;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The things placed in a world, gardening, fishing, surgery and world events, each job a run of the game
/// from its start against the server stand-in. The players' things come the game's way: an admin (boss) gives them
/// with /give before the tests; olga builds, gina grows and fishes, bert visits, buys and operates.</summary>
[Collection(Game.Name)]
public class ObjectsTests(ObjectsTests.Kits kits) : IClassFixture<ObjectsTests.Kits>
{
    /// <summary>
    /// Script steps that fill the login form and press Log in, padded by half-second waits before
    /// and after.
    /// </summary>
    private static string[] LogIn(string name) =>
        ["wait 0.5", $"fill Username {name}", "fill Password secret-123", "press Log in", "wait 0.5"];

    /// <summary>
    /// Types the world name, presses Go! and allows 1.5 s for the world to load before the next
    /// step runs.
    /// </summary>
    private static string[] Enter(string world) => [$"fill \"Enter a world name\" {world}", "press Go!", "wait 1.5"];

    /// <summary>
    /// Opens chat through the open_chat action, types the line and sends it with Enter; /give and
    /// /creative are sent this way.
    /// </summary>
    private static string[] Say(string line) => ["action open_chat", $"type {line}", "key Enter", "wait 0.3"];

    /// <summary>
    /// Starts a client in a fresh user directory connected to the server, logs in, enters the world
    /// and clicks the screen point the bag waits on. It returns the running game, which callers
    /// dispose, and its ClientWorld node.
    /// </summary>
    private static (Playing Game, ClientWorld World) Join(StoredServer server, string name, string world)
    {
        var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        // The bag sorts itself just after the world opens; a click on it waits for that.
        game.Steps([.. LogIn(name), .. Enter(world), "mouse 576 324", "wait 1"]);
        // The node is looked up only after the world has been entered, so it belongs to that
        // world.
        return (game, game.Find<ClientWorld>());
    }

    /// <summary>Another player in a process of its own: logs in, enters the world, then these steps.</summary>
    private static Process Beside(StoredServer server, string name, string world, params string[] steps) =>
        Game.Beside(Game.NewUserDir(), ["wait 1", .. LogIn(name), .. Enter(world), .. steps, "quit"], "--connect", server.Url);

    /// <summary>
    /// Waits up to 60 s for the side process to quit and fails the test if it has not, then returns
    /// everything it printed, including the text of its "dump" steps.
    /// </summary>
    private static string Output(Process beside)
    {
        Assert.True(beside.WaitForExit(60_000));
        return beside.StandardOutput.ReadToEnd();
    }

    /// <summary>Lets the game run until the condition holds, at most this long.</summary>
    private static void Until(Playing game, Func<bool> condition, double seconds = 5)
    {
        // Polls in 0.1 s steps, so the default 5 s gives at most 50 waits, and stops early once
        // the condition holds.
        for (int i = 0; i < seconds * 10 && !condition(); i++) game.Steps("wait 0.1");
        // The condition is checked again after the loop so that running out of time fails the
        // test.
        Assert.True(condition());
    }

    /// <summary>Takes the item in hand: from the hotbar, or clicked out of the bag.</summary>
    private static void Hold(Playing game, ClientWorld w, string item)
    {
        // First base slot holding the item; First throws when the item is not in the bag.
        int slot = Enumerable.Range(0, Inventory.BaseSlots).First(i => w.Inventory[i]?.ItemId == item);
        // Indices below HotbarSlots are hotbar slots and are selected directly; any later slot is
        // clicked in the bag.
        if (slot < Inventory.HotbarSlots) w.Hud.SelectHotbar(slot);
        else w.Hud.ClickInventorySlot(slot);
        // Waits until the selected hotbar slot holds the item and the server's hotbar index
        // matches the HUD's, so the server agrees on what is in hand before any click.
        Until(game, () => w.Inventory[w.Hud.SelectedHotbarIndex]?.ItemId == item && w.ServerHotbarIndex == w.Hud.SelectedHotbarIndex);
    }

    /// <summary>A click on the tile with what is in hand (the tile named, as the mouse would point at it).</summary>
    private static string Click(Playing game, ClientWorld w, TileCoord tile, params string[] before)
    {
        // The override aims the click at the tile whatever the mouse position. It is cleared
        // afterwards so later mouse steps aim normally. The returned text lets callers assert on a
        // following dump.
        w.HoveredTileOverride = tile;
        var said = game.Steps([.. before, "click", "wait 0.3"]);
        w.HoveredTileOverride = null;
        return said;
    }

    private static void Use(Playing game, ClientWorld w, TileCoord tile, string item)
    {
        Hold(game, w, item);
        Click(game, w, tile);
    }

    /// <summary>
    /// Selects hotbar slot 2 before clicking and returns what the steps printed, so wrench panels
    /// can be checked in a dump.
    /// </summary>
    private static string Wrench(Playing game, ClientWorld w, TileCoord tile) => Click(game, w, tile, "action hotbar_2", "wait 0.1");

    /// <summary>
    /// Selects hotbar slot 1 before clicking the tile.
    /// </summary>
    private static void Punch(Playing game, ClientWorld w, TileCoord tile) => Click(game, w, tile, "action hotbar_1", "wait 0.1");

    /// <summary>
    /// Adds up the quantities of every base slot holding the item, so stacks split over several
    /// slots count together; gives 0 when there are none.
    /// </summary>
    private static int Count(ClientWorld w, string item) =>
        Enumerable.Range(0, Inventory.BaseSlots).Sum(i => w.Inventory[i] is { } s && s.ItemId == item ? s.Quantity : 0);

    /// <summary>Walks one way until the body stands in the tile.</summary>
    private static void WalkInto(Playing game, ClientWorld w, TileCoord tile)
    {
        // Compares the tile's centre, X*32+16, with the body: for tile 5 the centre is 176, so a
        // body at X=200 walks left.
        string way = tile.X * 32 + 16 < w.Controller.State.X ? "move_left" : "move_right";
        Input.ActionPress(way);
        // The body's tile column is floor(X/32): X=170 gives column 5.
        Until(game, () => (int)MathF.Floor(w.Controller.State.X / 32f) == tile.X);
        // The move action is released only once the body's column matches, otherwise the body
        // would keep walking.
        Input.ActionRelease(way);
        game.Steps("wait 0.3");
    }

    [Fact]
    public void A_world_lock_makes_the_world_its_owners_keeps_others_out_and_lets_in_whom_the_owner_adds()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "olga", "OLGAWORLD");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // The realm lock goes one right and one up from spawn, the latch two to the left.
        TileCoord realm = new(x + 1, y - 1), latch = new(x - 2, y);

        Use(game, w, realm, "block.lock_realm");
        // Waits until the client counts the world as its own and the realm lock reports access.
        Until(game, () => w.OwnWorld && w.Locks.Realm is { YouHaveAccess: true });
        Use(game, w, latch, "block.lock_latch");
        // The wrench output and a dump are joined, so the claim size counts wherever it appears.
        Assert.Contains("Claims: 10 tiles", Wrench(game, w, latch) + game.Steps("dump"));
        // After this option, every claimed tile must hold a foreground or background block, which
        // the next line checks tile by tile.
        game.Steps("press Only blocks (claim the blocks touching it, not empty air)", "wait 0.4");
        Assert.All(w.Locks.LockAt(latch)!.Tiles, t => Assert.NotNull(w.Grid.Get(new(t.X, t.Y)) ?? w.Grid.GetBackground(new(t.X, t.Y))));
        w.Hud.HideLock();

        // Bert clicks a screen point with hotbar slot 1, dumps, later steps left, clicks the
        // screen centre with slot 2, presses Accept and dumps again.
        var bert = Beside(server, "bert", "OLGAWORLD", "action hotbar_1", "wait 0.3", "mouse 608 354", "click", "wait 0.3", "dump",
            "wait 4", "action move_left 0.15", "wait 0.5", "action hotbar_2", "wait 0.3", "mouse 576 324", "click", "wait 0.5",
            "press Accept", "wait 1", "dump");
        // Bert tries a punch as he arrives; he is asked only after it.
        Until(game, () => w.Remotes.PlayerIds.Any(id => w.Remotes.PositionOf(id) is not null), 30);
        game.Steps("wait 3");
        Wrench(game, w, realm);
        // The canvas transform turns bert's world position into the screen point that the Add
        // person click needs.
        var at = w.GetViewport().GetCanvasTransform() * w.Remotes.PositionOf(w.Remotes.PlayerIds.First())!.Value;
        // The mouse is moved back to the screen centre once bert has been clicked.
        game.Steps("press Add person (click them)", $"mouse {(int)at.X} {(int)at.Y}", "click", "wait 0.2", "mouse 576 324");
        // Allows up to 15 s for the lock panel to list bert.
        Until(game, () => w.Hud.ShownLock?.AccessNames.Contains("bert") == true, 15);
        Assert.Equal("bert can build here now.", w.Hud.LastFlash);
        // Removing bert must leave the access list empty, and Public must then mark the realm lock
        // public.
        game.Steps("press Remove", "wait 0.4");
        Assert.Empty(w.Hud.ShownLock!.AccessNames);
        game.Steps("press Public (anyone may build)", "wait 0.4");
        Assert.True(w.Locks.Realm!.Public);

        // Bert's printed text must show the refused punch and the access notice.
        var seen = Output(bert);
        Assert.Contains("That area is locked.", seen);
        Assert.Contains("olga gave you access in OLGAWORLD!", seen);
    }

    [Fact]
    public void A_vending_machine_is_stocked_priced_bought_from_by_another_player_collected_and_emptied()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "olga", "MARKET");
        using var _ = game;
        // The machine goes one tile right of spawn.
        var machine = new TileCoord(w.Spawn.X + 1, w.Spawn.Y);
        Use(game, w, machine, "block.vending_machine");
        Until(game, () => w.Vending.At(machine) is not null);
        Wrench(game, w, machine);
        // The sand in hand is what "Add chosen item" puts into the machine.
        Hold(game, w, "block.sand");
        game.Steps("press Add chosen item", "wait 0.4");
        // Sets a price of 2 with perLock false; the next wait expects one item in stock at price
        // 2.
        w.Hud.PriceVending(perLock: false, 2);
        Until(game, () => w.Hud.ShownVending is { Stock: 1, Price: 2 });

        // Bert clicks the machine with hotbar slot 2, presses Buy and dumps; his output has to
        // show "Sold out.".
        var bert = Beside(server, "bert", "MARKET", "action hotbar_2", "wait 0.3", "mouse 608 322", "click", "wait 0.5", "press Buy", "wait 1", "dump");
        Assert.Contains("Sold out.", Output(bert));

        // Olga's realm lock count is taken before she collects, so the gain of exactly 2 can be
        // checked.
        int locks = Count(w, "block.lock_realm");
        // Once bert's purchase lands, the panel shows stock 0 and earnings of 2.
        Until(game, () => w.Hud.ShownVending is { Stock: 0, Earnings: 2 });
        game.Steps("press Collect 2 Realm Locks", "wait 0.4");
        Assert.Equal(locks + 2, Count(w, "block.lock_realm"));
        int sand = Count(w, "block.sand");
        // Sand is added and then taken out again: stock goes back to 0 and the sand count matches
        // the one taken before.
        game.Steps("press Add chosen item", "wait 0.4", "press Take out", "wait 0.4");
        Assert.Equal(0, w.Hud.ShownVending!.Stock);
        Assert.Equal(sand, Count(w, "block.sand"));
    }

    [Fact]
    public void Signs_and_doors_keep_their_text_a_door_and_a_clean_slate_lead_to_their_worlds_and_a_notice_board_takes_notes()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "olga", "TOWNHALL");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // Sign one left of spawn, door two left, notice board one right.
        TileCoord sign = new(x - 1, y), door = new(x - 2, y), board = new(x + 1, y);

        Use(game, w, sign, "block.sign");
        Wrench(game, w, sign);
        // With the sign's wrench panel open, the typed line becomes the sign's text.
        game.Steps("type Welcome home", "key Enter", "wait 0.3");
        Until(game, () => w.TileTexts.GetValueOrDefault(sign) == "Welcome home");

        Use(game, w, board, "block.notice_board");
        Wrench(game, w, board);
        game.Steps("type Market on Sunday", "key Enter", "wait 0.4");
        Until(game, () => w.Hud.ShownBoard?.Notes.Count == 1);
        // A posted note is signed in the dump with a dash and the poster's name.
        Assert.Contains("— olga, ", game.Steps("dump"));
        // Removing the only note and closing the board must leave it closed with no notes.
        game.Steps("press Remove", "wait 0.3", "press Close to messages", "wait 0.3");
        Assert.True(w.Hud.ShownBoard is { Closed: true, Notes.Count: 0 });
        w.Hud.HideBoard();

        Use(game, w, door, "block.door");
        Wrench(game, w, door);
        game.Steps("type elsewhere", "key Enter", "wait 0.3");
        // The door's target is stored upper-cased: "elsewhere" is read back as "ELSEWHERE".
        Until(game, () => w.TileTexts.GetValueOrDefault(door) == "ELSEWHERE");
        // The body has to stand in the door tile before the punch takes it through.
        WalkInto(game, w, door);
        Punch(game, w, door);
        // game.Find is called on each poll, so the check sees the ClientWorld of the new world.
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "ELSEWHERE");

        // The earlier reference is not reused after the world change; the current node is looked
        // up again.
        w = game.Find<ClientWorld>();
        game.Steps("wait 1");
        // The clean slate is used on the tile above spawn, then the typed name is upper-cased to
        // FRESHWORLD.
        Use(game, w, new TileCoord(w.Spawn.X, w.Spawn.Y - 1), "item.clean_slate");
        game.Steps("type freshworld", "key Enter", "wait 0.5");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "FRESHWORLD");
    }

    [Fact]
    public void A_display_case_shows_and_gives_back_a_bell_tower_gathers_and_an_item_rain_machine_rains()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "olga", "SHOWROOM");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // The drop goes down beside the player, to the right: that tile stays empty.
        TileCoord display = new(x - 2, y), tower = new(x - 1, y - 1), rain = new(x + 1, y - 1);
        // A realm lock is placed two right and two up before anything else.
        Use(game, w, new TileCoord(x + 2, y - 2), "block.lock_realm");

        Use(game, w, display, "block.display_case");
        // Using sand on the display case puts the sand on show.
        Use(game, w, display, "block.sand");
        Until(game, () => w.Displays.At(display) == "block.sand");
        Wrench(game, w, display);
        // "Take it out" must empty the case.
        game.Steps("press Take it out", "wait 0.4");
        Until(game, () => w.Displays.At(display) is null);

        Use(game, w, tower, "block.bell_tower");
        Hold(game, w, "block.sand");
        // The drop dialog drops 3 sand, which must show up as one drop on the ground.
        w.Hud.OpenDropDialog();
        w.Hud.DropDialogQuantity = 3;
        w.Hud.ConfirmDrop();
        Until(game, () => w.Drops.Count == 1);
        Wrench(game, w, tower);
        game.Steps("press Choose item", "wait 0.2");
        // Builds the bag's distinct item ids, leaving out items marked StaysInBag; the test takes
        // the bell tower's choice list to be in this order when it picks sand by index.
        var bag = Enumerable.Range(0, Inventory.BaseSlots).Select(i => w.Inventory[i]?.ItemId).OfType<string>().Distinct()
            .Where(id => w.Items!.Get(id) is not { StaysInBag: true }).ToList();
        w.Hud.PickBellTowerChoice(bag.IndexOf("block.sand"));
        game.Steps("wait 0.3", "press Ring", "wait 0.4");
        // Ringing with sand chosen must collect the drop, and the dump must then show 3 held.
        Until(game, () => w.Drops.Count == 0);
        Assert.Contains("Holds 3 / 30,000", game.Steps("dump"));
        w.Hud.HideBellTower();

        Use(game, w, rain, "block.item_rain_machine");
        Wrench(game, w, rain);
        // Settings are saved before the machine is switched on.
        game.Steps("press Save settings", "wait 0.2", "press Switch on / off", "wait 0.4");
        // Waits until the sky reports item rain with fall 3 and spin 3.
        Until(game, () => w.Sky.Weather == "item_rain" && w.Sky.RainShown is { fall: 3, spin: 3 });
        // The rain arrives during the crossfade; the sky faded out under it is still freed when the fade ends.
        game.Steps("wait 1.6");
        // After the wait, exactly one child is left in the sky node.
        Assert.Single(w.Sky.GetChildren());
    }

    [Fact]
    public void Creative_mode_opens_the_palette_and_hands_out_its_blocks()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "boss", "STUDIO");
        using var _ = game;

        // Boss has admin rights from the fixture, so /creative is accepted and the dump must list
        // the Palette.
        game.Steps(Say("/creative"));
        Assert.Contains("Palette", game.Steps("dump"));
        w.Hud.SearchPalette("Sign");
        w.Hud.PickFirstInPalette();
        // Boss is given nothing by the fixture, so all 200 signs come from the palette pick.
        Until(game, () => Count(w, "block.sign") == 200);
    }

    [Fact]
    public void Gates_checkpoints_monitors_and_mannequins_work_as_the_player_uses_them()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "olga", "GARDEN");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // Monitor two left and one up, mannequin two right and one up, gate one right, checkpoint
        // one left.
        TileCoord monitor = new(x - 2, y - 1), mannequin = new(x + 2, y - 1), gate = new(x + 1, y), checkpoint = new(x - 1, y);

        Use(game, w, monitor, "block.monitor");
        // A new monitor must be beating and hold the text "0|olga".
        Until(game, () => w.Monitors.BeatingAt(monitor) == true && w.TileTexts.GetValueOrDefault(monitor) == "0|olga");

        Use(game, w, mannequin, "block.mannequin");
        // Clicks the bag slot holding the tank top before the right-click on the mannequin.
        w.Hud.ClickInventorySlot(Enumerable.Range(0, Inventory.BaseSlots).First(i => w.Inventory[i]?.ItemId == "wear.tank_top"));
        w.HoveredTileOverride = mannequin;
        game.Steps("click right", "wait 0.3");
        w.HoveredTileOverride = null;
        // The mannequin must show the tank top as worn.
        Until(game, () => w.Mannequins.WornShownAt(mannequin).Contains("wear.tank_top"));

        Use(game, w, gate, "block.gate");
        w.HoveredTileOverride = gate;
        // Clicking the closed gate with hotbar slot 2 must turn its tile into block.gate_open and
        // give it a sequence frame.
        game.Steps("action hotbar_2", "wait 0.1", "click");
        Until(game, () => w.Grid.Get(gate) == "block.gate_open");
        Assert.NotNull(w.Sequences.FrameAt(gate));
        w.HoveredTileOverride = null;
        // Walking right into the open gate must move its door frame past 0.
        Input.ActionPress("move_right");
        Until(game, () => w.Doors.FrameAt(gate) > 0);
        Input.ActionRelease("move_right");

        Use(game, w, checkpoint, "block.checkpoint");
        // Walking into the checkpoint must light it.
        WalkInto(game, w, checkpoint);
        Until(game, () => w.LitCheckpoint == checkpoint);
    }

    [Fact]
    public void A_seed_grows_into_a_tree_that_splices_takes_growth_mist_and_is_harvested()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "gina", "ORCHARD");
        using var _ = game;
        var tree = new TileCoord(w.Spawn.X + 1, w.Spawn.Y);

        Use(game, w, tree, "seed.soil");
        // A planted soil seed must become a sapling first.
        Until(game, () => w.Trees.StageAt(tree) == TreeStage.Sapling);
        // Stone seed on a soil sapling must splice into a sand seed and flash the named result.
        Use(game, w, tree, "seed.stone");
        Until(game, () => w.LastSpliceResult == "seed.sand" && w.Trees.Info(tree)?.SeedId == "seed.sand");
        Assert.Equal("Spliced: Sand Seed!", w.Hud.LastFlash);
        // Growth mist brings the tree to Mature, and a punch then removes it and leaves drops.
        Use(game, w, tree, "item.growth_mist");
        Until(game, () => w.Trees.StageAt(tree) == TreeStage.Mature);
        Punch(game, w, tree);
        Until(game, () => !w.Trees.Has(tree) && w.Drops.Count > 0);
    }

    [Fact]
    public void A_line_cast_with_a_rod_bites_and_reels_in_a_weighed_fish_that_a_fishport_shows_and_gives_back()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "gina", "LAKESIDE");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        TileCoord water = new(x - 2, y), port = new(x + 1, y - 1);
        // A realm lock two right and two up, water two left of spawn, and the fishport one right
        // and one up.
        Use(game, w, new TileCoord(x + 2, y - 2), "block.lock_realm");
        Use(game, w, water, "block.water");
        Use(game, w, port, "block.fishport");

        // The rod is equipped from its bag slot and must be listed as worn before the bait is
        // used.
        w.Hud.RequestEquip(Enumerable.Range(0, Inventory.BaseSlots).First(i => w.Inventory[i]?.ItemId == "wear.fishing_rod"));
        Until(game, () => w.Gear?.Worn.Contains("wear.fishing_rod") == true);
        // Bait used on the water casts the line.
        Use(game, w, water, "item.bait");
        Until(game, () => w.OwnLineOut);
        Until(game, () => w.Fishing.PhaseOf(w.Joined!.YourPlayerId) == FishingPhase.Bite);
        // Clicking the water during the Bite phase reels in; the line must be gone and a weighted
        // item must be in the bag.
        Click(game, w, water);
        Until(game, () => !w.OwnLineOut && Enumerable.Range(0, Inventory.BaseSlots).Any(i => w.Inventory[i]?.Weight > 0));
        // Inventory slots are nullable, so the first slot with weight is unwrapped with Value.
        var fish = Enumerable.Range(0, Inventory.BaseSlots).Select(i => w.Inventory[i]).First(s => s?.Weight > 0)!.Value;
        // The dump must show the weight in the form FishWeight.Format gives.
        Assert.Contains(FishWeight.Format(fish.Weight), game.Steps("dump"));
        Until(game, () => FishLook.IsTopWeight(fish.ItemId, fish.Weight));

        Use(game, w, port, fish.ItemId);
        // The tank must hold exactly that fish, with its weight carried as uint.
        Until(game, () => w.FishTanks.FishAt(port).SequenceEqual([new WireFish(fish.ItemId, (uint)fish.Weight)]));
        Wrench(game, w, port);
        game.Steps("press Take", "wait 0.4");
        // "Take" must empty the tank and leave one of that fish in the bag.
        Until(game, () => w.FishTanks.FishAt(port).Count == 0 && Count(w, fish.ItemId) == 1);
    }

    [Fact]
    public void Surgery_on_a_practice_dummy_runs_to_saved_and_on_a_player_on_a_bed_until_the_surgeon_gives_up()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "bert", "CLINIC");
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        TileCoord bed = new(x - 1, y), dummy = new(x + 1, y);
        // Surgery bed one left of spawn, practice dummy one right.
        Use(game, w, bed, "block.surgery_bed");
        Use(game, w, dummy, "block.surgery_dummy");

        Wrench(game, w, dummy);
        Until(game, () => w.Hud.SurgeryVisible);
        // A second wrench while the surgery panel is open must flash "That can't be used here.".
        Wrench(game, w, dummy);
        Until(game, () => w.Hud.LastFlash == "That can't be used here.");
        // Up to 30 rounds: each reads the shown readings, presses the tool Doctor picks, then
        // waits 0.2 s.
        for (int step = 0; step < 30 && !w.Hud.SurgeryEnded; step++)
        {
            PressTool(game, Doctor(w.Hud.SurgeryReadingsShown));
            game.Steps("wait 0.2");
        }
        // A finished operation on the dummy must end as "Saved!" and remove the dummy's tile.
        Assert.Equal("Saved!", w.Hud.SurgeryEndShown);
        Until(game, () => w.Grid.Get(dummy) is null);
        w.Hud.HideSurgery();

        // Gina steps left once and dumps three times, 1.5 s apart, so her output holds what she
        // was told during the operation.
        var gina = Beside(server, "gina", "CLINIC", "wait 1", "action move_left 0.15", "wait 3", "dump", "wait 1.5", "dump", "wait 1.5", "dump");
        // Allows up to 30 s for a remote avatar to be shown lying down on the bed.
        Until(game, () => w.Remotes.PlayerIds.Any(id => w.Remotes.AvatarOf(id)?.SeatShown == SeatKind.Lie), 30);
        Wrench(game, w, bed);
        Until(game, () => w.Hud.SurgeryVisible && w.Hud.SurgerySubtitleShown.StartsWith("on gina"));
        PressTool(game, SurgeryTool.Gauze);
        // One gauze press lowers the count shown for gauze from the 5 in bert's kit to 4.
        Until(game, () => w.Hud.SurgeryToolCountShown(SurgeryTool.Gauze) == "4");
        game.Steps("press Give up", "wait 0.4");
        Assert.Equal("Gave up", w.Hud.SurgeryEndShown);

        var seen = Output(gina);
        // The whole output is passed as the failure message, so a failing run shows what gina saw.
        Assert.True(seen.Contains("bert is operating on you"), seen);
        Assert.Contains("Your surgeon gave up.", seen);
    }

    [Fact]
    public void A_snowball_chills_the_player_it_hits_and_the_event_horn_starts_a_world_event()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "gina", "SNOWFIELD");
        using var _ = game;
        // Bert only waits 5 s in the world, giving gina a target.
        var bert = Beside(server, "bert", "SNOWFIELD", "wait 5");
        Until(game, () => w.Remotes.PlayerIds.Any(id => w.Remotes.PositionOf(id) is not null), 30);
        var target = w.Remotes.AvatarOf(w.Remotes.PlayerIds.First())!;

        Use(game, w, w.Spawn, "item.snowball");
        // The throw must be counted once and the target's sprite tinted away from white.
        Until(game, () => w.Snowballs.Thrown == 1 && target.GetNode<Sprite2D>("Sprite").SelfModulate != Colors.White);

        Use(game, w, new TileCoord(w.Spawn.X + 1, w.Spawn.Y), "item.event_horn");
        Assert.True(w.Hud.EventMenuVisible);
        // The horn opens the event menu; the Gem Shower choice must show the event and its banner.
        game.Steps("press Gem Shower (60 s)", "wait 0.3");
        Until(game, () => w.Hud.EventShown == WorldEventKind.GemShower && w.Hud.EventBannerText.StartsWith("GEM SHOWER"));
        // Waits for bert's process to quit, so it ends before the server is disposed.
        Output(bert);
    }

    [Fact]
    public void The_haunted_run_clock_runs_to_its_win_the_season_shows_and_a_deadly_tile_kills_and_respawns()
    {
        using var server = new StoredServer(kits.Store);
        var (game, w) = Join(server, "gina", WorldNames.HauntedRun);
        using var _ = game;
        var (x, y) = (w.Spawn.X, w.Spawn.Y);
        // The dump must show the run clock out of 2:00.
        Assert.Contains("/ 2:00", game.Steps("dump"));
        // The season is "winter" when the UTC month is December or January, and null otherwise.
        Assert.Equal(DateTime.UtcNow.Month is 12 or 1 ? "winter" : null, w.Renderer.Season);

        TileCoord checkpoint = new(x - 1, y), spikes = new(x + 2, y);
        Use(game, w, checkpoint, "block.checkpoint");
        WalkInto(game, w, checkpoint);
        Until(game, () => w.LitCheckpoint == checkpoint);
        // Lighting the checkpoint in the Haunted Run must report the win.
        Assert.Contains("You beat the Haunted Run!", game.Steps("dump"));

        Use(game, w, spikes, "block.spikes");
        // The death counter is taken before walking, so only a new death counts.
        int died = DeathGhost.Risen;
        float? cameBack = null;
        // Where the body stands once the respawn is taken in, at the end of the frame it arrives in.
        w.Controller.Died += () => Callable.From(() => cameBack ??= w.Controller.State.X).CallDeferred();
        Input.ActionPress("move_right");
        Until(game, () => DeathGhost.Risen > died && cameBack is not null);
        Input.ActionRelease("move_right");
        // The respawned body must stand between the checkpoint's left edge, (x-1)*32, and x*32+8.
        Assert.InRange(cameBack!.Value, checkpoint.X * 32, x * 32 + 8);
    }

    /// <summary>The tool a careful surgeon reaches for next, by what the readings show.</summary>
    private static SurgeryTool Doctor(IReadOnlyList<string> readings)
    {
        // Returns the text after "Name: " in the first matching reading: "Pulse: Stopped" gives
        // "Stopped"; a reading that is not shown gives "".
        string Reading(string name) => readings.FirstOrDefault(r => r.StartsWith(name + ": "))?[(name.Length + 2)..] ?? "";
        // The checks run in priority order and the first that matches wins. Stitches "2 of 5"
        // picks Suture, "5 of 5" falls through to Gauze, and so does a Stitches reading with no "
        // of ".
        return Reading("Pulse") == "Stopped" ? SurgeryTool.Paddles
            : Reading("Bleeding") is "Heavy" or "Severe" ? SurgeryTool.Gauze
            : Reading("Awake") == "Awake" ? SurgeryTool.Calm
            : Reading("Wound") == "Dirty" ? SurgeryTool.Cleanse
            : Reading("Venom") == "In the blood" ? SurgeryTool.Antivenom
            : Reading("Hook") == "Stuck in" ? SurgeryTool.Scalpel
            : Reading("Bones").EndsWith("broken") ? SurgeryTool.Splint
            : Reading("Burns") is not ("" or "None") ? SurgeryTool.BurnGel
            : Reading("Stitches").Split(" of ") is [var done, var needed] && done != needed ? SurgeryTool.Suture
            : SurgeryTool.Gauze;
    }

    /// <summary>Presses the surgery screen's button for the tool, as a click on it would.</summary>
    private static void PressTool(Playing game, SurgeryTool tool)
    {
        // Maps each tool to its button label; any tool not listed, Paddles included, maps to
        // "Paddles".
        var name = tool switch
        {
            SurgeryTool.Gauze => "Gauze", SurgeryTool.Cleanse => "Cleansing Spray", SurgeryTool.Calm => "Calming Drops",
            SurgeryTool.Suture => "Suture Kit", SurgeryTool.Scalpel => "Scalpel", SurgeryTool.Splint => "Splint",
            SurgeryTool.BurnGel => "Burn Gel", SurgeryTool.Antivenom => "Antivenom", _ => "Paddles",
        };
        // Takes the first visible button in the whole tree that has a descendant label with
        // exactly that text.
        var button = Descendants(game.Tree.Root).OfType<Button>()
            .First(b => b.IsVisibleInTree() && Descendants(b).OfType<Label>().Any(l => l.Text == name));
        // Emits Pressed directly instead of sending a mouse click.
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Depth-first, with each child listed before its own descendants; the starting node is not
    /// included.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>The saved accounts every test starts from: boss an admin, and the things each player has, given by boss.</summary>
    public sealed class Kits
    {
        /// <summary>
        /// Path of the saved store file that each test's StoredServer starts from.
        /// </summary>
        public readonly string Store;

        /// <summary>
        /// Item ids and counts handed to each player; boss gets nothing and only gives.
        /// </summary>
        private static readonly (string Name, (string Item, int Count)[] Kit)[] Players =
        [
            ("olga", [("block.lock_realm", 5), ("block.lock_latch", 1), ("block.vending_machine", 1), ("block.sand", 20),
                ("block.sign", 1), ("block.door", 1), ("block.notice_board", 1), ("block.display_case", 1), ("block.bell_tower", 1),
                ("block.item_rain_machine", 1), ("block.gate", 1), ("block.checkpoint", 1), ("block.monitor", 1), ("block.mannequin", 1),
                ("item.clean_slate", 1)]),
            ("gina", [("seed.soil", 1), ("seed.stone", 1), ("item.growth_mist", 1), ("block.water", 1), ("item.bait", 3),
                ("block.fishport", 1), ("wear.fishing_rod", 1), ("block.lock_realm", 1), ("item.snowball", 3), ("item.event_horn", 1), ("block.spikes", 1),
                ("block.checkpoint", 1)]),
            ("bert", [("block.lock_realm", 3), ("block.surgery_bed", 1), ("block.surgery_dummy", 1), ("item.gauze", 5),
                ("item.cleansing_spray", 5), ("item.calming_drops", 5), ("item.suture_kit", 5), ("item.scalpel", 5), ("item.splint", 5),
                ("item.burn_gel", 5), ("item.antivenom", 5), ("item.paddles", 5)]),
            ("boss", []),
        ];

        public Kits()
        {
            // A new temporary directory holds the server's data for the fixture.
            var dir = Directory.CreateTempSubdirectory("talvizo-objects-").FullName;
            using (var server = new StoredServer(dir))
            {
                // A first log-in gives the starter bag that the things are given into.
                foreach (var (name, _) in Players)
                    Assert.Equal(0, Game.Run(Game.NewUserDir(), ["wait 0.5", .. PlayTests.Register(name), "quit"], "--connect", server.Url).Code);
                // The server is stopped before the role change, which is made by a separate
                // StoredServer.Run on the same directory.
                server.Stop();
            }
            Assert.Equal(0, StoredServer.Run(dir, "--set-role", "boss", "admin"));
            using (var server = new StoredServer(dir))
            {
                // One /give chat command for each item of each kit, in the order of Players.
                var gives = Players.SelectMany(p => p.Kit.SelectMany(k => Say($"/give {p.Name} {k.Item} {k.Count}")));
                var (code, said) = Game.Run(Game.NewUserDir(), [.. LogIn("boss"), .. PlayTests.EnterStart, .. gives, "wait 0.5", "quit"],
                    "--connect", server.Url);
                // The client's output is the failure message if the run exits with a nonzero code.
                Assert.True(code == 0, said);
                server.Stop();
            }
            // The store file in the fixture directory once both server runs have stopped.
            Store = Path.Combine(dir, "talvizo-store.json");
        }
    }
}

/// <summary>The Core's rules the world objects rest on.</summary>
public class ObjectRulesTests
{
    /// <summary>
    /// 250 hundredths read as "2.5 lb" and 255 as "2.55 lb"; from ten pounds one decimal is shown,
    /// so 1255 reads as "12.6 lb".
    /// </summary>
    [Theory]
    [InlineData(250, "2.5 lb")]
    [InlineData(255, "2.55 lb")]
    [InlineData(1255, "12.6 lb")]
    public void A_fish_weight_reads_in_pounds_with_two_decimals_below_ten(int hundredths, string shown) =>
        Assert.Equal(shown, FishWeight.Format(hundredths));

    [Fact]
    public void A_fish_is_drawn_at_the_first_size_its_weight_reaches_and_fits_a_tank_only_with_room_around_it()
    {
        // A catalog with a single fish item, fish.pike, marked Rare.
        var (items, _) = ItemCatalog.Parse("""
            { "schemaVersion": 1, "items": [ { "id": "fish.pike", "name": "Pike", "kind": "Consumable", "rarity": 3, "stackLimit": 1,
              "hits": 0, "breakable": false, "placeable": false, "seed": null, "grows": null, "selfDropChance": 0, "fish": "Rare" } ] }
            """);
        // Pike sizes at 1 lb (length 20) and 5 lb (length 48), parsed against that catalog.
        var (sizes, complaints) = FishSizes.Parse("""
            { "kinds": { "pike": { "sizes": [ { "lb": 1, "length": 20, "height": 8 }, { "lb": 5, "length": 48, "height": 16 } ] } } }
            """, items);

        Assert.Empty(complaints);
        // 80 hundredths gives length 20, and 300 gives 48 when looked up as "pike" without the
        // "fish." prefix.
        Assert.Equal(20, sizes.Of("fish.pike", 80).Length);
        Assert.Equal(48, sizes.Of("pike", 300).Length);
        // 9,000 hundredths, 90 lb, falls in bucket 1.
        Assert.Equal(1, sizes.Bucket("fish.pike", 9_000));
        // A 3 lb pike fits a 2 by 1 space but not a 1 by 1.
        Assert.True(sizes.Fits("fish.pike", 300, 2, 1));
        Assert.False(sizes.Fits("fish.pike", 300, 1, 1));
        // A file with no kinds gives null Sizes.
        Assert.Null(FishSizes.Parse("""{ "kinds": {} }""", items).Sizes);
    }

    /// <summary>
    /// Rarity 0 lands in chapter 0, 45 in 2, 46 in 3, while 1000 and -3 both land in chapter 4.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(45, 2)]
    [InlineData(46, 3)]
    [InlineData(1000, 4)]
    [InlineData(-3, 4)]
    public void A_splice_lands_in_the_journals_chapter_of_its_rarity(int rarity, int chapter) =>
        Assert.Equal(chapter, SpliceJournal.ChapterOf(rarity));

    [Fact]
    public void Creative_mode_offers_placeable_tiles_but_no_locks_machines_or_unreleased_items()
    {
        // A placeable block of rarity 1 with stack limit 200; each check below changes one
        // property with a with-expression.
        static ItemDefinition Tile(string id) => new(id, id, ItemKind.Block, 1, 200, 1, true, true, null, null, 0);
        var now = DateTimeOffset.UtcNow;

        Assert.True(CreativePalette.Offers(Tile("block.sign"), now));
        // Each of these properties keeps an item out of the palette: lock tiles, vending, bell
        // tower, being a variant, a release date a day ahead, or the seed kind.
        Assert.False(CreativePalette.Offers(Tile("block.lock_latch") with { LockTiles = 10 }, now));
        Assert.False(CreativePalette.Offers(Tile("block.vending_machine") with { Vending = true }, now));
        Assert.False(CreativePalette.Offers(Tile("block.bell_tower") with { BellTower = true }, now));
        Assert.False(CreativePalette.Offers(Tile("block.gate_open") with { VariantOf = "block.gate" }, now));
        Assert.False(CreativePalette.Offers(Tile("block.new") with { ReleasedFrom = now.AddDays(1) }, now));
        Assert.False(CreativePalette.Offers(Tile("seed.soil") with { Kind = ItemKind.Seed }, now));
    }

    [Fact]
    public void A_deadly_tile_kills_at_once_and_the_body_respawns_at_the_checkpoint_it_reached()
    {
        // A 16 by 16 grid whose properties name block.checkpoint as a checkpoint and block.spikes
        // as deadly.
        var grid = new TileGrid(new WorldDimensions(16, 16))
        {
            Properties = new BlockProperties(["block.checkpoint", "block.spikes"], [], [], new Dictionary<string, float>(), [], [],
                checkpoints: ["block.checkpoint"],
                deadly: ["block.spikes"]),
        };
        // A stone floor along row 10, with the checkpoint at column 3 and spikes at column 8, both
        // on row 9.
        for (int x = 0; x < 16; x++) grid.Set(new TileCoord(x, 10), "block.stone");
        grid.Set(new TileCoord(3, 9), "block.checkpoint");
        grid.Set(new TileCoord(8, 9), "block.spikes");
        // The body starts at (1, 9) with the checkpoint at (3, 9) already reached.
        var body = new PlayerSimulation(new TileCoord(1, 9), new Random(1)) { Checkpoint = new TileCoord(3, 9) };
        // The teleport epoch is taken before walking, so a respawn can be seen as a change.
        byte epoch = body.TeleportEpoch;

        var happened = PlayerTickEvent.None;
        // Holds Right for at most 300 ticks, stopping at the first Killed.
        for (int tick = 0; tick < 300 && happened != PlayerTickEvent.Killed; tick++) happened = body.Step(InputBits.Right, grid);

        Assert.Equal(PlayerTickEvent.Killed, happened);
        // After the kill the body stands in column 3, the checkpoint's column, and the epoch has
        // changed.
        Assert.Equal(3, (int)MathF.Floor(body.State.X / 32f));
        Assert.NotEqual(epoch, body.TeleportEpoch);
        // The death point lies past 7*32 = 224, at the spikes' side of the grid.
        Assert.True(body.DiedAt.X > 7 * 32);
    }

    [Fact]
    public void Lava_burns_a_tick_at_a_time_until_death_and_heals_after_a_safe_spell()
    {
        var vitals = new Talvizo.Core.Players.PlayerVitals();
        // The first touch of lava is reported as Damaged and brings health to 80.
        Assert.Equal(Talvizo.Core.Players.VitalsEvent.Damaged, vitals.Update(0.1, touchingLava: true));
        Assert.Equal(80, vitals.Health);
        // A second 0.1 s in lava straight after causes no further damage event.
        Assert.Equal(Talvizo.Core.Players.VitalsEvent.None, vitals.Update(0.1, touchingLava: true));
        // 2.5 s off lava brings health back to 100.
        vitals.Update(2.5, touchingLava: false);
        Assert.Equal(100, vitals.Health);
        var last = Talvizo.Core.Players.VitalsEvent.None;
        // At most 20 half-second updates in lava, stopping at the first Died.
        for (int i = 0; i < 20 && last != Talvizo.Core.Players.VitalsEvent.Died; i++) last = vitals.Update(0.5, touchingLava: true);
        Assert.Equal(Talvizo.Core.Players.VitalsEvent.Died, last);
        Assert.True(vitals.IsDead);
    }

    [Fact]
    public void A_world_event_is_named_in_chat_words_and_lasts_its_own_time()
    {
        // Parsing accepts "Gem_Shower" for GemShower and gives null for an unknown name.
        Assert.Equal(WorldEventKind.GemShower, WorldEvents.Parse("Gem_Shower"));
        Assert.Null(WorldEvents.Parse("fireworks"));
        Assert.Equal(TimeSpan.FromSeconds(60), WorldEvents.Duration(WorldEventKind.GemShower));
        Assert.True(WorldEvents.Instant(WorldEventKind.ToxicWaste));
        // Every event's name parses back to a distinct kind, so no two events share a chat name.
        Assert.Equal(WorldEvents.All.Length, WorldEvents.All.Select(e => WorldEvents.Parse(e.Name)).Distinct().Count());
    }
}
