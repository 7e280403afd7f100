/*
 * Predicts tile breaking on the client while the server decides. Each hit is counted in a per-tile
 * guess, and when that count reaches the hits needed for a break that is sure to go through, the
 * tile is hidden at once by marking it in _goneFront or _goneBack, which FrontShown and BackShown
 * read when drawing. The server's replies come back through AnswerHit (hit counts), RefuseHit (a
 * refused sequence) and ConfirmBreak (the tile change), and UndoBreak rolls back any wrong guess.
 * CheckPredictions times out guesses the server never answered and drops settled ones. The rest
 * maps reject reasons to player messages, limits chunk re-requests, draws a chunk's tiles and
 * loads fish sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client;

public partial class ClientWorld : Node2D
{
    /// <summary>
    /// Any reason not listed here gives null, so a caller can tell there is no message to show.
    /// </summary>
    private static string? Describe(RejectReason reason) => reason switch
    {
        RejectReason.OutOfReach => "Too far away.",
        RejectReason.Unbreakable => "That can't be broken.",
        RejectReason.TileOccupied => "Something is in the way.",
        RejectReason.NotPlaceable => "That can't be placed.",
        RejectReason.NothingThere => "Nothing in that slot.",
        RejectReason.NotUsable => "That can't be used here.",
        RejectReason.InvalidQuantity => "You don't have that many.",
        RejectReason.SlotConflict => "That slot holds something else.",
        RejectReason.TargetFull => "That stack is full.",
        RejectReason.NotReady => "It hasn't finished growing.",
        RejectReason.NoRecipe => "Those seeds don't splice.",
        RejectReason.NotWearable => "That can't be worn.",
        RejectReason.AlreadySpliced => "That tree was already spliced.",
        RejectReason.TreeGrown => "That tree is grown: harvest it first.",
        RejectReason.ErrandDone => "Today's errand is done. A new one comes at midnight (UTC).",
        RejectReason.ErrandItemsMissing => "You don't have everything the errand asks for.",
        RejectReason.NotEnoughLaurels => "Not enough Laurels.",
        RejectReason.NotStaff => "Only staff can do that.",
        RejectReason.TargetOutranks => "You can only use that on players below your role.",
        RejectReason.Muted => "You're muted.",
        RejectReason.InvalidCommand => "That command isn't right (check the name and numbers).",
        RejectReason.Bound => "That stays in your bag: it can't be dropped or put anywhere else.",
        RejectReason.EventBusy => "An event is already on here, or one ended less than 10 minutes ago.",
        RejectReason.NotFriends => "There's no such friend or request.",
        RejectReason.FriendOffline => "Nobody online by that name.",
        RejectReason.AlreadyOwned => "You already have that: it's bought once and kept.",
        RejectReason.NotForHotbar => "Clothes can't go in the hotbar: double-click them in your bag to wear them.",
        RejectReason.FriendLimit => "Can't add more friends right now (a list is full).",
        RejectReason.CantConvert => "That doesn't convert: you need 100 for the next lock up.",
        RejectReason.NotTradeable => "That can't be traded.",
        RejectReason.TradeBusy => "One of you is already trading.",
        RejectReason.TradeChanged => "The trade changed: check it again.",
        RejectReason.VendSoldOut => "The machine doesn't have that many.",
        RejectReason.VendPriceChanged => "The price or item changed: check it again.",
        RejectReason.NotEmpty => "Empty the machine (stock and earnings) first.",
        RejectReason.NotEnoughLocks => "You don't have enough Realm Locks.",
        RejectReason.NotForSale => "Nothing for sale there yet.",
        RejectReason.VendOtherItem => "This machine sells something else: empty it first.",
        RejectReason.BadText => "That text can't go there (a door needs a world name).",
        RejectReason.LockedWorldLimit => "You already have locks in 5" +
            " worlds (counting other accounts on this computer or internet). Take all your locks out of one first.",
        RejectReason.DisplayFull => "That display case already shows something: take it out first.",
        RejectReason.NotWorldOwner => "Only the world's owner can do that.",
        RejectReason.TooManyDrops => "Too many items are lying around in this world. Pick some up first.",
        RejectReason.TileFull => "There's too much lying here already (5,000 at most on one block).",
        RejectReason.TooCloseToWall => "Step back from the wall to drop that.",
        RejectReason.BackpackMaxed => "Your bag is already as big as it gets.",
        RejectReason.PriceChanged => "The price changed: look again before buying.",
        RejectReason.OneStackPerItem => "You can hold one stack of each item (up to 200).",
        RejectReason.NeedsGround => "Seeds need solid ground or a platform below.",
        RejectReason.SupportsTree => "A tree is growing on that.",
        RejectReason.TreeLimit => "This world can't hold more trees.",
        RejectReason.InventoryFull => "No room in your inventory.",
        RejectReason.NoAccess => $"That area is locked.",
        RejectReason.AlreadyLocked => "Somebody already has a lock there.",
        RejectReason.LockLimit => "This world can't hold more locks.",
        RejectReason.NotEnoughGems => "Not enough gems.",
        RejectReason.NoSuchOffer => "That isn't for sale.",
        RejectReason.NoSuchPlayer => "No player by that name.",
        RejectReason.AccessListFull => "That lock's list is full.",
        RejectReason.NotYourLock => "Only the lock's owner can do that.",
        RejectReason.TooFast => "Slow down a little.",
        RejectReason.NeedMegaphone => "You need a Megaphone (in the store) to talk to everyone.",
        RejectReason.ServerError => "The server couldn't save that. Try again.",
        _ => null
    };

    private void RequestChunk(ChunkCoord chunk)
    {
        // At most one request per chunk a second.
        ulong now = Time.GetTicksMsec();
        // The time is recorded only when a request actually goes out, so repeated calls during the
        // cooldown do not push the cooldown further back.
        if (_lastChunkRequestMs.TryGetValue(chunk, out ulong then) && now - then < ChunkRequestCooldownMs)
        {
            return;
        }

        _lastChunkRequestMs[chunk] = now;
        GD.Print($"[world] missed a change in chunk {chunk}; requesting a fresh copy");
        // Chunk coordinates are narrowed to ushort for the message.
        Net!.Send(new RequestChunk((ushort)chunk.X, (ushort)chunk.Y));
    }

    /// <summary>
    /// Bounds are half-open: tiles from X up to X + Width - 1, and the same for Y.
    /// </summary>
    private void RenderChunk(TileRect bounds)
    {
        TileGrid mirrored = Mirror.Grid;
        for (int y = bounds.Y; y < bounds.Y + bounds.Height; y++)
        {
            for (int x = bounds.X; x < bounds.X + bounds.Width; x++)
            {
                var coord = new TileCoord(x, y);
                // The front tile goes through FrontShown, so a tile whose break is predicted draws
                // as empty on both the behind and in-front layers.
                string? tileId = LitIfReached(coord, FrontShown(coord));
                Renderer.SetTile(coord, BehindPlayers(tileId));
                FrontLayer.SetTile(coord, InFrontOfPlayers(tileId));
                Background.SetTile(coord, BackShown(coord));
                // The fish port check reads the mirrored grid directly rather than FrontShown, so
                // a predicted break does not hide a port.
                ItemDefinition? tileDef = Items?.Get(mirrored.Get(coord));
                if (tileDef is { Fishport: true })
                {
                    FishTanks?.PortTile(coord, true);
                }
            }
        }

        // The fish tanks are told once, after the whole rectangle is drawn, not once per tile.
        FishTanks?.TilesChanged();
    }

    private FishSizes LoadFishSizes()
    {
        // Falls back to FishSizes.None when items aren't loaded yet or the file is absent.
        if (Items is null || !FileAccess.FileExists("res://data/fish_swim.json"))
        {
            return FishSizes.None;
        }

        (FishSizes? sizes, IReadOnlyList<string> errors) =
            FishSizes.Parse(FileAccess.GetFileAsString("res://data/fish_swim.json"), Items);
        // On a parse failure all errors are logged joined with "; " and the code still returns
        // FishSizes.None, so callers never get null.
        if (sizes is null)
        {
            GD.PushError("[world] res://data/fish_swim.json: " + string.Join("; ", errors));
        }

        return sizes ?? FishSizes.None;
    }
    // ---- Breaking a tile: the client's yes or no is a guess, and the server decides

    /// <summary>Hits and breaks predicted locally.</summary>
    public int HitsPredicted { get; private set; }
    /// <summary>
    /// Goes up on each optimistic removal in PredictHit.
    /// </summary>
    public int BreaksPredicted { get; private set; }
    /// <summary>
    /// Goes up only when a removal is actually rolled back, meaning the tile was still marked gone
    /// when UndoBreak ran.
    /// </summary>
    public int BreaksUndone { get; private set; }

    /// <summary>
    /// Stays true from the predicted break until ConfirmBreak or UndoBreak clears the mark on
    /// either layer.
    /// </summary>
    public bool PredictedGone(TileCoord tile) => _goneFront.Contains(tile) || _goneBack.Contains(tile);

    /// <summary>The front tile as shown: null while a break of it is predicted.</summary>
    private string? FrontShown(TileCoord c) => _goneFront.Contains(c) ? null : Mirror.Grid.Get(c);
    private string? BackShown(TileCoord c) => _goneBack.Contains(c) ? null : Mirror.Grid.GetBackground(c);

    /// <summary>The tile the player's position is in.</summary>
    private TileCoord StandingIn() => new(
        (int)Mathf.Floor(Controller.State.X / 32f),
        (int)Mathf.Floor(Controller.State.Y / 32f));

    /// <summary>The player's gear as the server last sent it, or none.</summary>
    private Gear GearNow()
    {
        // Until the server has sent gear, Gear.None is used, so HitsNeeded works from no bonuses.
        YourGear? worn = Gear;
        return worn is null
            ? Talvizo.Core.Items.Gear.None
            : Talvizo.Core.Items.Gear.FromWire(worn.AirJumps, worn.RunSpeedPermille, worn.BreakBonus, worn.SlowFall);
    }

    /// <summary>
    /// Measures from the player's position to the tile's centre (tile * 32 + 16) against a 98-pixel
    /// radius. For example, tile (3, 0) with the player at (20, 16) gives dx = 112 - 20 = 92 and dy
    /// = 0, so 8464 ≤ 9604 and the tile is in reach. A hit outside this radius is still counted,
    /// but it is never turned into an immediate break.
    /// </summary>
    private bool WellInReach(TileCoord tile)
    {
        PlayerState state = Controller.State;
        float dx = tile.X * 32 + 16f - state.X;
        float dy = tile.Y * 32 + 16f - state.Y;
        float reach = 98f;
        return (dx * dx) + (dy * dy) <= reach * reach;
    }

    /// <summary>
    /// Counts this hit the way the server will and, when the count reaches a break that is sure to go through,
    /// carries it out at once.
    /// </summary>
    private void PredictHit(TileCoord tile, uint sequence)
    {
        // Without a mirror or item data nothing can be predicted, and tree tiles are never
        // predicted.
        if (Mirror == null || Items == null || Trees.Has(tile))
        {
            return;
        }

        // No breaking a door the player is standing in.
        if (StandingIn() == tile && (Mirror.Grid.Get(tile) == "block.spawn_door" ||
            Items.Get(Mirror.Grid.Get(tile))?.Text == TileTextKind.Door))
        {
            return;
        }

        // A hit goes to the front tile when there is one, and otherwise to the background.
        bool backLayer = Mirror.Grid.Get(tile) is null;
        TileLayer layer = backLayer ? TileLayer.Background : TileLayer.Foreground;
        string? id = backLayer ? Mirror.Grid.GetBackground(tile) : Mirror.Grid.Get(tile);
        ItemDefinition? def = id == null ? null : Items.Get(id);
        // An unbreakable tile, or one the rules forbid hitting, gets no guess, no damage display
        // and no effects.
        if (def == null || !def.Breakable || !MayHit(tile, layer, def))
        {
            return;
        }

        ulong now = Time.GetTicksMsec();
        // A fresh guess starts when there is none, when the tile's id or layer has changed, or
        // when the last hit was more than DecayMs ago. It starts from the server's count if that
        // count arrived within DecayMs, so hits the server has already counted are kept.
        if (!_guesses.TryGetValue(tile, out Guess? g) || g.Id != id || g.Layer != layer ||
            now - g.LastMs > DecayMs)
        {
            int carried = _serverHits.TryGetValue(tile, out (int Hits, ulong At) remembered) && now - remembered.At <= DecayMs
                ? remembered.Hits
                : 0;
            g = new Guess { Layer = layer, Id = id, Hits = carried };
            _guesses[tile] = g;
        }

        // Needed is worked out again on every hit, so a change of gear takes effect on the next
        // swing.
        g.Needed = GearNow().HitsNeeded(def);
        g.Hits++;
        g.LastMs = now;
        // Each sequence is kept so that AnswerHit can settle hits oldest first and RefuseHit can
        // find a refused one by its number.
        g.Unanswered.Add(sequence);
        HitsPredicted++;

        // The hit stays a plain hit unless all of these hold: the count has reached Needed, the
        // tile type breaks without waiting, a front tile does not overlap the player's body, and
        // the tile is well within reach. The damage display clamps the count to Needed.
        if (g.Hits < g.Needed || !SureToBreak(def) || (layer == TileLayer.Foreground && Holds(tile)) || !WellInReach(tile))
        {
            Damage?.Show(tile, System.Math.Min(g.Hits, g.Needed), g.Needed);
            Effects.Dust(tile);
            Effects.Burst(tile, id, false);
            Sounds.PlayAt("hit", TileCentre(tile), 0f, 0.08f);
            return;
        }

        // BrokenMs starts the ConfirmMs timeout that CheckPredictions checks.
        g.Broken = true;
        g.BrokenMs = now;
        BreaksPredicted++;
        (layer == TileLayer.Foreground ? _goneFront : _goneBack).Add(tile);
        // Front tiles are redrawn through ShowTile, while background tiles are set directly on the
        // Background layer.
        if (layer == TileLayer.Foreground)
        {
            ShowTile(tile, null);
        }
        else
        {
            Background.SetTile(tile, null);
        }

        Damage?.Clear(tile);
        // Passes the old id and null as the new id, so the change shows as a removal.
        ShowTileChange(tile, id, null);
    }

    /// <summary>True when the player's body overlaps this tile.</summary>
    private bool Holds(TileCoord tile)
    {
        // Box overlap between the player's body and the tile. The body is widened by 1 pixel on
        // each side, so a body within a pixel of the tile counts as overlapping.
        PlayerState state = Controller.State;
        float halfWidth = Controller.Movement.HalfWidth + 1f;
        float halfHeight = Controller.Movement.HalfHeight + 1f;
        const float tilePixels = TileGrid.TilePixels;
        return state.X - halfWidth < (tile.X + 1) * tilePixels && state.X + halfWidth > tile.X * tilePixels &&
            state.Y - halfHeight < (tile.Y + 1) * tilePixels && state.Y + halfHeight > tile.Y * tilePixels;
    }

    /// <summary>True in split worlds, event worlds and the jail.</summary>
    private bool NobodyBuildsHere => Joined is { } j
        && (WorldNames.Splits(WorldNames.BaseOf(j.WorldName)) || WorldNames.IsEventWorld(j.WorldName) || j.WorldName == "JAIL");

    /// <summary>
    /// Whether a hit may be counted here at all, by the world's and the locks' rules, without a round trip.
    /// </summary>
    private bool MayHit(TileCoord tile, TileLayer layer, ItemDefinition def)
    {
        // In these worlds only crust tiles can be hit.
        if (NobodyBuildsHere && !def.Crust)
        {
            return false;
        }

        // A lock tile can be hit only by the owner of the lock at that spot.
        if (layer == TileLayer.Foreground && def.IsLock)
        {
            LockState? yours = Locks?.LockAt(tile);
            return yours != null && yours.OwnerName == OwnName;
        }

        // An area lock covering the tile takes precedence over the realm lock. Crust stays
        // hittable even without access.
        LockState? taken = Locks?.AreaOf(tile) ?? Locks?.Realm;
        if (taken is { YouHaveAccess: false, Public: false } && !def.Crust)
        {
            return false;
        }

        // A front tile with a tree standing on it stays.
        return layer != TileLayer.Foreground || !Trees.Has(new TileCoord(tile.X, tile.Y - 1));
    }

    /// <summary>
    /// Locks, vending machines, display cases and ovens wait for the server's answer before they break.
    /// </summary>
    private static bool SureToBreak(ItemDefinition def) => !def.IsLock && !def.Vending && !def.Display && !def.Oven;

    /// <summary>
    /// The server's hit count for a struck tile: settles the oldest unanswered hit there and, once none is left,
    /// undoes a predicted break or shows the server's count. True when the hit was one predicted here.
    /// </summary>
    private bool AnswerHit(TileHit hit)
    {
        // The server's count is stored with its arrival time, so PredictHit can seed a new guess
        // from it and UndoBreak can fall back to it.
        TileCoord coord = new((int)hit.X, (int)hit.Y);
        _serverHits[coord] = ((int)hit.Hits, Time.GetTicksMsec());

        // Returns false when there is no guess or nothing is outstanding, meaning the hit was not
        // one predicted here or was already settled.
        if (!_guesses.TryGetValue(coord, out Guess? g) || g.Unanswered.Count == 0)
        {
            return false;
        }

        // The oldest outstanding sequence is taken as the one this answer belongs to.
        g.Unanswered.RemoveAt(0);
        // While more hits are still in flight, the local count is ahead of the server's and is not
        // overwritten.
        if (g.Unanswered.Count > 0)
        {
            return true;
        }

        // If the last outstanding hit was answered with a hit count while a break was predicted,
        // the break is rolled back.
        if (g.Broken)
        {
            UndoBreak(coord, g);
        }
        else
        {
            // Otherwise the server's count replaces the local one.
            g.Hits = hit.Hits;
            Damage?.Hit(hit);
        }
        return true;
    }

    /// <summary>
    /// A hit the server refused: takes it off its guess, undoing a predicted break.
    /// </summary>
    private void RefuseHit(uint sequence)
    {
        // Searches every guess for the sequence and stops at the first one holding it.
        foreach ((TileCoord coord, Guess g) in _guesses)
        {
            if (!g.Unanswered.Remove(sequence))
            {
                continue;
            }

            // The count is clamped so it never drops below zero.
            g.Hits = System.Math.Max(0, g.Hits - 1);
            if (g.Broken)
            {
                UndoBreak(coord, g);
            }
            else if (g.Hits > 0)
            {
                Damage?.Show(coord, g.Hits, g.Needed);
            }
            else
            {
                Damage?.Clear(coord);
            }

            return;
        }
    }

    /// <summary>The server's break change for a tile broken here: true when the optimistic removal was right.</summary>
    private bool ConfirmBreak(TileCoord tile, TileLayer layer, string? tileId)
    {
        // False when the tile was not marked gone on that layer. Otherwise the mark and the guess
        // are both dropped, and the result is true only when the server's new tile is empty.
        if (!(layer == TileLayer.Foreground ? _goneFront : _goneBack).Remove(tile))
        {
            return false;
        }
        _guesses.Remove(tile);
        return tileId == null;
    }

    private void UndoBreak(TileCoord tile, Guess g)
    {
        // The tile is redrawn from the mirror, and the undo counted, only if it is still marked
        // gone.
        HashSet<TileCoord> gone = g.Layer == TileLayer.Foreground ? _goneFront : _goneBack;
        if (gone.Remove(tile))
        {
            if (g.Layer == TileLayer.Foreground)
            {
                ShowTile(tile, Mirror.Grid.Get(tile));
            }
            else
            {
                Background.SetTile(tile, Mirror.Grid.GetBackground(tile));
            }
            BreaksUndone++;
        }

        g.Broken = false;
        g.Unanswered.Clear();
        // Falls back to the server's last count whatever its age, unlike the DecayMs check in
        // PredictHit.
        g.Hits = _serverHits.TryGetValue(tile, out (int Hits, ulong At) known) ? known.Hits : 0;
        if (g.Hits > 0)
        {
            Damage?.Show(tile, g.Hits, g.Needed);
        }
        else
        {
            Damage?.Clear(tile);
        }
    }

    /// <summary>
    /// Guesses the server never answered: a predicted break is undone after two seconds once the server has been
    /// heard from since, unanswered hits fall back to the server's count, and settled guesses expire.
    /// </summary>
    private void CheckPredictions()
    {
        // A snapshot must have arrived more than HeardAfterMs after the given time, so a stalled
        // connection does not by itself cause an undo.
        bool HeardSince(ulong at) => _lastSnapshotMs > at + HeardAfterMs;
        if (_guesses.Count == 0)
        {
            return;
        }

        ulong now = Time.GetTicksMsec();
        List<TileCoord>? stale = null;
        foreach ((TileCoord coord, Guess g) in _guesses)
        {
            // A predicted break left unconfirmed for longer than ConfirmMs, while the server has
            // been heard from since, is rolled back.
            if (g.Broken && now - g.BrokenMs > ConfirmMs && HeardSince(g.BrokenMs))
            {
                UndoBreak(coord, g);
            }
            else if (!g.Broken && g.Unanswered.Count > 0 && now - g.LastMs > ConfirmMs && HeardSince(g.LastMs))
            {
                // Outstanding hits are dropped and the count falls back to the server's.
                g.Unanswered.Clear();
                g.Hits = _serverHits.TryGetValue(coord, out (int Hits, ulong At) known) ? known.Hits : 0;
            }

            // Settled guesses idle for longer than DecayMs are collected, including one just
            // undone above if its last hit is old.
            if (!g.Broken && g.Unanswered.Count == 0 && now - g.LastMs > DecayMs)
            {
                (stale ??= []).Add(coord);
            }
        }

        // Removal waits until after the loop because the dictionary cannot change while it is
        // being enumerated.
        if (stale != null)
        {
            foreach (TileCoord coord in stale)
            {
                _guesses.Remove(coord);
            }
        }
    }
}
