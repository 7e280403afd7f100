using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
using Talvizo.Client.Networking;

namespace Talvizo.Client.Diagnostics;

/// <summary>
/// Scripted walk through a real connection, so the game can be tested
/// without a keyboard.
/// </summary>
public partial class NetTestRunner : Node
{
    // ---- existence: talk to it, expect something back ----

    /// <summary>
    /// Exercises the inventory over a real connection: items can be moved,
    /// used, dropped and picked up again, and the bag sorts itself.
    /// </summary>
    private async Task RunInventory(ClientWorld view)
    {
        var spawn = view.Spawn;
        var carried = view.Inventory[view.Hud.SelectedHotbarIndex]?.ItemId;

        // Breaking a few blocks beside the door leaves drops to gather.
        await Seconds(0.5);
        foreach (var tile in new[]
        {
            new TileCoord(spawn.X + 1, spawn.Y + 1), new TileCoord(spawn.X + 2, spawn.Y + 1),
            new TileCoord(spawn.X + 3, spawn.Y + 1),
        })
        {
            // Twelve hits is a cap, so a tile that never breaks can't hold the run forever. The
            // loop stops as soon as the tile reads empty.
            for (var hits = 0; view.Mirror.Grid.Get(tile) is not null && hits < 12; hits++)
            {
                await Hit(view, tile);
                await Seconds(0.05);
            }
        }
        var foundDrops = await WaitFor(() => view.Drops.Count >= 1, 3.0);
        Check("drops_spawned", foundDrops, $"drops={view.Drops.Count}");

        var src = -1;
        Input.ActionPress("move_right", 1f);
        await Seconds(0.8);
        Input.ActionRelease("move_right");
        Input.ActionPress("move_left", 1f);
        // This passes only when every drop is gone and exactly two stacks of two or more, not
        // counting the carried item, sit in the 24 slots. Any other stack count keeps it waiting
        // until the 4 seconds run out.
        var collected = await WaitFor(
            () => view.Drops.Count == 0 && Enumerable.Range(0, 24)
                .Count(i => view.Inventory[i] is { } s && s.ItemId != carried && s.Quantity >= 2) == 2,
            4.0);
        Input.ActionRelease("move_left");

        var stacks = Enumerable.Range(0, 24)
            .Where(i => view.Inventory[i] is { } s && s.ItemId != carried && s.Quantity >= 2).ToList();
        // The later steps place from it, so it is the stack of blocks.
        if (collected)
            src = stacks.FirstOrDefault(i => view.Items?.Get(view.Inventory[i]!.Value.ItemId)?.Kind == ItemKind.Block, -1);
        var two = string.Join(",", stacks
            .Select(i => $"{view.Inventory[i]!.Value.ItemId}x{view.Inventory[i]!.Value.Quantity}"));
        Check("collected_two", collected, $"slot={src} inventory=[{two}] drops={view.Drops.Count} pos={view.Controller.State.X:0},{view.Controller.State.Y:0}");
        if (src < 0) return;

        // Splitting a stack refuses, and the stack only crosses whole.
        var prior = Held(view, src);
        await Seconds(0.3);
        var spare = FirstEmpty(view, 8, 24);
        view.Hud.RequestMove(src, spare, half: true);
        var noSplit = await WaitFor(
            () => Held(view, spare) == prior && view.Inventory[src] is null, 3.0);
        Check("no_split_moves_whole", noSplit,
            $"src={Held(view, src)} spare={Held(view, spare)}");

        view.Hud.RequestMove(spare, src, half: false);
        var returned = await WaitFor(
            () => Held(view, src) == prior && view.Inventory[spare] is null, 3.0);
        Check("moved_back", returned, $"src={Held(view, src)} spare={Held(view, spare)}");

        // The server refuses a split sent to it directly, not just the client.
        await Seconds(0.3);
        // This request goes straight to the server and skips the HUD. A quantity of 1 asks for
        // part of the stack, so the server has to refuse it on its own.
        _client.Send(new MoveStackRequest((byte)src, (byte)spare, (ushort)1));
        var refused = await NextRejection();
        Check("split_refused", refused == RejectReason.OneStackPerItem && Held(view, src) == prior,
            $"src={Held(view, src)}");

        // The count is printed inside the slot's icon.
        view.Hud.SetInventoryOpen(true);
        await Seconds(0.4);
        var (icon, box, counted) = view.Hud.SlotCountLayout(src);
        Check("count_inside_icon",
            counted == prior.ToString() && box.Encloses(icon),
            $"count='{counted}' {icon} in {box}");
        view.Hud.SetInventoryOpen(false);

        // Asking for more than the stack holds moves nothing.
        await Seconds(0.3);
        // This asks for 50 more than the stack holds, so a stack of 3 asks for 53. The server
        // answers InvalidQuantity and both slots stay as they were.
        _client.Send(new MoveStackRequest((byte)src, (byte)spare, (ushort)(prior + 50)));
        refused = await NextRejection();
        Check("over_ask_refused", refused == RejectReason.InvalidQuantity, "");
        Check("over_ask_changed_nothing", Held(view, src) == prior && view.Inventory[spare] is null,
            $"src={Held(view, src)}");

        // Only a hotbar slot can be chosen, and the server is what says yes.
        var hot = FirstEmpty(view, 1, 8);
        view.Hud.SelectHotbar(hot);
        var chosen = await WaitFor(() => view.ServerHotbarIndex == hot, 2.0);
        Check("hotbar_confirmed", chosen, $"asked={hot} server={view.ServerHotbarIndex}");

        // An empty hand places nothing. The spot has to be one the server can
        // reach, or the use is refused as out of reach before the empty
        // hotbar is ever consulted.
        var stand = new TileCoord(
            (int)MathF.Floor(view.LocalAvatar.Position.X / 32f),
            (int)MathF.Floor(view.LocalAvatar.Position.Y / 32f));
        var side = view.Mirror.Grid.Get(new TileCoord(stand.X - 1, stand.Y)) is null
                && view.Mirror.Grid.Get(new TileCoord(stand.X - 2, stand.Y)) is null ? -1 : 1;
        // The target is two tiles from the tile the player stands on. It is on the left when both
        // left-hand tiles are empty, and on the right otherwise. Tiles are 32 pixels, and flooring
        // keeps negative positions on the right tile.
        var target = new TileCoord(stand.X + 2 * side, stand.Y);
        await Seconds(0.3);
        view.RequestUse(target);
        // This sends a raw use request for the same tile, so the server's answer comes through
        // NextRejection.
        _client.Send(new UseItemRequest((ushort)target.X, (ushort)target.Y));
        var emptyUseRefusal = await NextRejection();
        Check("use_empty_slot_refused", emptyUseRefusal == RejectReason.NothingThere, $"reason={emptyUseRefusal}");

        // Now take something into the hand and place it.
        view.Hud.RequestMove(src, hot, half: false);
        await WaitFor(() => Held(view, hot) > 0, 3.0);

        await Seconds(0.3);
        view.RequestUse(target);
        var placed = await WaitFor(() => view.Mirror.Grid.Get(target) is not null, 3.0);
        Check("use_placed", placed,
            $"tile={view.Mirror.Grid.Get(target) ?? "empty"} held={Held(view, hot)}");

        // Stand where the block is not, or it lands under the thrower's own feet.
        var turn = side < 0 ? "move_left" : "move_right";
        // A short tap toward the placed block moves the player off the tile where the drop lands.
        Input.ActionPress(turn, 1f);
        await Seconds(0.05);
        Input.ActionRelease(turn);
        await Seconds(0.2);

        // Dropping from the selected hotbar slot, where the hand is.
        var dropsBefore = view.Drops.Count;
        await Seconds(0.3);
        view.RequestDrop(view.Hud.SelectedHotbarIndex, 1);
        var dropped = await WaitFor(() => Held(view, hot) == 0 && view.Drops.Count > dropsBefore, 3.0);
        Check("dropped_item", dropped, $"held={Held(view, hot)} drops={view.Drops.Count} {WhereAmI(view)}");
        // Thrown straight out of the hand at the moment of the drop, not
        // shown where the player stood a quarter second later.
        Check("drop_thrown_from_hand", view.Drops.Thrown >= 1, $"thrown={view.Drops.Thrown}");

        // Walking over the drop picks it back up.
        var back = side < 0 ? "move_right" : "move_left";
        // Walking toward the side the drop was thrown to collects it. The step back and the tap
        // after it return the player near where it stood for the wrench below.
        Input.ActionPress(turn, 1f);
        await Seconds(0.25);
        Input.ActionRelease(turn);
        var retaken = await WaitFor(() => view.Drops.Count == 0, 4.0);
        Input.ActionPress(back, 1f);
        await Seconds(0.35);
        Input.ActionRelease(back);
        Input.ActionPress(turn, 1f);
        await Seconds(0.05);
        Input.ActionRelease(turn);
        await Seconds(0.2);
        Check("thrown_item_taken_back", retaken, $"drops={view.Drops.Count} {WhereAmI(view)}");

        // Wrenching the tile the player stands on shows the player's own profile.
        var me = new TileCoord(
            (int)MathF.Floor(view.LocalAvatar.Position.X / 32f),
            (int)MathF.Floor(view.LocalAvatar.Position.Y / 32f));
        await Seconds(0.4);
        view.Wrench(me);
        var looked = await WaitFor(() => view.Hud.PlayerPanelName == view.OwnName, 3.0);
        Check("wrench_yourself_profile", looked && view.Hud.PlayerPanelVisible,
            view.Hud.PlayerProfileShown.Replace("\n", " | "));
        view.Hud.PressEscape();

        // Clicking a bag slot moves the item into the selected hotbar slot.
        view.Hud.SetInventoryOpen(true);
        await Seconds(0.4);
        var from = Enumerable.Range(0, 24).First(i => view.Inventory[i] is not null);
        var store = FirstEmpty(view, 8, 24);
        var item = view.Inventory[from]!.Value.ItemId;
        var amount = Held(view, from);
        // A click only starts from the bag, so an item found in the hotbar is first moved into a
        // free bag slot.
        if (from < 8)
        {
            view.Hud.RequestMove(from, store, half: false);
            await WaitFor(() => view.Inventory[store] is not null && view.Inventory[from] is null, 3.0);
        }
        else
        {
            store = from; // already in the bag, which is where the click starts
        }
        // The item should end up in the selected hotbar slot. The check waits for the server's own
        // hotbar index as well as the item.
        view.Hud.ClickInventorySlot(store);
        var to = view.Hud.SelectedHotbarIndex;
        var when = await WaitFor(() => view.ServerHotbarIndex == to
            && view.Inventory[to]?.ItemId == item, 3.0);
        Check("click_moves_item_to_hotbar", when,
            $"from={store} to={to} server={view.ServerHotbarIndex} slot={view.Inventory[to]}");

        // Clicking clothes puts them on rather than moving them into the belt.
        bool Wearable(int i) => view.Inventory[i] is { ItemId: {} id } && view.SlotOf(id) is not null;
        // Only bag slots 8 to 23 are searched. First throws if no wearable item is there.
        var shirt = Enumerable.Range(8, 16).First(Wearable);
        var shirtId = view.Inventory[shirt]!.Value.ItemId;
        view.Hud.ClickInventorySlot(shirt);
        await Seconds(0.5);
        Check("clothes_stay_in_bag",
            view.Inventory[shirt]?.ItemId == shirtId
                && view.Hud.SelectedHotbarIndex == to
                && !Enumerable.Range(0, 8).Any(Wearable),
            $"slot {shirt}={view.Inventory[shirt]} held={view.Hud.SelectedHotbarIndex}");
        // Clicking the shirt dresses the avatar. Waiting for the shirt on the avatar makes sure the
        // outfit has changed before the drop test reads the clothes slot.
        await WaitFor(() => view.LocalAvatar.LookShown.Contains(shirtId), 4.0);
        await Seconds(0.3);

        // Clothes can still be dropped, through the same dialog.
        var shirtsHad = Count(view, shirtId);
        var shirtDropsBefore = view.Drops.Count;
        var picked = view.Hud.PickedClothesSlot is { } clothesFrom && clothesFrom == shirt
            && view.Hud.DropSlot() == shirt;
        view.Hud.OpenDropDialog();
        var askedShirt = view.Hud.DropDialogVisible && view.Hud.DropDialogQuantity == shirtsHad;
        await Seconds(0.2);
        // Typing 1 drops a single item whatever the dialog offered. The pause after it lets the
        // typed value settle before confirming.
        view.Hud.DropDialogTyped = "1";
        await Seconds(0.6);
        view.Hud.ConfirmDrop();
        var dressShirt = await WaitFor(() => view.Drops.Count > shirtDropsBefore
            && Count(view, shirtId) == shirtsHad - 1, 3.0);
        // Selecting the hotbar slot again gives the hand back, so the next step drops from it.
        view.Hud.SelectHotbar(to);
        Check("clothes_can_be_dropped",
            picked && askedShirt && dressShirt && view.Hud.PickedClothesSlot is null
                && view.Hud.DropSlot() == to,
            $"picked={picked} asked={askedShirt} flash='{view.Hud.LastFlash}' shirts {shirtsHad}->{Count(view, shirtId)} drops={view.Drops.Count}");

        // The drop dialog asks how many are being thrown and drops exactly that.
        await WaitFor(() => view.Inventory[to] is not null, 4.0);
        await Seconds(0.3);
        var had = Held(view, to);
        var dropsThen = view.Drops.Count;
        view.Hud.OpenDropDialog();
        var asked = view.Hud.DropDialogVisible && view.Hud.DropDialogQuantity == had;
        await Seconds(0.2);
        view.Hud.DropDialogTyped = "1";
        await Seconds(0.6);
        view.Hud.ConfirmDrop();
        var dropped2 = await WaitFor(() => view.Drops.Count > dropsThen && Held(view, to) == had - 1, 3.0);
        Check("drop_dialog_asks_how_many", asked && dropped2 && !view.Hud.DropDialogVisible,
            $"asked={asked} held {had}->{Held(view, to)} drops={view.Drops.Count} flash='{view.Hud.LastFlash}'");

        // A stack parked in the last bag slot leaves the bag unsorted, and
        // sorting is the server answering for it.
        var last = view.Hud.BagSlots - 1;
        var parked = false;
        // A stack is parked only when the last slot is free. If that slot is already taken, parked
        // stays false and the sort check fails. The stack comes from the first hotbar slot holding
        // one, and First throws if none does.
        if (view.Inventory[last] is null)
        {
            var spot = Enumerable.Range(0, 8)
                .First(i => view.Inventory[i] is not null);
            view.Hud.RequestMove(spot, last, half: false);
            parked = await WaitFor(() => view.Inventory[last] is not null, 3.0);
        }
        var unsortedFirst = !BagIsSorted(view);
        // Auto-sort is on only for this wait. It is turned off again so that no later move gets
        // reordered by the server.
        view.AutoSortBag = true;
        var sorted = await WaitFor(() => BagIsSorted(view), 4.0);
        view.AutoSortBag = false;
        Check("bag_sorts_itself", parked && unsortedFirst && sorted, $"parked={parked} unsorted={unsortedFirst} sorted={sorted}");
        view.Hud.SetInventoryOpen(false);

        // Keeping the bag agreeing with the server: no move needed a resync.
        Check("inventory_in_sync", view.InventoryResyncs == 0, $"resyncs={view.InventoryResyncs}");
    }

    /// <summary>How many of one item the bag holds.</summary>
    private static int Count(ClientWorld view, string item)
    {
        var count = 0;
        // Slots 0 to 7 are the hotbar and 8 to 23 are the bag. Every copy of the item is summed
        // across both.
        for (var i = 0; i < 24; i++)
        {
            if (view.Inventory[i] is { } stack && stack.ItemId == item)
            {
                count += stack.Quantity;
            }
        }
        return count;
    }

    /// <summary>
    /// Breaks the block beside the door on one side and walks over what it
    /// left. Returns whether a gem was earned.
    /// </summary>
    private async Task<bool> EarnGems(ClientWorld view, int direction)
    {
        var spawn = view.Spawn;
        var tile = new TileCoord(spawn.X + direction, spawn.Y + 1);
        // Twelve hits is a cap, as in the inventory run, so a tile that will not break can't stall
        // the run.
        for (var hits = 0; view.Mirror.Grid.Get(tile) is not null && hits < 12; hits++)
        {
            await Hit(view, tile);
            await Seconds(0.05);
        }

        // Walking toward the broken tile for 12 physics frames carries the player over its drop.
        var move = direction > 0 ? "move_right" : "move_left";
        Input.ActionPress(move, 1f);
        for (var i = 0; i < 12; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        }

        Input.ActionRelease(move);
        // A gem shows up only once the drop has been picked up.
        return await WaitFor(() => view.Hud.Gems >= 1, 4.0);
    }

    // ---- vending: a machine really does sell over the wire ----

    /// <summary>
    /// Buys and places a vend machine, stocks and prices it through the
    /// request messages, waits for a sale and collects the earnings.
    /// </summary>
    private async Task RunVendingSeller(ClientWorld view)
    {
        // This client breaks to the right of the door and the buyer breaks to the left, so the two
        // never fight over the same tile.
        var earned = await EarnGems(view, 1);

        // Buying it spends the gem just earned.
        view.Hud.RequestBuy("vending_machine");
        var bought = await WaitFor(() => SlotOf(view, "block.vending_machine") >= 0, 3.0);
        Check("vend_machine_bought", earned && bought, $"gems={view.Hud.Gems}");
        if (!bought)
        {
            return;
        }

        view.Hud.ClickInventorySlot(SlotOf(view, "block.vending_machine"));
        await WaitFor(() => view.ServerHotbarIndex == view.Hud.SelectedHotbarIndex
            && view.Inventory[view.Hud.SelectedHotbarIndex]?.ItemId == "block.vending_machine", 3.0);

        // Two tiles right of the door, on the door's row.
        var spot = new TileCoord(view.Spawn.X + 2, view.Spawn.Y);
        await Seconds(0.3);
        view.RequestUse(spot);
        var placed = await WaitFor(() => view.Vending.At(spot) is not null, 3.0);
        Check("vend_machine_placed", placed && view.Mirror.Grid.Get(spot) == "block.vending_machine",
            $"at={spot}");
        if (!placed)
        {
            return;
        }

        // Wrenching it opens it as its owner.
        view.Wrench(spot, default);
        await WaitFor(() => view.Hud.ShownVending is { YouOwn: true }, 3.0);

        view.Hud.ClickInventorySlot(SlotOf(view, "wear.plain_briefs"));
        await WaitFor(() => view.ServerHotbarIndex == view.Hud.SelectedHotbarIndex
            && view.Inventory[view.Hud.SelectedHotbarIndex]?.ItemId == "wear.plain_briefs", 3.0);
        await Seconds(0.3);
        view.Hud.StockVending(1);
        await WaitFor(() => view.Hud.ShownVending is { Stock: 1, ItemId: "wear.plain_briefs" }, 3.0);
        await Seconds(0.3);
        // This sets a price of 1 that is not in gems. The buyer pays it in locks, which is why its
        // lock count drops to 0.
        view.Hud.PriceVending(perLock: true, 1);
        var priced = await WaitFor(() => view.Hud.ShownVending is { Stock: 1, Price: 1 }, 3.0);
        Check("vend_stocked_and_priced", priced, $"shown={view.Hud.ShownVending}");

        // The buyer on the other client takes its time, so keep asking until
        // the earnings show a sale.
        var sold = false;
        // At most 80 tries of about half a second each, so roughly 40 seconds for the buyer's
        // purchase to show as earnings.
        for (var i = 0; i < 80 && !sold; i++)
        {
            _client.Send(new VendInfoRequest((ushort)spot.X, (ushort)spot.Y));
            sold = await WaitFor(() => view.Hud.ShownVending is { Earnings: >= 1 }, 0.5);
        }

        await Seconds(0.3);
        view.Hud.CollectVending();
        // The earnings arrive as a single lock.
        var collected = await WaitFor(() => Count(view, "block.lock_realm") == 1, 3.0);
        Check("vend_earnings_collected", sold && collected,
            $"earnings={view.Hud.ShownVending?.Earnings} locks={Count(view, "block.lock_realm")}");
    }

    /// <summary>
    /// Buys a lock, finds the other player's machine and buys from it, so the
    /// purchase is paid for and put in the bag by the server.
    /// </summary>
    private async Task RunVendingBuyer(ClientWorld view)
    {
        var earned = await EarnGems(view, -1);
        view.Hud.RequestBuy("lock_realm");
        var hasLock = await WaitFor(() => Count(view, "block.lock_realm") == 1, 3.0);
        Check("vend_buyer_has_a_lock", earned && hasLock, $"gems={view.Hud.Gems}");

        // Earning left this client away from its door; respawning puts it
        // back on the door.
        view.Hud.Menu.RequestRespawnForTest();
        // The door's centre is Spawn.X * 32 + 16, so a door at X 10 is at pixel 336. Any position
        // within 2 pixels counts as back.
        var back = await WaitFor(() => Math.Abs(view.Controller.State.X - (view.Spawn.X * 32 + 16)) < 2f, 3.0);
        Check("respawned_at_door", back,
            $"x={view.Controller.State.X:0} door={view.Spawn.X * 32 + 16}");

        // The machine the other player built, once it is for sale and stocked.
        var seen = await WaitFor(() => view.Vending.All.Any(m => m.ForSale && m.InStock), 60.0);
        Check("vend_machine_seen", seen, $"machines={view.Vending.Count}");
        // Without a lock there is nothing to pay with, so the purchase is skipped.
        if (!seen || !hasLock)
        {
            return;
        }

        var machine = view.Vending.All.First(m => m.ForSale && m.InStock);

        // Wrenching someone else's machine opens it for buying.
        view.Wrench(new TileCoord(machine.X, machine.Y), default);
        var open = await WaitFor(() => view.Hud.ShownVending is
            { YouOwn: false, Stock: 1, Price: 1, ItemId: "wear.plain_briefs" }, 3.0);

        var before = Count(view, "wear.plain_briefs");
        view.Hud.VendBuyQuantity = 1;
        await Seconds(0.3);
        view.Hud.BuyFromVending();
        var bought = await WaitFor(() =>
            Count(view, "wear.plain_briefs") == before + 1 && Count(view, "block.lock_realm") == 0, 3.0);
        Check("vend_bought", open && bought,
            $"briefs {before}->{Count(view, "wear.plain_briefs")} locks={Count(view, "block.lock_realm")}");
    }

    /// <summary>Which inventory slot holds one item, or -1.</summary>
    private static int SlotOf(ClientWorld view, string item)
    {
        for (var i = 0; i < 24; i++)
        {
            if (view.Inventory[i]?.ItemId == item)
            {
                return i;
            }
        }

        // -1 means the item is in none of the 24 slots. Callers that pass this to a click go on
        // without checking for it.
        return -1;
    }
}
