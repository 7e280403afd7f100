/*
 * Plays the social and progress features end to end. Each test logs a fresh account into a world
 * with Enter and drives the Hud by scripted clicks or by calling its methods directly, such as
 * RequestBuy, OfferSlot and PickLook. Until waits for the server's answers to show in Hud state.
 * Where a second player is needed, its whole session is one script run by Game.Beside and timed
 * only by its own waits, while this game runs its steps. The second player's printed dumps are
 * read with OutputOf after it quits. EarnGems gives a new player gems by breaking the grass beside
 * the door.
 */
using Godot;
using Talvizo.Client;
using Talvizo.Client.Ui;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Xunit;

namespace Talvizo.Tests.Client;

/// <summary>Friends, player panels, trade, the store and the player's own progress, each a run of the game
/// from its start against the server stand-in; a second player runs beside where it takes two.</summary>
[Collection(Game.Name)]
public class SocialTests
{
    /// <summary>
    /// Picking the wrench and clicking this point opens a player panel. It shows the other player
    /// in the friend test and the player's own stats elsewhere.
    /// </summary>
    private static readonly string[] Wrench = ["action hotbar_2", "mouse 576 324", "click", "wait 0.5"];

    /// <summary>The grass beside the door, broken with the fist and picked up by walking onto it.</summary>
    private static readonly string[] BreakGrass =
        ["action hotbar_1", "mouse 608 368", "click", "wait 0.3", "click", "wait 0.3", "click", "wait 0.3", "click", "wait 0.3",
         "action move_right 0.15", "wait 0.8"];

    /// <summary>
    /// Builds a second player's whole script: register, enter START, then the given steps.
    /// </summary>
    private static string[] Beside(string name, string[] steps) => ["wait 0.5", .. PlayTests.Register(name), .. PlayTests.EnterStart, .. steps];

    /// <summary>Steps the game until the condition holds.</summary>
    private static void Until(Playing game, Func<bool> done, double seconds = 15)
    {
        // Polls every 0.25 s of game time; the default 15 s allows about 60 steps.
        for (double waited = 0; !done(); waited += 0.25)
        {
            Assert.True(waited < seconds, "Waited too long.");
            game.Steps("wait 0.25");
        }
    }

    private static Playing Enter(Server server, string name, string world = "START")
    {
        var game = Game.Start(Game.NewUserDir(), "--connect", server.Url);
        // The world name is a parameter, so tests can start in a world of their own. The 1.5 s
        // wait lets the world load before callers look it up.
        game.Steps(["wait 0.5", .. PlayTests.Register(name), $"fill \"Enter a world name\" {world}", "press Go!", "wait 1.5"]);
        return game;
    }

    /// <summary>
    /// Looks up the ClientWorld on each call, so it returns the Hud of whichever world exists at
    /// that moment, even after a warp.
    /// </summary>
    private static Hud Hud(Playing game) => game.Find<ClientWorld>().Hud;

    /// <summary>A new player has no gems: breaking the grass and walking onto it earns the first.</summary>
    private static void EarnGems(Playing game)
    {
        game.Steps(BreakGrass);
        // A new player starts with no gems, so one earned gem is enough to show the drop was
        // picked up.
        Until(game, () => Hud(game).Gems >= 1);
    }

    /// <summary>
    /// Searches bag slots 0 to 23 for the item and gives -1 when none holds it. Callers add 3 for
    /// the hotbar key, so slot 0 is hotbar_3.
    /// </summary>
    private static int SlotOf(Playing game, string item) =>
        Enumerable.Range(0, 24).FirstOrDefault(i => game.Find<ClientWorld>().Inventory[i]?.ItemId == item, -1);

    private static string OutputOf(System.Diagnostics.Process other)
    {
        // Waits up to 60 s for the other game to quit, then returns everything it printed.
        Assert.True(other.WaitForExit(60_000));
        return other.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void A_friend_request_from_the_player_panel_is_accepted_shares_a_location_and_is_removed()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        // Bob wrenches alice and adds her as a friend. He presses the location toggle twice, 4 s
        // apart, then warps to BOBLAND and quits 8 s later. The checks below expect the first
        // press to hide his location and the second to show it again.
        using var bob = Game.Beside(Game.NewUserDir(), Beside("bob", ["wait 1", .. Wrench, "press Add friend", "wait 4",
            "action toggle_friends", "wait 0.3", "press Show my location to friends", "wait 4", "press Show my location to friends",
            "action open_chat", "type /warp BOBLAND", "key Enter", "wait 8", "quit"]), "--connect", server.Url);
        // Bob's game has to start, register and join, so this wait is allowed 30 s.
        Until(game, () => game.Find<ClientWorld>().Remotes.Shown().Any(), 30);

        var panel = game.Steps([.. Wrench, "dump"]);
        Assert.Equal("bob", Hud(game).PlayerPanelName);
        Assert.Contains("Joined ", panel);
        // The accept action appears only once bob's request has arrived.
        Until(game, () => Hud(game).PlayerPanelActions.Contains("Accept friend request"));
        Assert.Contains("Best Buds", game.Steps("press Accept friend request", "wait 0.5", "dump"));

        WireFriend? Bob() => Hud(game).Friends?.Entries.FirstOrDefault(f => f.Name == "bob" && f.Kind == FriendKind.Friend);
        // Look closes and reopens the friends panel if it is open, or simply opens it, so each
        // check reads it as newly opened.
        void Look() => game.Steps(Hud(game).FriendsPanelVisible ? ["action toggle_friends", "action toggle_friends", "wait 0.3"] : ["action toggle_friends", "wait 0.3"]);
        Until(game, () => { Look(); return Bob() is { Online: true, World: "START" }; });
        Assert.Contains("in START", game.Steps("dump"));
        Until(game, () => { Look(); return Bob() is { Hidden: true }; });
        Assert.Contains("online (location hidden)", game.Steps("dump"));
        Until(game, () => { Look(); return Bob() is { World: "BOBLAND" }; });

        // Join on bob's entry follows him to the world his entry shows.
        game.Steps("press Join", "wait 2");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "BOBLAND");
        // Bob goes offline once his script quits, which can take up to 30 s.
        Until(game, () => { Look(); return Bob() is { Online: false }; }, 30);
        Assert.Contains("offline, last online just now", game.Steps("dump"));
        game.Steps("press Remove", "wait 0.5");
        Assert.Contains("No friends yet", game.Steps("dump"));
    }

    [Fact]
    public void Wrenching_yourself_shows_your_stats_and_My_Worlds_goes_to_your_world()
    {
        using var server = new Server();
        using var game = Enter(server, "alice", "ALICELAND");
        // The realm lock is bought with the earned gems and then waited for in the bag.
        EarnGems(game);
        Hud(game).RequestBuy("lock_realm");
        Until(game, () => SlotOf(game, "block.lock_realm") >= 0);
        // The lock's hotbar key is its bag slot plus 3. After respawning, the right click places
        // it, and the player warps away to START.
        game.Steps("key Escape", "press Respawn", "wait 1", $"action hotbar_{SlotOf(game, "block.lock_realm") + 3}", "wait 0.3",
            "mouse 608 322", "click right", "wait 0.5", "action open_chat", "type /warp START", "key Enter", "wait 2");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "START");

        var panel = game.Steps([.. Wrench, "dump"]);
        Assert.Contains("Your stats", panel);
        // The lock placed in ALICELAND must make it the only world listed as hers.
        Assert.Equal(new[] { "ALICELAND" }, Hud(game).YourWorldsShown);
        game.Steps("press My Worlds (1)", "press Go", "wait 2");
        Until(game, () => game.Find<ClientWorld>()?.Joined?.WorldName == "ALICELAND");
    }

    [Fact]
    public void Offered_items_change_hands_and_cancelling_ends_the_trade_for_both()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        var world = game.Find<ClientWorld>();
        EarnGems(game);
        // The seeds are bought to have something to offer in the trade.
        world.Hud.RequestBuy("soil_seeds");
        Until(game, () => SlotOf(game, "seed.soil") >= 0);
        // Bob's script holds two trades. In the first he requests, accepts, confirms and dumps; in
        // the second he requests again and cancels.
        using var bob = Game.Beside(Game.NewUserDir(), Beside("bob", ["wait 1", "action open_chat", "type /trade alice", "key Enter",
            "wait 4", "press Accept", "wait 3", "press Confirm", "wait 1", "dump",
            "action open_chat", "type /trade alice", "key Enter", "wait 3", "press Cancel", "wait 0.5", "dump", "quit"]), "--connect", server.Url);

        Until(game, () => world.Hud.PendingTradeFrom == "bob", 30);
        game.Steps("press Trade");
        Until(game, () => world.Hud.Trade is not null);
        world.Hud.OfferSlot(SlotOf(game, "seed.soil"));
        // Mine.Count reaching 1 shows that the server took the offer.
        Until(game, () => world.Hud.Trade is { Mine.Count: 1 });
        game.Steps("press Accept");
        Until(game, () => world.Hud.ConfirmEnabled);
        game.Steps("press Confirm");
        Until(game, () => world.Hud.Trade is null);
        // All the offered seeds have left alice's bag once the trade ends.
        Assert.Equal(-1, SlotOf(game, "seed.soil"));

        Until(game, () => world.Hud.PendingTradeFrom == "bob");
        game.Steps("press Trade");
        Until(game, () => world.Hud.Trade is not null);
        Until(game, () => world.Hud.Trade is null);
        // Bob cancels the second trade from his side, and the trade closes here with this flash.
        Assert.Equal("They cancelled the trade.", world.Hud.LastFlash);
        var seen = OutputOf(bob);
        Assert.Contains("Trade complete!", seen);
        // Bob's dump shows a stack label of 10, the seed stack he received.
        Assert.Contains("Label \"10\"", seen);
        Assert.Contains("Trade cancelled.", seen);
    }

    [Fact]
    public void An_offered_stack_dropped_before_the_confirm_refuses_the_trade_for_its_reason()
    {
        using var server = new Server();
        using var game = Enter(server, "alice", "SWAPS");
        var world = game.Find<ClientWorld>();
        EarnGems(game);
        game.Steps("action jump 0.25", "action move_left 0.4", "wait 0.8");
        world.Hud.RequestBuy("soil_seeds");
        using var bob = Game.Beside(Game.NewUserDir(), ["wait 0.5", .. PlayTests.Register("bob"), "fill \"Enter a world name\" SWAPS",
            "press Go!", "wait 1.5", "action open_chat", "type /trade alice", "key Enter", "wait 4", "press Accept", "wait 3",
            "press Confirm", .. Enumerable.Repeat<string[]>(["wait 0.5", "dump"], 8).SelectMany(d => d), "quit"], "--connect", server.Url);

        Until(game, () => SlotOf(game, "seed.soil") >= 0);
        var slot = SlotOf(game, "seed.soil");
        // Clicking the slot selects it, so the later drop_item acts on the offered stack.
        world.Hud.ClickInventorySlot(slot);
        Until(game, () => world.Hud.PendingTradeFrom == "bob", 30);
        game.Steps("press Trade");
        Until(game, () => world.Hud.Trade is not null);
        world.Hud.OfferSlot(slot);
        Until(game, () => world.Hud.Trade is { Mine.Count: 1 });
        game.Steps("press Accept");
        Until(game, () => world.Hud.ConfirmEnabled);
        // The offered stack is dropped after both sides accepted, so the trade no longer matches
        // the bag.
        game.Steps("action drop_item", "wait 0.2", "key Enter");
        Until(game, () => world.Inventory[slot] is null);
        // Read at once: the dropped seeds, picked up again, flash over it.
        game.Steps("press Confirm");
        // Polls for up to 40 × 0.05 s = 2 s and stops as soon as the message appears.
        for (int i = 0; i < 40 && world.Hud.LastFlash != "You don't have that many."; i++) game.Steps("wait 0.05");
        Assert.Equal("You don't have that many.", world.Hud.LastFlash);
        Assert.Contains("The trade changed: check it again.", OutputOf(bob));
    }

    [Fact]
    public void The_store_sells_for_gems_refuses_what_you_cannot_pay_and_grows_the_bag()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        var hud = Hud(game);
        Assert.Contains("Featured", game.Steps("action toggle_store", "wait 0.3", "dump"));
        // The storefront lists nine offers.
        Assert.Equal(9, hud.Offers.Count);

        hud.ShowStoreTab(StoreSection.Seeds);
        Assert.True(hud.PickStoreOffer("soil_seeds"));
        // With no gems, the buy button reads "Need more" and is disabled.
        Assert.Equal(("Need more", false), hud.StoreBuyShown);
        hud.RequestBuy("soil_seeds");
        Assert.Contains("Not enough gems.", game.Steps("wait 0.5", "dump"));

        // The gems come from play: the miner's path pays 100 for the first block broken.
        game.Steps(["action toggle_store", .. Wrench, "press Paths", "wait 0.5", "press Follow", "press Sure? No switching!", "wait 0.5",
            "key Escape", .. BreakGrass]);
        // A row containing "claim" shows that the reward is ready.
        Until(game, () => hud.PathRowsShown.Any(r => r.Contains("claim")));
        game.Steps([.. Wrench, "press Paths", "wait 0.5", "press Claim 100 gems + 0 Laurels", "wait 0.5", "key Escape",
            "action toggle_store", "wait 0.3"]);
        var gems = hud.Gems;
        hud.ShowStoreTab(StoreSection.Seeds);
        hud.PickStoreOffer("soil_seeds");
        game.Steps("press Buy");
        Until(game, () => hud.LastPurchaseText == "You got: Soil Seed x10");
        // The soil seeds cost one gem.
        Assert.Equal(gems - 1, hud.Gems);
        Assert.Equal(10, game.Find<ClientWorld>().Inventory[SlotOf(game, "seed.soil")]?.Quantity);

        hud.ShowStoreFront();
        PickCard(game, "Bigger Bag");
        game.Steps("press Buy");
        // Buying the Bigger Bag grows the backpack to 32 slots.
        Until(game, () => hud.Backpack is { Slots: 32 });
        PickCard(game, "Patron");
        Assert.Equal(("Need more", false), hud.StoreBuyShown);
        // After the claim, 101 gems are spent in all: 1 for the seeds and 100 for the bag. That
        // leaves too few for Patron.
        Assert.Equal(gems - 101, hud.Gems);
    }

    /// <summary>A click on a storefront card, as the card takes it.</summary>
    private static void PickCard(Playing game, string title)
    {
        // Only a visible label counts, so a same-titled label on a hidden tab is skipped.
        var label = Find<Label>(game.Tree.Root, l => l.Text == title && l.IsVisibleInTree());
        // The card is taken as the label's great-grandparent Control, so this depends on how the
        // card nests its title.
        var card = label.GetParent().GetParent().GetParent<Control>();
        // A left press is raised as GuiInput on the card, running its click handling without
        // moving the pointer.
        card.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
    }

    /// <summary>
    /// Searches depth first and returns the first match, a node before its children. It gives null
    /// when nothing matches.
    /// </summary>
    private static T Find<T>(Node node, Func<T, bool> match) where T : Node =>
        node is T t && match(t) ? t : node.GetChildren().Select(c => Find(c, match)).FirstOrDefault(f => f is not null);

    [Fact]
    public void A_first_break_unlocks_its_medal_with_a_celebration_and_the_panel_lists_it()
    {
        using var server = new Server("--dev-always-drop");
        using var game = Enter(server, "alice");
        var gems = Hud(game).Gems;
        // The first break unlocks first_break, and the dump taken right after shows the
        // celebration.
        var celebrated = game.Steps([.. BreakGrass, "dump"]);
        Assert.Contains("Achievement unlocked!", celebrated);
        Assert.Contains("First Break", celebrated);
        Assert.Contains("first_break", Hud(game).MyAchievements);

        game.Steps(Wrench);
        Assert.True(Hud(game).Gems > gems);
        // The stats show as gems earned exactly the gems gained since entering.
        Assert.Contains($"Gems earned: {Hud(game).Gems - gems}", Hud(game).YourStatsShown);
        // The button label counts 1 of 5 achievements unlocked.
        game.Steps("press Achievements (1 / 5)", "wait 0.3");
        Assert.True(Hud(game).AchievementsPanelVisible);
        Assert.True(Hud(game).AchievementCardsShown > 0);
    }

    [Fact]
    public void A_path_followed_and_claimed_pays_its_reward_and_raises_the_level()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        var hud = Hud(game);
        // Following a path needs the "Sure? No switching!" confirm press.
        game.Steps([.. Wrench, "press Paths", "wait 0.5", "press Follow", "press Sure? No switching!", "wait 0.5"]);
        Assert.Equal("miner", hud.PathsShown?.Active);

        game.Steps(["key Escape", .. BreakGrass]);
        Until(game, () => hud.PathRowsShown.Any(r => r.Contains("claim")));
        // The extra half second lets the gem count settle before it is read.
        game.Steps("wait 0.5");
        var gems = hud.Gems;
        game.Steps([.. Wrench, "press Paths", "wait 0.5", "press Claim 100 gems + 0 Laurels", "wait 0.5"]);
        // Claiming the first miner reward adds 100 gems and raises the level to 2, which unlocks
        // level_two.
        Assert.Equal(2, hud.Level);
        Assert.Equal(gems + 100, hud.Gems);
        Assert.Contains("level_two", hud.MyAchievements);
        Assert.Contains("The Miner 1/10 following", hud.PathRowsShown[0]);
    }

    [Fact]
    public void A_customized_tone_and_title_come_back_as_the_players_look()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        var hud = Hud(game);
        game.Steps([.. BreakGrass, .. Wrench, "press Customize", "wait 0.5"]);
        // Some choices are still locked after one break, and the panel marks them as locked.
        Assert.Contains("Miner's Mark (locked)", hud.CustomizeChoicesShown);
        Assert.Contains("Gold (locked)", hud.CustomizeChoicesShown);

        // The tone is picked through the Hud, and the title by pressing its button.
        hud.PickLook("tan", "");
        game.Steps("press Digger", "press Save", "wait 0.5");
        var avatar = game.Find<ClientWorld>().LocalAvatar!;
        Assert.Equal("tan", avatar.SkinToneShown);
        Assert.Equal("digger", avatar.TitleIdShown);
    }

    [Fact]
    public void The_splice_journal_opens_on_the_book_of_splices()
    {
        using var server = new Server();
        using var game = Enter(server, "alice");
        var book = game.Steps("action toggle_journal", "wait 0.3", "dump");
        Assert.True(Hud(game).JournalVisible);
        Assert.Contains("0 of 1 splices found", book);
        Assert.Contains("First Splices", book);
    }

    [Fact]
    public void The_days_errand_is_handed_in_for_a_laurel()
    {
        using var server = new Server("--dev-always-drop");
        using var game = Enter(server, "alice");
        var hud = Hud(game);
        hud.ToggleErrands();
        Until(game, () => hud.Errand is not null);
        // The two errand items are sorted before comparing, so their order does not matter.
        Assert.Equal(new[] { "block.grass_soil", "block.soil" }, new[] { hud.Errand!.ItemA, hud.Errand.ItemB }.Order());
        Assert.Contains("Not everything yet", game.Steps("dump"));

        // Breaks the grass, then clicks four more times at a second point. The wait lets both
        // drops be picked up before the hand-in.
        game.Steps(["key Escape", .. BreakGrass, "mouse 578 354", "click", "wait 0.3", "click", "wait 0.3", "click", "wait 0.3", "click", "wait 1"]);
        hud.ToggleErrands();
        game.Steps("wait 0.5", "press Hand in", "wait 0.5");
        Assert.True(hud.Errand!.Done);
        // Handing in the errand gives exactly one laurel.
        Assert.Equal(1u, hud.Laurels);
        Assert.StartsWith("Done! Next errand in", hud.ErrandStatusText);
    }
}
