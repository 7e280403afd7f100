/*
 * Drives one long scripted garden scenario against a live client view. It breaks two tiles beside
 * the spawn point, gathers and plants a seed, punches and harvests the tree that grows, then digs
 * the soil and background below it. After that it buys and splices seeds, tries on clothes, buys a
 * crate, hands in an errand and buys a pickaxe with laurels. The steps run strictly in order,
 * because each one uses tiles, seeds or slots made by the steps before it, so reordering them
 * breaks later checks. Every outcome goes to Check as a name, a pass flag and a detail string, and
 * the run returns early only when the first seed never arrives or the splice seeds cannot reach
 * the toolbar.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Diagnostics;

public partial class NetTestRunner : Node
{
    private async Task RunGarden(ClientWorld view)
    {
        // Both targets sit one row off the spawn, at columns X+1 and X+2; for example, spawn
        // (10,5) gives right (11,6) and holeB (12,6).
        var spawn = view.Spawn;
        var right = new TileCoord(spawn.X + 1, spawn.Y + 1);
        var holeB = new TileCoord(spawn.X + 2, spawn.Y + 1);

        await Seconds(0.5);

        // Keep punching each tile until it breaks, at most 12 times.
        foreach (var tile in new[] { right, holeB })
        {
            // The loop stops as soon as the grid reads null at the tile. The cap of 12 blows
            // bounds a tile that never breaks.
            for (var i = 0; i < 12 && view.Mirror.Grid.Get(tile) is not null; i++)
            {
                await Hit(view, tile);
                await Seconds(0.05);
            }
        }

        // Walk through the hole.
        Input.ActionPress("move_right");
        await Seconds(0.8);
        Input.ActionRelease("move_right");
        // Come back for the seed under the avatar's feet.
        Input.ActionPress("move_left");
        // The key stays held until at least one grass seed is counted or the wait's limit runs
        // out, and is released in either case.
        var picked = await WaitFor(() => Count(view, "seed.grass_soil") >= 1, 4);
        Input.ActionRelease("move_left");
        Check("collected_seeds", picked,
            $"seeds={Count(view, "seed.grass_soil")} drops={view.Drops.Count}");
        // Every later step needs this seed, so a missing one ends the run right after its failure
        // is recorded.
        if (!picked)
        {
            return;
        }

        // Bring it into the toolbar so it can be selected.
        await Seconds(0.3);
        int seedSlot = SlotOf(view, "seed.grass_soil");
        // A slot at or past Inventory.HotbarSlots is outside the toolbar and cannot be selected.
        // The seed moves to the slot FirstEmpty returns for the range passed.
        if (seedSlot >= Talvizo.Core.Items.Inventory.HotbarSlots)
        {
            int to = FirstEmpty(view, 0, 8);
            view.Hud.RequestMove(seedSlot, to, false);
            await WaitFor(() => SlotOf(view, "seed.grass_soil") == to, 3);
            // Selection below uses the target slot whether or not the wait above saw the move
            // land.
            seedSlot = to;
        }
        view.Hud.SelectHotbar(seedSlot);
        await WaitFor(() => view.Hud.SelectedHotbarIndex == seedSlot, 2);

        // Plant it in the second hole.
        int seedsBefore = Count(view, "seed.grass_soil");
        // Both conditions must hold within the limit: a tree at holeB and exactly one seed spent,
        // for example 3 before and 2 after.
        view.RequestUse(holeB);
        var planted = await WaitFor(
            () => view.Trees.Has(holeB) && Count(view, "seed.grass_soil") == seedsBefore - 1, 3);
        Check(
            "planted", planted,
            $"tree={view.Trees.Has(holeB)} seeds={Count(view, "seed.grass_soil")}");
        // Emptying the inbox keeps ExpectHitAt from matching a hit left over from breaking the
        // tiles earlier.
        _inbox.Clear();

        // The first blow only bruises a young tree.
        await Hit(view, holeB);
        // The pattern passes only for exactly one hit out of more than one needed, with the tree
        // still standing.
        var bruised = await ExpectHitAt(holeB, 1.5);
        Check(
            "young_tree_punched_not_harvested",
            bruised is { Hits: 1, HitsNeeded: > 1 } && view.Trees.Has(holeB),
            $"hit={bruised?.Hits}/{bruised?.HitsNeeded} tree={view.Trees.Has(holeB)}");

        // The tile info should say what it is and how long it still needs.
        var info = view.TileInfoFor(holeB) ?? "";
        // A null info string was turned into an empty one above, so it fails StartsWith here
        // instead of throwing.
        Check(
            "tree_info_while_growing",
            info.StartsWith("Grassy Soil Tree") && info.Contains("Grows in"),
            info.Replace("\n", " | "));

        // Growth to Mature is polled, and the stage is printed even on failure to show how far it
        // got.
        var grew = await WaitFor(
            () => view.Trees.StageAt(holeB) == TreeStage.Mature, 5);
        Check("tree_grew", grew, $"stage={view.Trees.StageAt(holeB)}");

        // A grown tree's crown is drawn in its seed's colour, not the default one.
        Color? crown = view.Trees.CrownColour(holeB);
        // The first colour of the pair SeedColours returns is the one the crown is compared
        // against.
        Color treeColour = view.Assets.SeedColours("seed.grass_soil").Item1;
        var grownInfo = view.TileInfoFor(holeB) ?? "";
        Check(
            "tree_info_when_grown",
            grownInfo == "Grassy Soil Tree\n(Punch to harvest)",
            grownInfo.Replace("\n", " | "));
        // The crown must match the seed colour and must also differ from the fixed literal colour.
        // A seed whose colour equalled that literal would fail this check.
        Check(
            "tree_in_seed_colours",
            crown.HasValue && crown.Value.IsEqualApprox(treeColour)
                && !crown.Value.IsEqualApprox(new Color(0.6f, 0.75f, 0.45f)),
            $"crown={crown} seed={treeColour}");

        // It shows up front how much it is about to give.
        var forecast = await WaitFor(() => view.Trees.FruitShown(holeB) > 0, 1);
        // The shown amount is read once and reused below as the exact number of blocks the harvest
        // must add.
        int willGive = view.Trees.FruitShown(holeB);
        Check("tree_shows_its_fruit", forecast && willGive <= 6,
            $"fruit={willGive}");

        await Seconds(0.3);
        // The count is taken before the harvesting blow, so any gain is measured from here.
        int blocksBefore = Count(view, "block.grass_soil");
        await Hit(view, holeB);

        var dropped = await WaitFor(() => view.Drops.Count > 0, 3);
        Check("harvested", dropped, "");

        // A drop of more than one block shows its count.
        bool countShown = willGive < 2
            || await WaitFor(
                () => string.Join(",", view.Drops.CountsShown()).Contains(willGive.ToString()), 2);
        Check(
            "harvest_drop_shows_count", countShown,
            $"willGive={willGive} counts=" + string.Join(",", view.Drops.CountsShown()));

        // Walk over the drop to pick it up.
        Input.ActionPress("move_right");
        // The gain must equal willGive exactly; with blocksBefore 4 and willGive 3, it waits for a
        // count of 7.
        var collected = await WaitFor(
            () => Count(view, "block.grass_soil") - blocksBefore == willGive, 3);
        Input.ActionRelease("move_right");
        Check(
            "harvest_collected", collected,
            $"blocks {blocksBefore}->" + Count(view, "block.grass_soil"));

        // Stand over the hole before digging below it.
        int holeX = holeB.X * 32 + 16;
        // The avatar is allowed this far off centre. A HalfWidth of 10 gives 4, so at 404 its
        // right edge is 414, still 2 short of the tile edge at 416.
        float fits = 16f - view.Controller.Movement.HalfWidth - 2f;
        if (System.Math.Abs(view.LocalAvatar.Position.X - holeX) > fits)
        {
            // The walk direction comes from which side of the centre the avatar is on, and the key
            // is held until it is within range.
            var direction = view.LocalAvatar.Position.X > holeX ? "move_left" : "move_right";
            Input.ActionPress(direction);
            await WaitFor(
                () => System.Math.Abs(view.LocalAvatar.Position.X - holeX) <= fits, 3);
            Input.ActionRelease(direction);
            await Seconds(0.2);
        }

        // Dig out the soil underneath.
        var soil = new TileCoord(holeB.X, holeB.Y + 1);
        // The soil tile lies directly below holeB, with the same 12-blow cap as the first tiles.
        for (var i = 0; i < 12 && view.Mirror.Grid.Get(soil) is not null; i++)
        {
            await Hit(view, soil);
            await Seconds(0.05);
        }

        var soilSeed = await WaitFor(() => Count(view, "seed.soil") >= 1, 4);
        Check(
            "collected_soil_seed", soilSeed,
            $"soilSeeds={Count(view, "seed.soil")} {WhereAmI(view)}");

        // Then break the background tile behind it.
        bool hadBackground = view.Mirror.Grid.GetBackground(soil) is not null;
        for (var i = 0; i < 8 && view.Mirror.Grid.GetBackground(soil) is not null; i++)
        {
            await Hit(view, soil);
            await Seconds(0.05);
        }
        bool backgroundGone = await WaitFor(
            () => view.Mirror.Grid.GetBackground(soil) is null, 3);
        Check(
            "background_broken", hadBackground && backgroundGone,
            $"had={hadBackground} gone={backgroundGone}");

        // Buy the splicing kit, which brings a stone seed.
        var fromShop = await WaitFor(
            () => view.Hud.Offers.Any(o => o.OfferId == "splicers_kit"), 3);
        // The stone-seed count is taken after the offer appears, and the purchase passes only if
        // it rises by exactly one.
        int stoneBefore = Count(view, "seed.stone");
        await Seconds(0.2);
        view.Hud.RequestBuy("splicers_kit");
        var bought = await WaitFor(
            () => Count(view, "seed.stone") == stoneBefore + 1, 3);
        Check(
            "bought_splicers_kit", fromShop && bought,
            $"gems={view.Hud.Gems} stoneSeeds={Count(view, "seed.stone")} text={view.Hud.LastPurchaseText}");

        // Put the three seeds into the toolbar.
        int soilSlot = await IntoHotbar(view, "seed.soil");
        int grassSlot = await IntoHotbar(view, "seed.grass_soil");
        int stoneSlot = await IntoHotbar(view, "seed.stone");
        // IntoHotbar reports failure with a negative slot, and splicing cannot go on without all
        // three seeds, so the run ends here.
        if (soilSlot < 0 || grassSlot < 0 || stoneSlot < 0)
        {
            Check(
                "splice_seeds_ready", false,
                $"soil={soilSlot} grass={grassSlot} stone={stoneSlot}");
            return;
        }
        view.Hud.SelectHotbar(soilSlot);
        await WaitFor(() => view.Hud.SelectedHotbarIndex == soilSlot, 2);

        // Plant the soil seed to get a sapling to splice onto.
        await Seconds(0.2);
        // The soil seed is planted in the tile just dug out, giving the sapling the next steps
        // splice onto.
        view.RequestUse(soil);
        bool sapling = await WaitFor(() => view.Trees.Has(soil), 2);
        // Clearing the inbox makes NextRejection return the refusal caused by the next use, not an
        // older one.
        _inbox.Clear();

        // Grass has no recipe with it: refused, and the seed is kept.
        view.Hud.SelectHotbar(grassSlot);
        await WaitFor(() => view.Hud.SelectedHotbarIndex == grassSlot, 2);
        int grassBefore = Count(view, "seed.grass_soil");
        await Seconds(0.16);
        view.RequestUse(soil);
        // The refusal must be NoRecipe, and the grass-seed count must be unchanged, showing the
        // seed was kept.
        var refusal = await NextRejection();
        Check(
            "splice_without_recipe_refused",
            sapling
                && refusal == RejectReason.NoRecipe
                && Count(view, "seed.grass_soil") == grassBefore,
            $"sapling={sapling} reason={refusal} grass {grassBefore}->{Count(view, "seed.grass_soil")}");

        view.Hud.SelectHotbar(stoneSlot);
        await WaitFor(() => view.Hud.SelectedHotbarIndex == stoneSlot, 2);
        int stoneSeeds = Count(view, "seed.stone");
        await Seconds(0.16);
        view.RequestUse(soil);
        // The second wait runs only if a stone seed was spent, because && stops at the first false
        // wait.
        bool spliced = await WaitFor(() => Count(view, "seed.stone") == stoneSeeds - 1, 2)
            && await WaitFor(() => view.LastSpliceResult is not null, 2);
        Check(
            "spliced_on_sapling", sapling && spliced,
            $"sapling={sapling} result={view.LastSpliceResult} " +
            $"stone {stoneSeeds}->{Count(view, "seed.stone")}");

        await Seconds(0.2);
        // The inbox is cleared again so that the next rejection read belongs to the second splice
        // attempt.
        _inbox.Clear();

        // A second splice on the same sapling is refused.
        view.RequestUse(soil);
        var refused = await NextRejection();
        // Either rejection reason is accepted, and the stone count must stay one below its count
        // before the splice.
        Check(
            "second_splice_refused",
            refused is RejectReason.AlreadySpliced or RejectReason.TreeGrown
            && Count(view, "seed.stone") == stoneSeeds - 1,
            $"reason={refused} stone {stoneSeeds - 1}->{Count(view, "seed.stone")}");

        bool grown = await WaitFor(
            () => view.Trees.StageAt(soil) == TreeStage.Mature, 5);
        await Seconds(0.3);
        var sand = Count(view, "block.sand");
        // The fruit shown on the spliced tree must fall within 1 to 6 inclusive.
        Check(
            "tree_shows_at_most_six",
            view.Trees.FruitShown(soil) is >= 1 and <= 6,
            $"shown={view.Trees.FruitShown(soil)}");

        await Hit(view, soil);
        await WaitFor(() => view.Drops.Count > 0, 3);
        // Step off and back over the drop to pick it up.
        Input.ActionPress("move_left");
        await Seconds(0.15);
        Input.ActionRelease("move_left");
        Input.ActionPress("move_right");
        var gained = await WaitFor(
            () => Count(view, "block.sand") - sand >= 1, 3);
        Input.ActionRelease("move_right");
        // The harvest counts only when the sand gained falls within 1 to 8.
        int harvested = Count(view, "block.sand") - sand;
        Check(
            "harvested_spliced_tree",
            grown && gained && harvested is >= 1 and <= 8,
            $"grown={grown} sand {sand}->{Count(view, "block.sand")}");

        // Put the tank top on, taking it off first if it is already worn.
        int shirt = SlotOf(view, "wear.tank_top");
        // wearing stays true when the shirt was not worn at the start. Otherwise the first equip
        // takes it off, and the wait decides the value.
        var wearing = true;
        if (view.Gear is { } gear && gear.Worn.Contains("wear.tank_top"))
        {
            await Seconds(0.2);
            view.Hud.RequestEquip(shirt);
            wearing = await WaitFor(
                () => view.Gear is { } again && !again.Worn.Contains("wear.tank_top"), 3);
        }
        await Seconds(0.2);
        // This equip must put the shirt on. The check also needs the avatar look and the HUD slot
        // to show it worn.
        view.Hud.RequestEquip(shirt);
        var worn = await WaitFor(
            () => view.Gear is { } again && again.Worn.Contains("wear.tank_top"), 3);
        Check(
            "wearing_the_shirt",
            wearing && worn
                && view.LocalAvatar.LookShown.Contains("wear.tank_top")
                && view.Hud.SlotShowsWorn(shirt),
            $"slot={shirt} off={wearing} worn=" +
            string.Join(",", view.Gear?.Worn ?? []));

        // Buy a clothing crate: one roll of three items arrives in the bag.
        var listed = await WaitFor(
            () => view.Hud.Offers.Any(o => o.OfferId == "clothing_crate"), 3);
        var crate = view.Hud.Offers.FirstOrDefault(o => o.OfferId == "clothing_crate");
        // Quantities over slots 0 to 23 are summed, with an empty slot counting as zero.
        int itemsBefore = Enumerable.Range(0, 24)
            .Sum(i => view.Inventory[i]?.Quantity ?? 0);
        await Seconds(0.2);
        view.Hud.RequestBuy("clothing_crate");
        // The crate must list exactly one roll and some slot must hold an item from that roll's
        // odds. Then, and only then, the total quantity must rise.
        var received = await WaitFor(
                () => crate?.Rolls is [var roll]
                    && Enumerable.Range(0, 24).Any(i => roll.Odds.Any(o => view.Inventory[i]?.ItemId == o.ItemId)), 3)
            && await WaitFor(
                () => Enumerable.Range(0, 24).Sum(i => view.Inventory[i]?.Quantity ?? 0) > itemsBefore, 3);
        // The list pattern needs exactly one roll whose Count is 3.
        Check(
            "bought_a_clothing_crate",
            listed && crate?.Rolls is [{ Count: 3 }] && received,
            $"gems={view.Hud.Gems} offer={crate?.Name} text={view.Hud.LastPurchaseText}");

        // The first slot holding more than one of an item is chosen, and -1 when none does, which
        // skips the wear check.
        int ownedSlot = Enumerable.Range(0, 24)
            .FirstOrDefault(i => view.Inventory[i] is { } owned && owned.Quantity > 1, -1);
        if (ownedSlot >= 0)
        {
            // Wear it and check the avatar shows it.
            var fancy = view.Inventory[ownedSlot]!.Value.ItemId;
            await Seconds(0.2);
            view.Hud.RequestEquip(ownedSlot);
            var wornNow = await WaitFor(() => view.LocalAvatar.LookShown.Contains(fancy), 3);
            Check("wearing_store_clothes", wornNow, $"item={fancy}");
        }

        // Open the errand note, then hand the errand in.
        view.Hud.ToggleErrands();
        var shown = await WaitFor(() => view.Hud.ErrandPanelVisible, 3);
        // This is read while the errand panel is open: both block kinds must be held before
        // handing in.
        bool haveBoth = Count(view, "block.grass_soil") >= 1 && Count(view, "block.soil") >= 1;
        await Seconds(0.2);
        view.Hud.ToggleErrands();
        await Seconds(1.1);
        view.Hud.ToggleErrands();
        int grassHave = Count(view, "block.grass_soil");
        var laurelsBefore = view.Hud.Laurels;
        // The hand-in request goes straight through the client rather than through the HUD.
        _client.Send(new ErrandHandInRequest());
        var handedIn = await WaitFor(() => view.Hud.Laurels > laurelsBefore, 3);
        // A hand-in passes only if laurels rose and exactly one grass block was spent.
        Check(
            "errand_handed_in",
            shown && haveBoth && handedIn
                && Count(view, "block.grass_soil") == grassHave - 1,
            $"shown={shown} have={haveBoth} laurels={view.Hud.Laurels} status={view.Hud.ErrandStatusText}");

        // Handing it in again the same day is refused.
        await Seconds(0.2);
        // The inbox is cleared before the repeat request, so the rejection read is this one's.
        _inbox.Clear();
        _client.Send(new ErrandHandInRequest());
        var twice = await NextRejection();
        Check("errand_once_a_day", twice == RejectReason.ErrandDone,
            $"reason={twice}");

        // Spend the laurels on the golden pickaxe and wear it.
        view.Hud.HideErrands();
        await Seconds(0.2);
        var laurelsHeld = view.Hud.Laurels;
        view.Hud.RequestBuy("golden_pickaxe");
        var laurelPiece = await WaitFor(
            () => SlotOf(view, "wear.golden_pickaxe") >= 0, 3);
        await Seconds(0.2);
        view.Hud.RequestEquip(SlotOf(view, "wear.golden_pickaxe"));
        // The expected bonus is the item's BreakBonus capped at 25, and 0 when the item or its
        // wear data is absent.
        int pickBonus = System.Math.Min(
            view.Items?.Get("wear.golden_pickaxe")?.Wear?.BreakBonus ?? 0, 25);
        var pickedUp = await WaitFor(
            () => view.Gear is { } piece && piece.BreakBonus == pickBonus, 3);
        await WaitFor(() => view.Hud.Laurels < laurelsHeld, 2);
        Check(
            "golden_pickaxe_for_laurels",
            laurelPiece && pickedUp
                && view.LocalAvatar.FlairsShown.Contains("shimmer")
                && view.LocalAvatar.ShimmerPoints > 0,
            $"bought={laurelPiece} wearing={pickedUp} " +
            $"bonus={view.Gear?.BreakBonus}/{pickBonus} flairs=" +
            string.Join(",", view.LocalAvatar.FlairsShown));

        // The first break and first plant achievements must be held, and the celebration must have
        // shown at least twice.
        Check(
            "achievements_unlocked",
            view.Hud.MyAchievements.Contains("first_break")
                && view.Hud.MyAchievements.Contains("first_plant")
                && view.Hud.Celebration.Shown >= 2,
            $"have={string.Join(",", view.Hud.MyAchievements)} shown={view.Hud.Celebration.Shown}");

        // No full inventory resync should have been needed.
        Check(
            "inventory_in_sync", view.InventoryResyncs == 0,
            $"resyncs={view.InventoryResyncs}");
    }
}
