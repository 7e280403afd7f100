using Talvizo.Client;
using Talvizo.Client.Ui;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.StandIn.Server;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>The bag, the chat and the pause menu, each job a run of the game from its start against the server stand-in.</summary>
[Collection(Game.Name)]
public class BagTests
{
    /// <summary>
    /// This overload only builds the steps; the overload that takes a Playing also waits for the
    /// world to arrive.
    /// </summary>
    private static string[] Enter(string world) => [$"fill \"Enter a world name\" {world}", "press Go!"];

    /// <summary>A second player's steps, in a process of its own: waits long enough for a busy machine.</summary>
    private static string[] Join(string name, string world) =>
        ["wait 1", $"fill Username {name}", "fill Password secret-123", "press Create account", "fill \"Password again\" secret-123",
         "press Create account", "wait 1.5", "press Log in", "wait 1.5", .. Enter(world), "wait 2"];

    /// <summary>Lets the game run until the condition holds, for at most twenty seconds.</summary>
    private static void Until(Playing game, Func<bool> condition)
    {
        // Until returns quietly when time runs out, so each call is followed by an assertion that
        // reports the failure. The condition is checked before any step, so a condition that
        // already holds costs no waiting.
        for (int i = 0; i < 80 && !condition(); i++) game.Steps("wait 0.25");
    }

    /// <summary>Registers, enters the world and waits for the player's things to arrive and the bag to sort
    /// itself: the starter clothes come tank top first, and sorted by name the briefs lead.</summary>
    private static ClientWorld Play(Playing game, string name, string world)
    {
        game.Steps("wait 0.5", $"fill Username {name}", "fill Password secret-123", "press Create account",
            "fill \"Password again\" secret-123", "press Create account");
        // Waits until the Log in button is enabled or the login screen is gone. FindButton gives
        // null when nothing matches, which fails the pattern and keeps the loop going.
        Until(game, () => game.Find<LoginScreen>() is not { } login || FindButton(login, "Log in") is { Disabled: false });
        game.Steps("press Log in");
        return Enter(game, world);
    }

    private static ClientWorld Enter(Playing game, string world)
    {
        Until(game, () => game.Find<WorldSelectScreen>() is not null);
        game.Steps(Enter(world));
        // A world with no Gear yet, or with slot 8 not yet holding the briefs, means the player's
        // things are still arriving or unsorted.
        Until(game, () => game.Find<ClientWorld>() is { Gear: not null } w && w.Inventory[8]?.ItemId == "wear.plain_briefs");
        return game.Find<ClientWorld>();
    }

    /// <summary>
    /// Searches depth first in child order; the first matching button wins, and null means none was
    /// found under the node.
    /// </summary>
    private static Godot.Button FindButton(Godot.Node node, string text) =>
        node is Godot.Button { Text: var t } b && t == text ? b
            : node.GetChildren().Select(c => FindButton(c, text)).FirstOrDefault(b => b is not null);

    /// <summary>
    /// Only the first BaseSlots slots are searched. First throws when no slot holds the item, which
    /// ends the test at that point.
    /// </summary>
    private static int SlotOf(ClientWorld world, string itemId) =>
        Enumerable.Range(0, Inventory.BaseSlots).First(i => world.Inventory[i]?.ItemId == itemId);

    [Fact]
    public void The_drawer_opens_moves_and_splits_stacks_as_the_server_allows_and_the_bag_sorts_itself()
    {
        using var server = new Server("--dev-always-drop");
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "alice", "DRAWER");

        // Toggling twice must first show the drawer and then hide it.
        game.Steps("action toggle_inventory", "wait 0.3");
        Assert.True(world.Hud.InventoryVisible);
        game.Steps("action toggle_inventory", "wait 0.3");
        Assert.False(world.Hud.InventoryVisible);

        // Dig down through the grass into the soil: the blocks fall into the hotbar.
        game.Steps("key 1", "mouse 576 360", "action primary_action 3", "wait 1", "key 4");
        Until(game, () => world.ServerHotbarIndex == 1);
        Assert.Equal(1, world.ServerHotbarIndex);
        int soil = SlotOf(world, "block.soil");
        // A quantity of at least 2 shows that several dug blocks ended up in one soil stack.
        Assert.True(world.Inventory[soil]!.Value.Quantity >= 2);

        // A whole stack dragged into the bag goes there, and the bag sorts it ahead of the clothes (the bag's
        // slots come after the fist, the wrench and the hotbar's eight).
        game.Steps($"drag SlotPanel#{11 + soil} SlotPanel#{11 + 20}");
        Until(game, () => world.Inventory[8]?.ItemId == "block.soil");
        Assert.Equal("block.soil", world.Inventory[8]?.ItemId);
        Assert.Equal(["wear.plain_briefs", "wear.tank_top"], [world.Inventory[9]?.ItemId, world.Inventory[10]?.ItemId]);

        // Clothes dragged onto the hotbar, and part of a stack put in an empty slot, are refused in the client's words.
        world.Hud.RequestMove(SlotOf(world, "wear.tank_top"), 3, half: false);
        Until(game, () => world.Hud.LastFlash.Length > 0);
        Assert.Equal("Clothes can't go in the hotbar: double-click them in your bag to wear them.", world.Hud.LastFlash);
        // This is sent straight through Net rather than the HUD. Moving 1 soil from slot 8 into
        // empty slot 20 would make a second soil stack, so the flash carries the one-stack rule
        // and slot 20 stays empty.
        world.Net!.Send(new MoveStackRequest(8, 20, 1));
        Until(game, () => world.Hud.LastFlash.StartsWith("You can"));
        Assert.Equal("You can hold one stack of each item (up to 200).", world.Hud.LastFlash);
        Assert.Null(world.Inventory[20]);
    }

    [Fact]
    public void Dropped_clothes_lie_in_the_world_and_come_off_and_recycled_ones_are_gone()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "alice", "DROPS");

        world.Hud.ClickInventorySlot(SlotOf(world, "wear.plain_briefs"));
        game.Steps("action drop_item", "wait 0.2", "key Enter");
        // The drop shows as one entry in Drops, and the bag re-sorts so the tank top moves up to
        // slot 8.
        Until(game, () => world.Drops.Count == 1 && world.Inventory[8]?.ItemId == "wear.tank_top");
        Assert.Equal(1, world.Drops.Count);
        Assert.DoesNotContain(Enumerable.Range(0, Inventory.BaseSlots), i => world.Inventory[i]?.ItemId == "wear.plain_briefs");
        // The dropped briefs are also no longer worn.
        Assert.Equal(["wear.tank_top"], world.Gear!.Worn);

        world.Hud.ClickInventorySlot(SlotOf(world, "wear.tank_top"));
        game.Steps("press Recycle", "wait 0.2", "press Recycle 1");
        Until(game, () => world.Gear!.Worn.Count == 0);
        // Recycling removes the tank top outright: every slot is empty and nothing is worn.
        Assert.All(Enumerable.Range(0, Inventory.BaseSlots), i => Assert.Null(world.Inventory[i]));
        Assert.Empty(world.Gear!.Worn);
        // There is still only one drop, the briefs from before, so recycling left nothing on the
        // ground.
        Assert.Equal(1, world.Drops.Count);
    }

    [Fact]
    public void Clothes_come_off_and_go_on_again_for_the_wearer_and_for_the_others_in_the_world()
    {
        using var server = new Server();
        using var watcher = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        // Alice only watches. Her game is stepped only inside the Until below, where she must see
        // bob's change through the server.
        Play(watcher, "alice", "WEAR");
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "bob", "WEAR");
        int shirt = SlotOf(world, "wear.tank_top");

        // The slot's label changes with the worn state, as the second pick below shows, so each
        // pick names the state it expects.
        game.Steps("pick \"Tank Top (wearing — double-click to take off)\" double");
        Until(game, () => !world.Hud.SlotShowsWorn(shirt));
        Assert.False(world.Hud.SlotShowsWorn(shirt));
        Assert.DoesNotContain("wear.tank_top", world.LocalAvatar!.WornShown);
        var seen = watcher.Find<ClientWorld>().Remotes;
        // The id is the one the server gave bob on joining. Alice must see him with only the
        // briefs.
        Until(watcher, () => seen.LookOf(world.Joined!.YourPlayerId).Count == 1);
        Assert.Equal(["wear.plain_briefs"], seen.LookOf(world.Joined!.YourPlayerId));

        game.Steps("pick \"Tank Top (double-click to wear)\" double");
        Until(game, () => world.Hud.SlotShowsWorn(shirt));
        Assert.True(world.Hud.SlotShowsWorn(shirt));
        Assert.Contains("wear.tank_top", world.LocalAvatar.WornShown);
    }

    [Fact]
    public void Emotes_private_messages_and_typing_dots_reach_the_other_player_and_a_report_is_taken()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "alice", "TALK");
        // Bob runs as a separate process with a fixed script. He dances, whispers to alice, then
        // types without sending so his typing dots stay up, and waits before dumping and quitting.
        using var bob = Game.Beside(Game.NewUserDir(),
            [.. Join("bob", "TALK"), "wait 1", "action open_chat", "type /dance", "key Enter", "action open_chat",
             "type /msg alice meet me at the door", "key Enter", "action open_chat", "type on my way", "wait 3", "dump", "quit"],
            "--connect", server.Url);
        Until(game, () => world.Hud.ChatLines.Contains("[from bob] meet me at the door"));
        game.Steps("wait 0.5");

        // Single requires exactly one other player in the world; bob is that player.
        var them = world.Remotes.AvatarOf(world.Remotes.PlayerIds.Single())!;
        Assert.True(them.Dancing);
        Assert.True(them.TypingShown);
        Assert.Contains("[from bob] meet me at the door", world.Hud.ChatLines);

        game.Steps("action open_chat", "type /report bob shouting in chat", "key Enter");
        Until(game, () => world.Hud.ChatLines.Any(l => l.StartsWith("Thank you")));
        Assert.Contains("Thank you: your report on bob went to the moderators.", world.Hud.ChatLines);
        // The timeout is 20_000 milliseconds. Bob's output, read after he exits, holds his own
        // copy of the message, marked [to alice].
        Assert.True(bob.WaitForExit(20_000));
        Assert.Contains("[to alice] meet me at the door", bob.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void Help_and_news_show_in_the_world_and_emoji_are_suggested_while_typing()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "alice", "HELP");

        game.Steps("action open_chat", "type /help", "key Enter", "wait 0.3");
        // The last lines of the chat must be exactly the player's help lines, in order.
        Assert.Equal(ChatHelp.Lines(StaffRole.Player), world.Hud.ChatLines.TakeLast(ChatHelp.Lines(StaffRole.Player).Count));

        game.Steps("action open_chat", "type /news", "key Enter", "wait 0.3");
        Assert.True(world.Hud.News!.EntriesShown > 0);
        game.Steps("key Escape", "wait 0.3");
        Assert.Null(world.Hud.News);

        // ":hea" is a partial emoji name. Tab replaces it with the suggestion and a trailing
        // space, turning "hi :hea" into "hi <3 ".
        game.Steps("action open_chat", "type hi :hea", "wait 0.2");
        Assert.Contains("<3", world.Hud.EmojiSuggestionsShown);
        game.Steps("key Tab", "wait 0.2");
        Assert.Equal("hi <3 ", world.Hud.ChatInputText);
    }

    [Fact]
    public void The_pause_menu_respawns_sends_a_bug_report_leaves_the_world_and_logs_out()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var world = Play(game, "alice", "PAUSE");
        // The spawn position, recorded before the avatar moves.
        var door = world.LocalAvatar!.Position;

        game.Steps("action move_right 0.8", "wait 0.3");
        // The avatar must move more than 64 units, so the respawn check can tell that a move
        // really happened.
        Assert.True(world.LocalAvatar.Position.X > door.X + 64);
        game.Steps("key Escape", "press Respawn", "wait 0.5");
        // The third argument is a tolerance: X must be within 1 of the spawn's X.
        Assert.Equal(door.X, world.LocalAvatar.Position.X, 1f);

        game.Steps("key Escape", "press Report a bug", "wait 0.2", "type I fell through the floor", "press Send report");
        Until(game, () => world.Hud.ChatLines.Any(l => l.StartsWith("Thank you")));
        Assert.Contains("Thank you: your bug report went to the team.", world.Hud.ChatLines);
        // Sending the report also closes the menu.
        Assert.False(world.Hud.Menu!.IsOpen);

        game.Steps("key Escape", "press Leave world");
        Until(game, () => game.Find<WorldSelectScreen>() is not null);
        Assert.Null(game.Find<ClientWorld>());
        Assert.NotNull(game.Find<WorldSelectScreen>());

        // Entering again goes through Enter's waits, so the log-out starts from inside a world.
        Enter(game, "PAUSE");
        game.Steps("key Escape", "press Log out");
        Until(game, () => game.Find<LoginScreen>() is not null);
        Assert.Null(game.Find<ClientWorld>());
        Assert.NotNull(game.Find<LoginScreen>());
    }

    [Fact]
    public void Volumes_and_zoom_changed_in_a_world_come_back_on_the_next_start()
    {
        using var server = new Server();
        var userDir = Game.NewUserDir();
        // The first game is disposed at the end of this block, before the second starts on the
        // same user folder. The second game can therefore only see what the first one kept there.
        using (var game = Game.Start(userDir, "--connect", server.Url))
        {
            var world = Play(game, "alice", "ZOOM");
            // Zoom starts at 1; the single wheel-up over the world must take it to 1.25.
            Assert.Equal(1f, world.Zoom);
            game.Steps("key Escape", "press Settings", "fill \"Music (menus)\" 0.3", "fill \"Effects volume\" 0.45", "press Back",
                "key Escape", "mouse 576 200", "click wheelup", "wait 0.2");
        }

        using var again = Game.Start(userDir, "--connect", server.Url);
        again.Steps("wait 0.5", "fill Username alice", "fill Password secret-123", "press Log in");
        var next = Enter(again, "ZOOM");
        Assert.Equal(1.25f, next.Settings!.Zoom);
        Assert.Equal(1.25f, next.Zoom);
        var menu = again.Steps("key Escape", "press Settings", "dump");
        // The dump shows each slider as "HSlider" followed by its value.
        Assert.Contains("HSlider 0.3", menu);
        Assert.Contains("HSlider 0.45", menu);
    }

    [Fact]
    public void The_corner_shows_the_gems_and_the_level_the_server_tells()
    {
        using var server = new Server();
        using var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        var hud = Play(game, "alice", "CORNER").Hud;
        var screen = game.Steps("dump");

        // A new account has no gems and no XP, and the corner reads 100 XP as what level 2 needs.
        Assert.Equal(0u, hud.Gems);
        Assert.Contains("Label \"0\"", screen);
        Assert.Equal("0 / 100 XP to Lv 2", hud.XpShown);
    }
}

/// <summary>The Core's rules the bag and the chat rest on.</summary>
public class BagRulesTests
{
    /// <summary>
    /// Two blocks, a seed that grows into soil, and one wearable. Every stack limit is 200, which
    /// the room and quantity numbers below rest on.
    /// </summary>
    private static readonly ItemCatalog Items = ItemCatalog.Parse("""
        { "schemaVersion": 1, "items": [
          { "id": "block.soil", "name": "Soil", "kind": "Block", "rarity": 1, "stackLimit": 200, "hits": 3,
            "breakable": true, "placeable": true, "seed": "seed.soil", "grows": null, "selfDropChance": 0.1 },
          { "id": "block.stone", "name": "Stone", "kind": "Block", "rarity": 2, "stackLimit": 200, "hits": 4,
            "breakable": true, "placeable": true, "seed": null, "grows": null, "selfDropChance": 0.1 },
          { "id": "seed.soil", "name": "Soil Seed", "kind": "Seed", "rarity": 1, "stackLimit": 200, "hits": 0,
            "breakable": false, "placeable": true, "seed": null, "grows": "block.soil", "selfDropChance": 0 },
          { "id": "wear.tank_top", "name": "Tank Top", "kind": "Wearable", "rarity": 1, "stackLimit": 200, "hits": 0,
            "breakable": false, "placeable": false, "seed": null, "grows": null, "selfDropChance": 0,
            "wear": { "slot": "shirt" } }
        ] }
        """).Catalog;

    private static Inventory Bag(params (int Slot, string Id, int Quantity)[] stacks)
    {
        var bag = new Inventory(Items);
        // The bag holds exactly the listed stacks, each given as (slot, item, quantity).
        bag.Load(stacks.Select(s => new SlotChange(s.Slot, new ItemStack(s.Id, s.Quantity))));
        return bag;
    }

    [Fact]
    public void A_move_goes_whole_or_onto_a_like_stack_as_far_as_it_has_room_and_keeps_clothes_off_the_hotbar()
    {
        var bag = Bag((0, "block.stone", 180), (1, "block.soil", 200), (8, "wear.tank_top", 1), (9, "block.stone", 50), (10, "block.soil", 5));

        // Quantity 0 moves the whole stack. Slot 0's stone has 20 of room (200 - 180), so only 20
        // of the 50 move: slot 9 keeps 30, slot 0 reaches 200, and the source's change is listed
        // first.
        Assert.Equal([new SlotChange(9, new ItemStack("block.stone", 30)), new SlotChange(0, new ItemStack("block.stone", 200))],
            bag.PlanMove(9, 0, 0).Changes);
        // A whole stack moved into empty slot 12 simply changes slot.
        Assert.Equal([new SlotChange(9, null), new SlotChange(12, new ItemStack("block.stone", 50))], bag.PlanMove(9, 12, 0).Changes);
        // Ten of the stone moved into an empty slot would start yet another stone stack.
        Assert.Equal(MoveRefusal.OneStackPerItem, bag.PlanMove(9, 12, 10).Refusal);
        // 51 is more than slot 9's 50.
        Assert.Equal(MoveRefusal.BadQuantity, bag.PlanMove(9, 12, 51).Refusal);
        // Slot 1's soil is already at the 200 limit.
        Assert.Equal(MoveRefusal.TargetFull, bag.PlanMove(10, 1, 0).Refusal);
        // Part of the stone would go onto slot 10's soil, a different item.
        Assert.Equal(MoveRefusal.SlotConflict, bag.PlanMove(9, 10, 20).Refusal);
        // Slot 5 is empty.
        Assert.Equal(MoveRefusal.EmptySource, bag.PlanMove(5, 12, 0).Refusal);
        // Slot 8 holds the tank top, and slot 2 is in the hotbar.
        Assert.Equal(MoveRefusal.NotForHotbar, bag.PlanMove(8, 2, 0).Refusal);
        // Nor does a hotbar stack leaving make room for clothes by trading places with them.
        Assert.Equal(MoveRefusal.NotForHotbar, bag.PlanMove(0, 8, 0).Refusal);
    }

    [Fact]
    public void Sorting_merges_like_stacks_into_full_ones_in_rank_order_and_leaves_the_hotbar()
    {
        var bag = Bag((0, "seed.soil", 3), (8, "wear.tank_top", 1), (9, "block.stone", 150), (11, "seed.soil", 4),
            (12, "block.stone", 100), (14, "block.soil", 7));

        // Stone 150 + 100 = 250 becomes a full 200 plus 50. The hotbar seed in slot 0 is passed
        // by, so it does not merge with slot 11's seed.
        var sorted = bag.PlanSort(Inventory.HotbarSlots);
        bag.Apply(sorted);

        Assert.Equal(["block.soil", "block.stone", "block.stone", "seed.soil", "wear.tank_top", null, null],
            Enumerable.Range(8, 7).Select(i => bag[i]?.ItemId));
        // The quantities follow the order above: soil 7, stone 200 and 50, seed 4, tank top 1.
        Assert.Equal([7, 200, 50, 4, 1], Enumerable.Range(8, 5).Select(i => bag[i]!.Value.Quantity));
        Assert.Equal(3, bag[0]!.Value.Quantity);
        // The emptied slot 14 appears as a change to null.
        Assert.Contains(new SlotChange(14, null), sorted);
        // Sorting a bag that is already sorted plans no changes.
        Assert.Empty(bag.PlanSort(Inventory.HotbarSlots));
    }

    [Fact]
    public void A_pickup_tops_up_the_one_stack_of_its_item_and_no_further()
    {
        var bag = Bag((9, "block.stone", 180));

        // 180 stone leaves 20 of room before the 200 limit; one more than that is refused with
        // null.
        Assert.Equal(20, bag.RoomFor("block.stone"));
        Assert.NotNull(bag.PlanAdd("block.stone", 20));
        Assert.Null(bag.PlanAdd("block.stone", 21));
        // Even an empty bag takes no more than one stack's limit of 200.
        Assert.Null(new Inventory(Items).PlanAdd("block.soil", 201));
    }

    [Fact]
    public void Chat_text_loses_what_reads_as_nothing_before_its_length_is_counted()
    {
        // Zero-width and text-direction characters are removed, runs of whitespace become one
        // space, and the ends are trimmed.
        Assert.Equal("hi there", ChatText.Clean(" hi\u200B \t\n there\u202E "));
        Assert.Null(ChatText.Clean("\u200B \u2066"));
        // The limit is checked after cleaning: MaxChars letters plus one invisible character pass,
        // but MaxChars + 1 letters do not.
        Assert.NotNull(ChatText.Clean(new string('a', ChatText.MaxChars) + "\u200B"));
        Assert.Null(ChatText.Clean(new string('a', ChatText.MaxChars + 1)));
    }

    [Fact]
    public void Help_adds_the_staff_tools_a_role_may_use_and_no_others()
    {
        Assert.DoesNotContain(ChatHelp.Lines(StaffRole.Player), l => l.Contains("tools:"));

        // The staff tools are on the last help line. A Helper's line includes mute but neither
        // jail nor ban, while an Admin's line includes ban.
        var tools = ChatHelp.Lines(StaffRole.Helper)[^1];
        Assert.StartsWith("Helper tools: ", tools);
        Assert.Contains(StaffCommandParser.Usage(StaffCommand.Mute), tools);
        Assert.DoesNotContain("/jail", tools);
        Assert.DoesNotContain("/ban ", tools);
        Assert.Contains(StaffCommandParser.Usage(StaffCommand.Ban), ChatHelp.Lines(StaffRole.Admin)[^1]);
    }
}
