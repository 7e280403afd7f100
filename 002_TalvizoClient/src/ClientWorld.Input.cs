using System;

using System.Collections.Generic;

using System.IO;

using Godot;

using Talvizo.Client.Networking;

using Talvizo.Client.Presentation;

using Talvizo.Client.Ui;

using Talvizo.Core.Auth;

using Talvizo.Core.Items;

using Talvizo.Core.Protocol;

using Talvizo.Core.Simulation;

using Talvizo.Core.World;



namespace Talvizo.Client;



public partial class ClientWorld : Node2D

{

    // ==================================================================

    // What each input gesture does.

    // ==================================================================



    public override void _UnhandledInput(InputEvent @event)

    {

        // A wheel click over the world is the camera's: scrolling belongs

        // to whoever you are pointing at, and pointing at a panel is

        // pointing at that panel.

        if (@event is InputEventMouseButton wheel && wheel.Pressed

            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown

            && !Hud.MenuOpen && !Hud.PointerOverPanel(wheel.Position))

        {

            // Marking the wheel event handled keeps it from reaching any later handler, so one
            // notch is one zoom step.
            GetViewport().SetInputAsHandled();

            ZoomStep(wheel.ButtonIndex == MouseButton.WheelUp ? 1 : -1);

            return;

        }



        // Nothing below may run without a world mirror or while a menu is open; an event that
        // returns here is left unhandled for other nodes.
        if (Mirror is null || Hud.MenuOpen) return;         // asking isn't acting

        // choosing who to lock for: the next player clicked is the one,

        // the rest of the world is off limits until they choose (Esc)

        if (Hud.PickingForLock is not null

            && (@event.IsActionPressed("primary_action") || @event.IsActionPressed("place_action"))

            && GetViewport().GuiGetHoveredControl() is null)

        {

            GetViewport().SetInputAsHandled();

            // The button is still down after this click; holding until release keeps the same
            // press from going on to punch or place.
            _holdUntilRelease = true;                       // that click was the last

            // A miss leaves the lock picker open and only flashes a hint, so the player can try
            // again without reopening it.
            string? picked = Remotes?.PlayerAt(GetGlobalMousePosition())?.Item1;

            if (picked is not null) Hud.PickedForLock(picked);

            else Hud.Flash("Click on a player to add them (Esc cancels)");

            return;

        }



        // A wrench click looks at what is under it: the cursor's position

        // goes along, unless the tile was named from elsewhere.

        if (@event.IsActionPressed("primary_action") && Hud.Tool == Hud.HandTool.Wrench

            && GetViewport().GuiGetHoveredControl() is null && WorldTakesClicks

            && HoveredTile() is { } hoveredTile)

        {

            GetViewport().SetInputAsHandled();

            // A tile named from elsewhere (HoveredTileOverride) carries no cursor position, so the
            // wrench then looks only at the tile and not at a player under the mouse.
            Wrench(hoveredTile, HoveredTileOverride is null

                ? GetGlobalMousePosition() : null);

            return;

        }



        if (@event.IsActionPressed("drop_item"))

        {

            GetViewport().SetInputAsHandled();

            Hud.OpenDropDialog();

        }

    }



    /// <summary>Keeps the camera framing clear of the inventory.</summary>

    public override void _PhysicsProcess(double delta)

    {

        FollowInventory();

    }


    /// <summary>
    /// Every frame: the info plate, a jump, the predictions, the bag, the wrench marks, a held punch,
    /// use or reel, and the samplers' reports.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Controller is null) return;                     // _Ready quit before the world was built
        UpdateInfoBox();
        NoticeJump();
        CheckPredictions();
        KeepBagSorted();
        UpdateWrenchMarks();
        LocalPlayerController.FrozenByStaff = Frozen;
        bool primary = Input.IsActionPressed("primary_action"), place = Input.IsActionPressed("place_action");
        // Letting go ends the hold and the click that cast.
        if (!primary && !place) _holdUntilRelease = _castThisClick = false;
        else if (!_holdUntilRelease && WorldTakesClicks && GetViewport().GuiGetHoveredControl() is null
                 && HoveredTile() is { } tile)
        {
            if (OwnLineOut) { if (!_castThisClick) ReelIn(); }
            else if (place || Hud.Tool == Hud.HandTool.Item) RequestUseHeld(tile);
            else if (Hud.Tool == Hud.HandTool.Fist) RequestPunch(tile);
        }
        if (_frames.Add(delta) is { } frames) Net?.Send(frames);
        if (_net.PingDue(delta, Time.GetTicksMsec()) is { } ping) Net?.Send(ping);
        if (_net.ReportDue(delta) is { } report) Net?.Send(report);
        // A player with a panel or the menu up is busy: the others see the mark over the avatar.
        if (Net is not null && (Hud.PanelOpen || Hud.MenuOpen) != _busySent) Net.Send(new BusyState(_busySent = !_busySent));
    }



    /// <summary>

    /// Punches the player under the cursor if one is close enough, and

    /// otherwise hits the tile. Breaking is local-first — answering at

    /// once, quietly overruled if the server says no — so you may only

    /// break what you can reach now.

    /// </summary>

    public void RequestPunch(TileCoord tile)

    {

        // A click on a player punches them instead of a tile behind

        // them: same gesture, different aim. Melee reaches enough to

        // matter and too little to grief with.

        var pointAt = GetGlobalMousePosition();

        // Players are only aimed at with the real cursor; with an override tile set, the punch
        // always goes to the tile.
        if (HoveredTileOverride is null && Remotes?.PlayerIdAt(pointAt) is { } sufferer

            && Remotes.PositionOf(sufferer) is { } where)

        {

            float dx = where.X - Controller.State.X, dy = where.Y - Controller.State.Y;

            // Squared distances skip the root: 112 px is 3.5 tiles of 32 px, so a player 100 px
            // right and 50 px down (100² + 50² = 12 500 ≤ 12 544) is hit.
            if (dx * dx + dy * dy <= SharedRules.ReachPixels * SharedRules.ReachPixels

                && Time.GetTicksMsec() - _lastHitMs >= (HitIntervalForTesting ?? HitIntervalMs))

            {

                // Player punches and tile hits share _lastHitMs, so switching targets can't double
                // the hit rate.
                _lastHitMs = Time.GetTicksMsec();

                LocalAvatar.PunchAt(where);                 // my arm goes this way too

                Net.Send(new PunchPlayer(sufferer));

            }

            // Returning even when out of reach or on cooldown keeps a click on a player from
            // falling through to the tile behind them.
            return;

        }

        // Something there to break goes first.

        if (RequestBreak(tile)) return;

        // fists too: a hit on nothing is still a swing, so the rate is

        // kept here as well.

        if (Mirror.Grid.Get(tile) is null && Mirror.Grid.GetBackground(tile) is null && !Trees.Has(tile)

            && InReach(tile)

            && Time.GetTicksMsec() - _lastHitMs >= (HitIntervalForTesting ?? HitIntervalMs))

        {

            // This empty-air swing sends a break request but records no prediction, since there is
            // nothing to show breaking.
            _lastHitMs = Time.GetTicksMsec();

            LocalAvatar.PunchAt(new Vector2(tile.X * 32 + 16f,

                                            tile.Y * 32 + 16f));

            Net.Send(new TileBreakRequest((ushort)tile.X, (ushort)tile.Y));

        }

    }



    /// <summary>

    /// Breaks the tile if the cooldown and reach allow — and only when

    /// there is really something there to break (trees count), so a

    /// held punch keeps going through the trunk and stands still over

    /// empty sky. Returns whether the hit went out; it is shown at once

    /// and the server's answer catches up.

    /// </summary>

    public bool RequestBreak(TileCoord tile)

    {

        ulong now = Time.GetTicksMsec();

        // PredictedGone keeps a held punch from hitting a tile again that is already shown broken
        // while the server's answer is still on its way.
        if ((Mirror.Grid.Get(tile) is null && Mirror.Grid.GetBackground(tile) is null && !Trees.Has(tile))

            || PredictedGone(tile)

            || now - _lastHitMs < (HitIntervalForTesting ?? HitIntervalMs)

            || !InReach(tile))

            return false;

        _lastHitMs = now;

        LocalAvatar.PunchAt(new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f));

        var hit = Net.Send(new TileBreakRequest((ushort)tile.X, (ushort)tile.Y));

        // The prediction is tied to the sent request, so the server's verdict on exactly this hit
        // can confirm or undo it.
        PredictHit(tile, hit);                              // shown until the server's verdict arrives

        return true;

    }



    /// <summary>

    /// Uses the selected item on a tile. The server checks what is there.

    /// </summary>

    public void RequestUse(TileCoord tile)

    {

        // The item comes from the hotbar slot the HUD has selected; an empty slot leaves used
        // null, which skips every item branch below.
        var itemId = Inventory[Hud.SelectedHotbarIndex]?.ItemId;

        var used = itemId is not null ? Items?.Get(itemId) : null;



        // These two are not used on tiles at all: the HUD asks for a

        // world name instead, which keeps the hotbar responsive.

        if (used?.Tool is ToolEffect.CleanSlate or ToolEffect.WorldSwap)

        {

            Hud.AskWorldName(Hud.SelectedHotbarIndex, used.Tool == ToolEffect.WorldSwap);

            // Holding until release keeps the held button from opening the name prompt again on
            // every repeat.
            _holdUntilRelease = true;

            return;

        }



        // A watering can throws over a fixed length, not over the grid —

        // and there is nothing to aim at, so the limit is checked here

        // too rather than left to the server's rejection.

        if (used?.Tool == ToolEffect.Snowball)

        {

            var me = Controller.State;

            var at = new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f);

            var delta = at - new Vector2(me.X, me.Y);

            // 224 px is 7 tiles: a tile centre 200 px right and 100 px up gives 40 000 + 10 000 =
            // 50 000 ≤ 50 176, so it is in range.
            if (delta.LengthSquared() <= 224f * 224f)

            {

                LocalAvatar.PunchAt(at);                    // an arm throwing out a can, not a hand

                Net.Send(new UseItemRequest((ushort)tile.X, (ushort)tile.Y));

            }

            return;

        }



        // The fishing rod throws down into the water like the can throws

        // across it: no reach over the grid, only whether there is water

        // at the end of the cast.

        if (used?.Tool == ToolEffect.Bait)

        {

            // Only one line may be out; _castThisClick is cleared elsewhere, so one press casts at
            // most once however long it is held.
            if (Mirror.Grid.Properties.IsSwim(Mirror.Grid.Get(tile))

                && !OwnLineOut && !_castThisClick)          // one held button is not a string of lines

            {

                _castThisClick = true;                      // the press that cast this is not the one reeling

                Net.Send(new UseItemRequest((ushort)tile.X, (ushort)tile.Y));

            }

            return;

        }



        // Every branch below is held to the normal grid reach; the can and rod above are the only
        // ones exempt.
        if (!InReach(tile)) return;



        // An event banner's button opens the current event's shop.

        if (used?.Tool == ToolEffect.Horn)

        {

            Hud.ShowEventMenu();

            return;

        }



        // Paint and varnish color an existing tile, front or wall; the

        // server decides whose it is.

        if (used?.Paint is not null || used?.Varnish == true)

        {

            // Paint on empty air is never sent; the server would have nothing to color.
            if (Mirror.Grid.Get(tile) is null && Mirror.Grid.GetBackground(tile) is null) return;

            LocalAvatar.PunchAt(TileCentre(tile));

            Net.Send(new UseItemRequest((ushort)tile.X, (ushort)tile.Y));

            return;

        }



        // A weighed item (a caught fish) only goes out when the tile holds a fishport.
        if (used?.Weighed == true && Items?.Get(Mirror.Grid.Get(tile)) is { Fishport: true })

        {

            LocalAvatar.PunchAt(TileCentre(tile));

            Net.Send(new UseItemRequest((ushort)tile.X, (ushort)tile.Y));

            return;

        }



        // A mannequin is dressed from the picked clothes slot, or from a

        // worn thing in hand; a display is filled from the slot the HUD

        // names for it.

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Mannequin: true }

            && (Hud.PickedClothesSlot ?? (used?.Wear is not null ? Hud.SelectedHotbarIndex : (int?)null)) is { } dressSlot)

        {

            LocalAvatar.PunchAt(TileCentre(tile));

            Net.Send(new MannequinDress((ushort)tile.X, (ushort)tile.Y, (byte)dressSlot));

            // Holding until release stops a held button from swapping the mannequin's clothes back
            // and forth.
            _holdUntilRelease = true;

            return;

        }

        if ((used is not null || Hud.PickedClothesSlot is not null)

            && Items?.Get(Mirror.Grid.Get(tile)) is { Display: true }

            && Hud.StockSlot() is { } stockSlot)

        {

            LocalAvatar.PunchAt(new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f));

            Net.Send(new DisplayPut((ushort)tile.X, (ushort)tile.Y, (byte)stockSlot));

            _holdUntilRelease = true;

            return;

        }

        // Placing needs an item in hand; everything after uses used without a null check.
        if (used is null) return;

        // a background is placed on the wall layer, everything else on the map;

        // a seed or growth mist may go onto a tree, and an axe onto water

        bool isBackground = used.Kind == ItemKind.Background;

        bool ontoTree = (used.Kind == ItemKind.Seed || used.GrowthMist is not null) && Trees.Has(tile);

        bool acts = used.Tool == ToolEffect.Bucket && Mirror.Grid.Properties.IsSwim(Mirror.Grid.Get(tile));

        // Placing is blocked on an occupied layer unless the item acts on what is there: a seed or
        // mist onto a tree, or an axe onto water.
        if (!ontoTree && !acts && (isBackground ? (Mirror.Grid.GetBackground(tile) is not null)

                                                : (Mirror.Grid.Get(tile) is not null || Trees.Has(tile))))

            return;

        var centre = new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f);

        // A seed flies from the hand beside the avatar, 10 px to the side it faces and 4 px up,
        // instead of a punch.
        if (used.Kind == ItemKind.Seed)

            Drops?.FlySeed(used.Id,                                         // in the big hand, out of the bag

                           LocalAvatar.Position + new Vector2(LocalAvatar.FacingLeftShown ? -10 : 10, -4), centre);

        else

            LocalAvatar.PunchAt(centre);

        Net.Send(new UseItemRequest((ushort)tile.X, (ushort)tile.Y));

    }



    /// <summary>

    /// Shows paint the server reports on a tile, front or wall; a paint

    /// id that names no color clears it.

    /// </summary>

    public void ShowPaint(PaintShown paint)

    {

        var at = new TileCoord(paint.X, paint.Y);

        // An empty paint id, an unknown item or an item with no paint color gives null, which
        // clears the paint.
        var color = paint.PaintId.Length > 0 && Items?.Get(paint.PaintId)?.Paint is { } hex

            ? Color.FromHtml(hex) : (Color?)null;

        // Front paint goes to both the renderer and the front layer so the two stay in step.
        if (paint.Layer == TileLayer.Background) Background.SetPaint(at, color);

        else { Renderer.SetPaint(at, color); FrontLayer.SetPaint(at, color); }

    }



    // ============================================================

    // Holds.

    //

    // A held button repeats at a fixed pace: fast enough to lay a road

    // while you run along it, slow enough that a held button is a held

    // button and not a quicker mouse.

    // ============================================================



    /// <summary>

    /// Reels in one turn of the cast line, at most every 250 ms, so a

    /// held key reels steadily.

    /// </summary>

    public void ReelIn()

    {

        ulong now = Time.GetTicksMsec();

        // 250 ms between reels is four reels a second, whether the key is held or pressed again
        // and again.
        if (now - _lastReelMs < 250) return;

        _lastReelMs = now;

        Net?.Send(new FishReel());

    }



    private void RequestUseHeld(TileCoord tile)

    {

        ulong now = Time.GetTicksMsec();

        // A held button repeats no faster than UseIntervalMs; RequestUse is called directly for
        // single clicks.
        if (now - _lastUseMs < UseIntervalMs) return;

        _lastUseMs = now;

        RequestUse(tile);

    }



    // ============================================================

    // Information.

    //

    // A wrench changes nothing about the world: it hands back plain

    // information, or opens what a placed object offers.

    // ============================================================



    /// <summary>

    /// Opens whatever a wrench finds at <paramref name="tile"/> — the

    /// player standing on it first, then the lock, then what the tile

    /// itself offers.

    /// </summary>

    public void Wrench(TileCoord tile, Vector2? clicked = null)

    {

        // Clearing any earlier lock question means a stale LockInfo answer is dropped by
        // ShowLockInfo once this wrench does something else.
        _lockAsked = null;

        var at = new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f);



        // The player you clicked on wins over what stands behind them: a

        // shared world puts people inside the rooms they would point at.

        var clickedPlayer = clicked is { } hit ? Remotes?.PlayerIdAt(hit) : null;

        // The tile under the seated avatar, not the clicked tile, must hold the surgery bed: the
        // avatar's position is floored to a tile, so x = 70 px lands on tile 2.
        if ((clickedPlayer ?? Remotes?.PlayerIdAt(at)) is { } seated

            && Mirror is not null && Remotes!.AvatarOf(seated) is { SeatShown: SeatKind.Lie } gowned

            && Items?.Get(Mirror.Grid.Get(new TileCoord((int)Mathf.Floor(gowned.Position.X / 32f),

                                                       (int)Mathf.Floor(gowned.Position.Y / 32f)))) is { SurgeryBed: true })

        {

            // Sitting on a bed is the scene: the wrench is the knife.

            Net.Send(new SurgeryStart(seated));

            return;

        }



        // The player under the cursor is tried before the one at the tile centre, matching the
        // surgery check above.
        if (((clicked is { } point ? Remotes?.PlayerAt(point) : null) ?? Remotes?.PlayerAt(at)) is { } who)

        {

            var (name, role) = who;

            Net.Send(new FriendsListRequest());          // mine, for the add-friend button

            Net.Send(new ProfileRequest(name));          // theirs, arrives as ProfileShown

            // ownsWorld is set only when the local name is known and matches the realm owner
            // ignoring case.
            Hud.ShowPlayerPanel(name, role,

                self: false, ownsWorld: OwnName.Length > 0 && string.Equals(Locks.Realm?.OwnerName, OwnName, StringComparison.OrdinalIgnoreCase));

            return;

        }

        // Your own avatar under the wrench opens your own profile.

        if (OwnName.Length > 0

            && Mathf.Abs(LocalAvatar.Position.X - at.X) <= 16f

            && Mathf.Abs(LocalAvatar.Position.Y - at.Y) <= 20f)

        {

            Net.Send(new ProfileRequest(OwnName));

            Hud.ShowPlayerPanel(OwnName, OwnRole, self: true, ownsWorld: false);

            return;

        }

        if (Locks.LockAt(tile) is not null)

        {

            // The lock is checked before any tile behaviour, so a locked object's own panel is
            // never opened by the wrench.
            RequestLockInfo(tile);                      // the server says; LockInfo arrives

            return;

        }

        // A practice dummy starts a practice surgery.

        if (Items?.Get(Mirror.Grid.Get(tile)) is { SurgeryDummy: true })

        {

            Net.Send(new SurgeryPractice((ushort)tile.X, (ushort)tile.Y));

            return;

        }

        // Texts: a label shows its name, a note its text, anything else

        // that carries text opens the editor.

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Text: TileTextKind.Monitor } labelled)

        {

            Hud.Flash(labelled.Name);

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Text: TileTextKind.Trophy } noted)

        {

            // A note with no stored text shows the item's name instead.
            Hud.Flash(TileTexts.GetValueOrDefault(tile) ?? noted.Name);

            return;

        }

        // Monitor and Trophy were handled above, and ItemRain has its own panel below, so this opens
        // the editor for every other text kind.
        if (Items?.Get(Mirror.Grid.Get(tile)) is { } texted

            && texted.Text is not (TileTextKind.None or TileTextKind.ItemRain))

        {

            Hud.ShowTextEditor((ushort)tile.X, (ushort)tile.Y, texted.Text,

                               TileTexts.GetValueOrDefault(tile, ""), texted.Portal);

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { NoticeBoard: true })

        {

            Hud.AskedForBoard((ushort)tile.X, (ushort)tile.Y);

            Net.Send(new BoardOpen((ushort)tile.X, (ushort)tile.Y));

            return;

        }

        // A variant of another item is toggled like a gate.
        if (Items?.Get(Mirror.Grid.Get(tile)) is { } gated && (gated.Gate is not null || gated.VariantOf is not null))

        {

            Net.Send(new GateToggle((ushort)tile.X, (ushort)tile.Y));

            Sounds.PlayAt("lock", TileCentre(tile), 0f, 0.08f);

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Text: TileTextKind.ItemRain } rain)

        {

            Hud.ShowItemRain(tile.X, tile.Y, TileTexts.GetValueOrDefault(tile), rain.Id);

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Weather: not null })

        {

            Net.Send(new WeatherToggle((ushort)tile.X, (ushort)tile.Y));

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Fishport: true })

        {

            Hud.ShowTank((ushort)tile.X, (ushort)tile.Y, FishTanks?.FishAt(tile) ?? Array.Empty<WireFish>());

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { Display: true })

        {

            Hud.ShowDisplay((ushort)tile.X, (ushort)tile.Y, Displays?.At(tile),

                            OwnWorld || Hud.OwnRole >= StaffRole.Moderator);

            return;

        }

        if (Items?.Get(Mirror.Grid.Get(tile)) is { BellTower: true })

        {

            Net.Send(new BellTowerInfo((ushort)tile.X, (ushort)tile.Y));

            return;

        }

        if (Vending?.At(tile) is not null)

        {

            Net.Send(new VendInfoRequest((ushort)tile.X, (ushort)tile.Y));

            return;

        }

        // Nothing to open: say what is there.

        string? what = Trees.Has(tile)

            ? Mirror.Grid.Get(tile) ?? "tree"

            : Mirror.Grid.Get(tile) ?? Mirror.Grid.GetBackground(tile);

        // A tree is named by its stage, never by the item at its tile; what is used only for
        // non-tree tiles.
        if (Trees.Has(tile))

        {

            Hud.Flash(Trees.StageAt(tile).GetValueOrDefault() == TreeStage.Mature

                ? "A grown tree — punch it to harvest." : "A growing tree.");

            return;

        }

        if (what is not null) Hud.Flash(Items?.Get(what)?.Name ?? what);

    }



    /// <summary>Asks the server about the lock at <paramref name="tile"/>; the answer arrives as LockInfo.</summary>

    public void RequestLockInfo(TileCoord tile)

    {

        // Recording the tile marks this answer as asked for; ShowLockInfo shows only a reply for
        // this exact tile.
        _lockAsked = tile;

        Net.Send(new LockInfoRequest((ushort)tile.X, (ushort)tile.Y));

    }



    /// <summary>

    /// What the server said about the lock. It is shown only if it was

    /// asked for, or if the panel is already open for exactly this lock

    /// (re-asked, still answering). Unasked arrivals are dropped.

    /// </summary>

    public void ShowLockInfo(LockInfo info)

    {

        bool answersAPanel = Hud.LockPanelVisible && Hud.ShownLock is { } shown

                             && shown.X == info.X && shown.Y == info.Y;

        // A reply is shown if it matches the last question or the panel already open on that lock;
        // anything else is dropped.
        if (_lockAsked != new TileCoord(info.X, info.Y) && !answersAPanel) return;

        // The question is answered once; a second reply for the same tile only shows if its panel
        // is still open.
        _lockAsked = null;

        Hud.ShowLock(info);

    }



    /// <summary>

    /// Tells the server to drop <paramref name="quantity"/> of whatever is

    /// in <paramref name="slot"/>; it checks the stack is really there.

    /// </summary>

    public void RequestDrop(int slot, int quantity)

    {

        // Only an empty slot is filtered here; quantity and stack contents are left to the server.
        if (Inventory[slot] is null) return;            // the bar redraws next frame; nothing was decided here

        Net.Send(new DropItemRequest((byte)slot, (ushort)quantity));

    }



    public int? ServerHotbarIndex { get; private set; }



    /// <summary>The camera's current zoom, or 1 when there is no camera.</summary>

    public float Zoom => LocalAvatar.Camera?.Zoom.X ?? 1f;



    /// <summary>

    /// Somebody in this shared world is gone: their ghost where they

    /// fell, and the player popping back in where the world puts them

    /// back.

    /// </summary>

    public void ShowDeath(PlayerAvatar? back, Vector2 fellAt)

    {

        DeathGhost.Spawn(this, Assets, fellAt);

        Sounds.PlayAt("death", fellAt, 0f, 0.08f);

        if (back is not null)

        {

            back.PopIn();

            Effects.Respawn(back.Position);

        }

    }



    /// <summary>

    /// One notch of the zoom levels under the wheel — the ones the

    /// settings name — and the choice is saved.

    /// </summary>

    public void ZoomStep(int direction)

    {

        var levels = ClientSettings.ZoomLevels;

        int at = Array.IndexOf(levels, Settings.Zoom);

        // A zoom not on the list restarts from the 1× notch, so one step moves from there; the
        // index is clamped to the list's ends.
        int target = Mathf.Clamp((at < 0 ? Array.IndexOf(levels, 1f) : at) + direction, 0, levels.Length - 1);

        // At either end the clamp returns the same level, and nothing is saved.
        if (levels[target] == Settings.Zoom) return;        // already all the way out/in

        SetZoom(levels[target]);

        Settings.Zoom = levels[target];

        Settings.Save();

    }



    /// <summary>

    /// Sets the camera zoom, except that the lens may only pull back as

    /// far as keeps no more than <see cref="MostWorldShown"/> on screen;

    /// it is set again whenever the window resizes.

    /// </summary>

    private void SetZoom(float zoom)

    {

        var cam = LocalAvatar.Camera;

        if (cam is null) return;

        var screen = GetViewportRect().Size;

        // fit is the smallest zoom that shows at most MostWorldShown: a 1920-wide screen and a
        // 1280-wide limit give 1.5, so a saved 1× is shown at 1.5.
        float fit = Mathf.Max(screen.X / MostWorldShown.X, screen.Y / MostWorldShown.Y);

        // The saved setting keeps the asked zoom, not the raised one, so widening the window again
        // lets the lens pull back.
        float level = Mathf.Max(zoom, fit);

        cam.Zoom = new Vector2(level, level);

        PlayerAvatar.CameraZoom = level;                    // name sizes hold steady

        // The resize handler is hooked only once; a second hook would run SetZoom twice per
        // resize.
        if (!_zoomFollowsWindow)

        {

            // and keeps holding once the window does: resizing is asking

            // the same question again against a different screen.

            _zoomFollowsWindow = true;

            GetViewport().SizeChanged += () => SetZoom(Settings.Zoom);

        }

    }



    /// <summary>Shows or hides the wrench marks while the wrench is the tool in hand.</summary>

    private void UpdateWrenchMarks()

    {

        bool wrench = Hud.Tool == Hud.HandTool.Wrench;

        // Turning the marks on is repeated every call, so new players and locks get them; turning
        // them off happens only once.
        if (wrench == _wrenchMarks && !wrench) return;

        _wrenchMarks = wrench;

        Remotes?.ShowWrenchMarks(wrench);

        Locks?.ShowWrench(wrench);

    }



    /// <summary>Tiles bedrock under the bottom of the world, behind everything else.</summary>

    private void AddBedrockBelow(WorldDimensions dims)

    {

        var bedrock = Assets.GetSprite("block.bedrock");

        if (bedrock is null) return;

        var below = new TextureRect

        {

            Name = "BedrockBelow",

            Texture = bedrock,

            StretchMode = TextureRect.StretchModeEnum.Tile,

            Position = new Vector2(0f, _worldBottom),

            Size = new Vector2(dims.Width * 32, 768f),

            MouseFilter = Control.MouseFilterEnum.Ignore,

            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,

        };

        // Visibility layer 2 decides which cameras and viewports draw this strip.
        below.VisibilityLayer = 2;

        AddChild(below);

        // Moved to child index 0, the bedrock is drawn before, and so behind, every other child.
        MoveChild(below, 0);

    }



    /// <summary>

    /// Asks the server to sort the bag when auto-sort is on and the bag

    /// may be out of order — at most once a second, never mid-trade or

    /// mid-drag, and only if sorting would actually move something.

    /// </summary>

    private void KeepBagSorted()

    {

        // The flag is only cleared once every check passes, so a bag skipped mid-drag or mid-trade
        // is checked again later.
        if (!_bagMaybeUnsorted || !AutoSortBag || Net is null || Items is null || Hud.Trade is not null

            || GetViewport().GuiIsDragging() || Time.GetTicksMsec() - _sortAskedMs < 1000)

            return;

        _bagMaybeUnsorted = false;

        // The sort is planned on a copy built from the current slots, so the shown bag is never
        // rearranged here.
        var bag = new Inventory(Items);

        try

        {

            // The copy grows to the HUD's slot count so slots past its default capacity are copied
            // too.
            if (Hud.BagSlots > bag.Capacity) bag.Grow(Hud.BagSlots);

            var stacks = new List<SlotChange>();

            for (int slot = 0; slot < bag.Capacity; slot++)

            {

                if (Inventory[slot] is { } stack)

                    stacks.Add(new SlotChange(slot, stack));

            }

            bag.Load(stacks);

        }

        catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException)

        {

            // The flag is already cleared, so a bag that fails to load is not tried again until it
            // is marked unsorted once more.
            return;                                         // a bag that can't be rebuilt here is left alone

        }

        // No request is sent unless the plan would move at least one stack.
        if (bag.PlanSort(Talvizo.Core.Items.Inventory.HotbarSlots).Count == 0) return;

        _sortAskedMs = Time.GetTicksMsec();

        Net.Send(new SortInventoryRequest());

    }



    /// <summary>

    /// Shifts the camera so the world is framed above the inventory, and

    /// lets it scroll far enough down that the world's bottom clears the

    /// hotbar.

    /// </summary>

    private void FollowInventory()

    {

        var cam = LocalAvatar?.Camera;

        // _worldBottom stays 0 until a world is loaded; there is nothing to frame before then.
        if (cam is null || _worldBottom == 0) return;

        float zoom = cam.Zoom.Y;

        // HUD sizes are in screen pixels; dividing by zoom turns them into world units: a 200 px
        // inventory at 2× covers 100 world px.
        float covered = Hud.InventoryCover / zoom;

        float belowBar = Mathf.Max(0f, GetViewport().GetVisibleRect().Size.Y - Hud.HotbarRect.Position.Y) / zoom;

        cam.Offset = Vector2.Zero;

        // Moving the camera down by half the covered height centres the world in the space above
        // the inventory.
        cam.Position = new Vector2(0f, covered / 2f);

        // The limit is rounded up so a fraction of a pixel below the hotbar never hides the bottom
        // row.
        cam.LimitBottom = _worldBottom + (int)MathF.Ceiling(belowBar);

    }



    private void Smack(Vector2 at)

    {

        Sounds.PlayAt("slap", at, 0f, 0.1f);

        Effects.Slap(at);

    }



    /// <summary>Whether the bag (or the gem purse) can take <paramref name="quantity"/> more of an item.</summary>

    private bool HaveRoomFor(string itemId, int quantity)

    {

        // Gems are summed as long so a total past int's range can't overflow before it is checked
        // against the cap.
        if (itemId == "currency.gem") return (long)Hud.Gems + quantity <= Gems.MaxBalance;

        var item = Items?.Get(itemId);

        return item is not null && Inventory.RoomFor(item, Hud.BagSlots) >= quantity;

    }



    private bool TouchingOurBody(Vector2 at)

    {

        var me = Controller.State;

        var movement = Controller.Movement;

        // The avatar's half size plus a 14 px margin: with a half width of 10, anything under 24
        // px sideways counts as touching.
        return Mathf.Abs(at.X - me.X) < movement.HalfWidth + 8f + 6f

               && Mathf.Abs(at.Y - me.Y) < movement.HalfHeight + 8f + 6f;

    }



    private static Vector2 TileCentre(TileCoord tile) => new(tile.X * 32 + 16f, tile.Y * 32 + 16f);



    /// <summary>

    /// The part of the world the camera shows; everything, when there is

    /// no camera in the tree yet.

    /// </summary>

    public Rect2 VisibleWorldRect()

    {

        var cam = LocalAvatar?.Camera;

        // The huge rectangle makes every visibility test pass until a camera is in the tree.
        if (cam is null || !cam.IsInsideTree())

            return new Rect2(-1e9f, -1e9f, 2e9f, 2e9f);

        // Viewport pixels divided by zoom gives world units: a 1920×1080 screen at 2× shows
        // 960×540.
        var size = GetViewportRect().Size / cam.Zoom;

        return new Rect2(cam.GetScreenCenterPosition() - size / 2f, size);

    }

}
