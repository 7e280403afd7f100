/*
 * Runs the lock scenario against the live client: it digs to earn gems, buys a lock from the
 * store, places, inspects and edits it, breaks it back into inventory, then buys and uses a
 * megaphone. Each step records a named pass or fail through Check, and Finish merges those checks
 * with _facts into result.json and quits with an exit code. Waiting is done by helpers that poll
 * once per process frame until a deadline taken from Time.GetTicksMsec. Connect and Expect share
 * _inbox: Connect empties it, and Expect drains it in order, dropping messages of other types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Boot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Diagnostics;

/// <summary>
/// Drives the visible game through one network scenario and writes the outcome
/// to result.json.
/// </summary>
public partial class NetTestRunner : Node
{
    // --- Lock tests ----------------------------------------------------------

    private async Task RunLocks(ClientWorld view)
    {
        var spawn = view.Spawn;
        // The tile diagonally below and to the right of spawn; it is dug out, and the avatar then
        // walks right before the first gem check.
        var hole = new TileCoord(spawn.X + 1, spawn.Y + 1);
        await Seconds(0.5);

        var offersShown = await WaitFor(() => view.Hud.Offers.Count >= 4, 3);
        Check("store_offers", offersShown, $"offers={view.Hud.Offers.Count} first={view.Hud.Offers.FirstOrDefault()}");

        var hits = 0;
        // The 12-hit cap stops the loop if the tile never clears; it ends early as soon as the
        // mirrored grid shows the tile empty.
        while (view.Mirror.Grid.Get(hole) is not null && hits < 12) { await Hit(view, hole); await Seconds(0.05); hits++; }
        // Holds move_right at full strength for 12 physics frames; the hits counter is reused here
        // as a frame counter.
        Input.ActionPress("move_right", 1.0f);
        hits = 0;
        while (hits < 12) { await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame); hits++; }
        Input.ActionRelease("move_right");

        var earned = await WaitFor(() => view.Hud.Gems >= 1, 4);
        Check("earned_gems", earned, $"gems={view.Hud.Gems}");
        Check(
            "gem_feedback",
            view.Sounds.PlayCount("gems") >= 1 && view.Effects.TextsShown >= 1,
            $"gemsSound={view.Sounds.PlayCount("gems")} texts={view.Effects.TextsShown}");
        var happy = await WaitFor(
            () => view.LocalAvatar.ExpressionShown == PlayerAvatar.Expression.Happy, 1);
        Check("happy_face_on_gems", happy, $"face={view.LocalAvatar.ExpressionShown}");
        // Everything after this needs a gem to spend, so without one the rest of the checks are
        // never recorded.
        if (!earned) return;

        var gemsBefore = view.Hud.Gems;
        view.Hud.ToggleStore();
        Check("store_opens", view.Hud.StoreVisible, "");
        view.Hud.RequestBuy("lock_latch");
        // Both conditions must hold together, so with 3 gems before, the buy counts only once the
        // latch has a hotbar slot and the HUD shows 2.
        var bought = await WaitFor(
            () => SlotOf(view, "block.lock_latch") >= 0 && view.Hud.Gems == gemsBefore - 1, 3);
        Check("bought_lock", bought, $"gems {gemsBefore}->{view.Hud.Gems} slot={SlotOf(view, "block.lock_latch")}");

        _client.Send(new StoreBuyRequest("free_stuff"));
        // An offer id the store does not know must be refused by the server with NoSuchOffer.
        Check("unknown_offer_refused", await NextRejection() is RejectReason.NoSuchOffer, "");
        view.Hud.HideStore();

        if (!bought) return;
        // SlotOf returns a negative value when the item is absent. The wait for the server's
        // hotbar index to match comes before the use request, and its result is not checked.
        var slot = SlotOf(view, "block.lock_latch");
        view.Hud.SelectHotbar(slot);
        await WaitFor(() => view.ServerHotbarIndex == slot, 2);

        // Two tiles right of spawn on spawn's own row.
        var spot = new TileCoord(spawn.X + 2, spawn.Y);
        await Seconds(0.3);
        view.RequestUse(spot);
        var placed = await WaitFor(() => view.Locks.LockAt(spot) is not null, 3);
        var placedLock = view.Locks.LockAt(spot);
        // With the null-forgiving operator, placedLock is assumed set whenever placed is true; a lock
        // placed here is expected to cover 10 tiles and not be a realm lock.
        Check("lock_placed", placed && placedLock!.Tiles.Count == 10 && !placedLock.Realm, $"tiles={placedLock?.Tiles.Count}");
        // Passes only when the lock grants access and its outline uses the LocksView.Yours colour.
        Check(
            "own_lock_outlined_green",
            placedLock?.YouHaveAccess == true && view.Locks.OutlineColour(spot) == LocksView.Yours,
            $"access={placedLock?.YouHaveAccess} colour={view.Locks.OutlineColour(spot)}");

        // The mark must appear with the wrench and be gone again with the fist; either half
        // failing fails the check.
        view.Hud.SelectTool(Hud.HandTool.Wrench);
        var lockMarked = await WaitFor(() => view.Locks.WrenchShown, 2);
        view.Hud.SelectTool(Hud.HandTool.Fist);
        var lockMarkGone = await WaitFor(() => !view.Locks.WrenchShown, 2);
        Check("wrench_marks_locks", lockMarked && lockMarkGone, "");

        view.RequestLockInfo(spot);
        // The property pattern is false while ShownLock is null, so the panel must be visible and
        // filled with a lock this player owns.
        var shown = await WaitFor(() => view.Hud.LockPanelVisible && view.Hud.ShownLock is { YouOwn: true }, 3);
        Check("lock_panel_opens", shown, $"owner={view.Hud.ShownLock?.OwnerName} tiles={view.Hud.ShownLock?.TileCount}");

        view.Hud.HideLock();
        view.Hud.ShowPlayerPanel(view.OwnName, view.Hud.OwnRole, self: true, ownsWorld: false);
        view.Net.Send(new ProfileRequest(view.OwnName));
        // Any line starting "Blocks placed: " other than exactly "Blocks placed: 0" passes, so a
        // count of 1 or 12 is accepted.
        var profile = await WaitFor(
            () => view.Hud.YourStatsShown.Any(s => s.StartsWith("Blocks placed: ") && s != "Blocks placed: 0"), 3);
        Check("your_private_profile", profile, string.Join(" | ", view.Hud.YourStatsShown));
        view.Hud.HidePlayerPanel();

        view.Hud.StartPickingForLock();
        // Read immediately after StartPickingForLock: picking must be active and the lock panel
        // hidden before a name is picked.
        var stepsAside = view.Hud.PickingForLock is not null && !view.Hud.LockPanelVisible;
        // The rejection is consumed through NextRejection; afterwards the panel must come back
        // with picking cleared.
        view.Hud.PickedForLock("nobody_here_x");
        Check("unknown_player_refused", await NextRejection() is RejectReason.NoSuchPlayer, "");
        var back = await WaitFor(() => view.Hud.LockPanelVisible && view.Hud.PickingForLock is null, 3);
        Check("lock_add_by_clicking", stepsAside && back, $"stepsAside={stepsAside} back={back}");

        view.Hud.RequestPublic(true);
        // Both the world's lock record and the panel's copy must report public.
        var opened = await WaitFor(
            () => view.Locks.LockAt(spot)?.Public == true && view.Hud.ShownLock?.Public == true, 3);
        Check("lock_made_public", opened, "");
        view.Hud.HideLock();

        // Breaking the lock must send it to inventory without adding a drop, so the drop count is
        // compared before and after.
        var dropsBefore = view.Drops.Count;
        hits = 0;
        while (view.Locks.LockAt(spot) is not null && hits < 20) { await Hit(view, spot); await Seconds(0.05); hits++; }
        var freed = await WaitFor(() => view.Locks.LockAt(spot) is null && SlotOf(view, "block.lock_latch") >= 0, 3);
        Check("lock_removed_to_inventory", freed && view.Drops.Count == dropsBefore, $"drops {dropsBefore}->{view.Drops.Count}");
        Check("inventory_in_sync", view.InventoryResyncs == 0, $"resyncs={view.InventoryResyncs}");

        // The tile directly under the hole, two rows below spawn; the walk right afterwards lasts
        // only 6 physics frames.
        var below = new TileCoord(hole.X, hole.Y + 1);
        hits = 0;
        while (view.Mirror.Grid.Get(below) is not null && hits < 12) { await Hit(view, below); await Seconds(0.05); hits++; }
        Input.ActionPress("move_right", 1.0f);
        hits = 0;
        while (hits < 6) { await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame); hits++; }
        Input.ActionRelease("move_right");
        // Only requires at least one gem, not more than the count after the lock purchase.
        Check("earned_megaphone_gem", await WaitFor(() => view.Hud.Gems >= 1, 4), $"gems={view.Hud.Gems}");
        await Seconds(0.3);

        view.Hud.RequestBuy("megaphone");
        var got = await WaitFor(() => SlotOf(view, "item.megaphone") >= 0, 3);
        view.Hud.SendChat("/sb hello-everyone from the locks test");
        // With a world named Alpha, a matching line would start "[Megaphone]" and contain "@Alpha:
        // hello-everyone".
        var heard = await WaitFor(
            () => view.Hud.ChatLines.Any(l => l.StartsWith("[Megaphone]") && l.Contains("@" + _joined!.WorldName + ": hello-everyone")), 3);
        // The megaphone's slot must also be gone, so sending the message has to use up the item.
        Check("megaphone_broadcast", got && heard && SlotOf(view, "item.megaphone") < 0,
            $"bought={got} lines={string.Join(" | ", view.Hud.ChatLines)}");
    }

    /// <summary>
    /// Hashes the chunk containing the tile 3 right and 3 above spawn: foreground then background
    /// values joined with "|" (nulls as "-"), SHA-256, first 16 hex characters. It stores revision
    /// (0 if none), hash and tile ("" if empty) in _facts, and returns true when the renderer
    /// agrees with the mirror: source id -1 means no cell drawn, so the tile must be empty; any
    /// other id needs a tile.
    /// </summary>
    private bool RecordChurnChunk(ClientWorld view)
    {
        var probe = new TileCoord(view.Spawn.X + 3, view.Spawn.Y - 3);
        view.Mirror.Dimensions.TryGetChunk(probe, out var coord);
        var values = ChunkData.FromGrid(view.Mirror.Grid, coord);
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("|", values.Foreground.Concat(values.Background).Select(v => v ?? "-")))))[..16];
        _facts["churnChunkRevision"] = view.Mirror.RevisionOf(coord) ?? 0;
        _facts["churnChunkHash"] = fingerprint;
        _facts["churnTile"] = view.Mirror.Grid.Get(probe) ?? "";
        return view.Renderer.GetCellSourceId(new Vector2I(probe.X, probe.Y)) == -1
            ? view.Mirror.Grid.Get(probe) is null
            : view.Mirror.Grid.Get(probe) is not null;
    }

    // --- Helpers -------------------------------------------------------------

    private async Task<bool> Connect(string url)
    {
        // Resetting flags and inbox keeps an earlier connection's state or messages from
        // satisfying this one.
        _connected = _disconnected = false;
        _inbox.Clear();
        if (_client.ConnectTo(url) != Error.Ok) return false;
        var settled = await WaitFor(() => _connected || _disconnected, TimeoutSeconds);
        // A settled disconnect and a timeout both return false.
        return settled && _connected;
    }

    private async Task<TileHit?> ExpectHitAt(TileCoord tile, double timeout = 1.5)
    {
        var deadline = Time.GetTicksMsec() + (ulong)(timeout * 1000);
        while (Time.GetTicksMsec() < deadline)
        {
            // The remaining time is handed to Expect in seconds; hits on other tiles are discarded
            // and the loop waits again, while a null from Expect is returned at once.
            var hit = await Expect<TileHit>((deadline - Time.GetTicksMsec()) / 1000.0);
            if (hit is null || (hit.X == tile.X && hit.Y == tile.Y)) return hit;
        }
        return null;
    }

    /// <summary>
    /// Returns the first queued message of type T, or null at the deadline; every other message
    /// dequeued on the way is logged and lost. The inbox is checked before yielding, so an
    /// already-queued match returns without waiting a frame.
    /// </summary>
    private async Task<T?> Expect<T>(double timeout = TimeoutSeconds)
        where T : class, IServerMessage
    {
        var deadline = Time.GetTicksMsec() + (ulong)(timeout * 1000);
        while (Time.GetTicksMsec() < deadline)
        {
            while (_inbox.Count > 0)
            {
                var next = _inbox.Dequeue();
                if (next is T expected) return expected;
                GD.Print($"[net-test] skipped {next.Type} while waiting for {typeof(T).Name}");
            }
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        return null;
    }

    private async Task<bool> WaitFor(Func<bool> condition, double timeout = TimeoutSeconds)
    {
        var deadline = Time.GetTicksMsec() + (ulong)(timeout * 1000);
        // The condition is tested before the deadline, so one already true returns true even with
        // a zero timeout.
        while (!condition())
        {
            if (Time.GetTicksMsec() >= deadline) return false;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        return true;
    }

    private async Task Seconds(double s) =>
        await ToSignal(GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);

    private void Check(string name, bool passed, string detail)
    {
        _checks.Add(new Dictionary<string, object?>
        {
            ["name"] = name,
            ["passed"] = passed,
            ["detail"] = detail,
        });
        GD.Print($"[net-test] {(passed ? "PASS" : "FAIL")} {name}: {detail}");
    }

    private void Finish()
    {
        // An empty check list counts as a failure, not a pass.
        var passed = _checks.Count > 0 && _checks.TrueForAll(c => (bool)c["passed"]!);
        // Starts from _facts, so scenario, passed and checks overwrite any fact of the same name.
        var result = new Dictionary<string, object?>(_facts)
        {
            ["scenario"] = _options.NetTest?.ToString() ?? "",
            ["passed"] = passed,
            ["checks"] = _checks,
        };
        File.WriteAllText(
            Path.Combine(Dir, "result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        GD.Print($"[net-test] {(passed ? "ALL PASSED" : "FAILED")} ({_checks.Count} checks)");
        // Exit code 0 on success and 1 on failure.
        GetTree().Quit(passed ? 0 : 1);
    }
}
