using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
namespace Talvizo.Client;

/// <summary>
/// The playable scene, shared by the online and offline flows. In online mode it renders a
/// reconstructed server world from the opening snapshot plus block updates, and tracks the remote
/// players; in offline mode it generates its own world and has nobody else in it.
/// </summary>
public partial class ClientWorld : Node2D
{
    public override void _Ready()
    {
        // Two tile instances must never share one grid (src/docs/world-generation.md section 8.1):
        // the back and front layers live in two child renderers, each with its own grid.
        Background = GetNode<WorldRenderer>("BackgroundRenderer");
        Renderer = GetNode<WorldRenderer>("WorldRenderer");
        Hud = GetNode<Hud>("Hud");

        // Loading assets and item rules can throw InvalidOperationException. The catch logs it,
        // quits with exit code 1 and returns, so nothing below ever runs against a null Assets or
        // Items.
        try
        {
            Assets = AssetRegistry.LoadDefault();
            Items = LoadItems();
            Hud.ItemRules = Items;                         // for seed-tile lookups when placing
            Hud.StoreTheme = Hud.StoreThemeFor(DateTime.Now, false);
            BlockProperties = Items.ToBlockProperties();
        }
        catch (InvalidOperationException exception)
        {
            GD.PushError(exception.Message);
            GetTree().Quit(1);
            // Quit is only requested here, so this return is what stops the rest of _Ready from
            // running in the meantime.
            return;
        }

        Sky = new SkyView { Name = "Sky" };
        AddChild(Sky);
        Sky.Initialize(Assets, () => LocalAvatar?.Camera);
        // Above the mid-ground, below the avatars: the flakes hang over the world, so the
        // mid-ground's slate never sits between the tile rows and this narrow pass - but the
        // players are outliers in the pool and stand in front of what they walk over.
        FrontSnow = new FrontSnow { Name = "FrontSnow" };
        AddChild(FrontSnow);
        FrontSnow.Initialize(() => LocalAvatar?.Camera);
        Background.Initialize(Assets);
        Renderer.Initialize(Assets);
        FrontLayer = new WorldRenderer { Name = "FrontRenderer", ZIndex = FrontLayerZ };
        AddChild(FrontLayer);
        FrontLayer.Initialize(Assets);

        // The world comes up in the state it was left in. Set before the snapshot arrives - the
        // clear colour is a RenderingServer call, not a node, so nothing waits for the tiles.
        if (Net is not null && _lastSeason is { } last)
        {
            // One chained assignment, so the back, middle and front renderers can never start in
            // different seasons.
            Renderer.Season = FrontLayer.Season = Background.Season = last;
            if (Displays is not null) Displays.Season = last;
            Hud.SetSeason(last);
            if (last == "winter") ShowSky("winter_day");
        }
        // Built once, after Items has loaded. Ordinal comparison means an id only counts as a
        // front tile when it matches exactly, case included.
        _inFront = Items.Items.Where(d => d.Front).Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        Hud.SetAssets(Assets);
        // Loaded even online - and before SetZoom, which the Ctrl+= and Ctrl+- bindings call -
        // so the zoom the player left with is the zoom this world comes up in.
        Settings ??= ClientSettings.Load("user://settings.cfg");
        // The world's sound, and the third of the client's answers to an event.
        Sounds = new SoundPlayer { Name = "Sounds", Hearing = VisibleWorldRect };
        AddChild(Sounds);
        // Above the front layer, behind the player: the puffs hatch a cell away from the tool,
        // off the player's sprite - and the seed bundle flies there, so a puff over the player
        // hides what the fling is saying about the reach.
        Effects = new EffectsView { Name = "Effects", ZIndex = 1576 };
        AddChild(Effects);
        Effects.Initialize(Assets);
        // Celebration sounds are played with the same two arguments, 0 and 0, every time, however
        // the celebration was triggered.
        Hud.Celebration.SoundWanted += id => Sounds.Play(id, 0, 0);
        Hud.AttachMenu(Settings);
        // After AttachMenu, which builds the screen: this is a write into the settings tab, and
        // the tab has to exist before a thing is written into it. UseChatHistory loads the file
        // it is then handed - the account's, which beat the machine's, which beat the world's.
        if (ChatHistory is not null) Hud.UseChatHistory(ChatHistory);
        Hud.LeaveRequested += () => LeaveRequested?.Invoke();
        Hud.LogOutRequested += () => LogOutRequested?.Invoke();
        // The avatar draws each player from the loaded item definitions: whether a piece wears over
        // the legs is its <c>wear.hidesLegs</c> flag, not a list of names written into the client.
        PlayerAvatar.HidesLegsOf = id => Items?.Get(id)?.Wear?.HidesLegs == true;
        PlayerAvatar.HoldsStillOf = id => Items?.Get(id)?.Wear?.HoldsStill == true;
        PlayerAvatar.EyeLightningOf = id => Items?.Get(id)?.Wear?.EyeLightning == true;
        // A null title becomes an empty string, so the tuple handed to the HUD never carries a
        // null title.
        Hud.OwnLook = () => (LocalAvatar.WornShown, LocalAvatar.SkinToneShown, LocalAvatar.ScarShown, LocalAvatar.TitleIdShown ?? "");
        Hud.SlotOfItem = SlotOf;
        Hud.FlairOfItem = FlairOf;
        // The persistent rail belongs to whichever player is here. A logout tears this scene down and
        // builds a new one, and without this every login after the first would have no rail at all.
        WorldDimensions dimensions;
        if (Net is not null && Joined is not null)
        {
            dimensions = new WorldDimensions(Joined.Width, Joined.Height);
            Mirror = new ClientWorldMirror(dimensions);
            // The tiles arrive unshaped so the shape belongs to the flags, not the id - the same
            // reading the server and the Offline world's grid make (src/docs/world-generation.md
            // section 12).
            Mirror.Grid.Properties = BlockProperties;

            // The front layer is behind a switch that reads false at the item file, and every block
            // on it reads air on the render pass - exactly what the profile says.
            Renderer.Bind(dimensions, coord => BehindPlayers(FrontShown(coord)));
            FrontLayer.Bind(dimensions, coord => InFrontOfPlayers(FrontShown(coord)));
            Background.Bind(dimensions, BackShown);

            Spawn = new TileCoord(Joined.SpawnX, Joined.SpawnY);
            // The linger threshold (src/docs/DESIGN.md §5.1.16): the surface is the spawn row, not
            // the render centre (which is the world's geometric middle).
            Sky.SurfaceY = (Spawn.Y + 1) * 32;
            // Paired with the unsubscribe in _ExitTree. Without it, a torn-down scene would keep
            // receiving server messages.
            Net.MessageReceived += OnServerMessage;

            // Breaking progress draws above the tiles but below the avatars.
            Damage = new DamageOverlay { Name = "DamageOverlay", ZIndex = 1572 };
            AddChild(Damage);
            Locks = new LocksView { Name = "Locks" };
            AddChild(Locks);
            Vending = new VendingView { Name = "Vending" };
            AddChild(Vending);
            Vending.Initialize(Assets);
            // Under the avatars, alongside the locks - the one new draw children allowed, both of
            // them overlays over the grid - and after the vending overlay so a fish rests above
            // the cabinet base it stands on (fish_shop.md section 2.6).
            Displays = new DisplayView { Name = "Displays" };
            AddChild(Displays);
            Displays.Initialize(Assets);
            Displays.Season = Renderer.Season;      // the world as it stands, for a frame before the clock's
            // The fish parade over the mid-ground floor, one pass per visible tank: the frame
            // sheets are the species' own sizes cut to cells, which is why the size rows load
            // from the catalogue rather than cutting a spriteSheet (fish_tanks.md § 3.3).
            FishTanks = new FishTankView { Name = "FishTanks" };
            AddChild(FishTanks);
            // Clears move with the tank, above the backdrop wash and under the player - the
            // A-prefixed stratum openings place everything by.
            MoveChild(FishTanks, Renderer.GetIndex());
            FishTanks.Initialize(Assets, Items, LoadFishSizes(),
                c => Mirror?.Grid.GetBackground(c),
                c => Mirror?.Grid.Get(c),
                c => Mirror?.Grid.Dimensions.Contains(c) == true);
            Hud.TankTakeRequested += take => Net.Send(take);
            Trees = new TreesView { Name = "Trees" };
            AddChild(Trees);
            Trees.Initialize(Assets, seed => Items?.Get(seed)?.Grows);
            Drops = new DropsView { Name = "Drops" };
            AddChild(Drops);
            Drops.Initialize(Assets);
            Drops.Items = Items;
            Drops.HaveRoomFor = HaveRoomFor;
            Drops.Touching = TouchingOurBody;
            Drops.NoRoom += (itemId, nothing) =>
            {
                // Gems are named "gems" instead of by their item definition. An unknown id falls
                // back to the raw id.
                var name = itemId == "currency.gem" ? "gems" : Items?.Get(itemId)?.Name ?? itemId;
                // Three messages. A full bag says so, except for gems. Nothing taken gives "can't
                // carry any more". Anything else was a partial pickup.
                Hud.Flash(nothing && itemId != "currency.gem" && Hud.BagFull
                    ? "Your bag is full!"
                    : nothing ? $"You can't carry any more {name}." : $"Not all of the {name} fits in your bag.");
            };
            Snowballs = new SnowballsView { Name = "Snowballs", ZIndex = 1573 };
            AddChild(Snowballs);
            Snowballs.Initialize(Assets);
            // Standing in the water, with screen overlays - above the cast and the break overlay,
            // below the avatars (fishing.md section 4.5).
            Fishing = new FishingView { Name = "Fishing", ZIndex = 1572 };
            AddChild(Fishing);
            Remotes = new RemotePlayers { Name = "RemotePlayers" };
            AddChild(Remotes);
            // Entering or leaving the sandwiched band puts the front layer in the wrong slot;
            // this reorders it between the bands, so the band is nothing but who is inside it.
            Remotes.PlayersChanged += RestackPlayers;
            // The weather's own controls, wired where the two sides of the wire meet - the
            // spawn-point tool is the palette's, so its write path is this scene's HudPlaceTile.
            Hud.RainColourOf = id => SkyScene.RainColour(Assets.GetSprite(id));
            // The sprite works out where in its lookup region it sits, and says which slot and
            // what clock values this time - the world does not track either.
            Hud.ItemRainSaveRequested += (x, y, slot, fall, spin) =>
                Net.Send(new ItemRainSet((ushort)x, (ushort)y, slot < 0 ? ItemRainSet.KeepItem : (byte)slot, (byte)fall, (byte)spin));
            Hud.ItemRainToggleRequested += (x, y) => Net.Send(new WeatherToggle((ushort)x, (ushort)y));
            // The shared wire and whose id by-id broadcasts are filtered against, so a visitor is
            // redrawn at what it moves and its own conditions ride a frame late relative to it.
            Remotes.Initialize(Assets, Net, Joined.YourPlayerId, SlotOf, FlairOf);
            // The player's own id resolves to the local avatar and every other id to a remote one.
            // The remote lookup can yield null for a player who is not shown.
            Fishing.Initialize(Assets, id => id == Joined.YourPlayerId ? LocalAvatar : Remotes?.AvatarOf(id), Sounds);
            Remotes.PlayerJoined += name => { Sounds.Play("join", -3, 0.08f); Hud.AddJoined(name); };
            Remotes.PlayerLeft += (name, at) =>
            {
                Effects.Whoosh(at);
                Sounds.PlayAt("woosh", at);
                Hud.AddLeft(name);
            };
        }
        else
        {
            // A direct scene load without a session has nowhere to draw the world from.
            throw new InvalidOperationException("The player build has no offline test world.");
        }

        // Yard grass and the surface boundary live in the mid-ground, but the player's feet walk
        // on the front layer, so the collider has to know about that layer's tiles - and a
        // foreground generated at startup (the src/docs/DESIGN.md §4.5 test) does too.
        AddBelowWorld(dimensions);
        // Doors draw above the accessories, so a door a player stands behind hides them; and like
        // every scene that reads either grid, they learn of a block through the renderers' own
        // notifications rather than by polling them.
        Doors = new DoorsView { Name = "Doors", ZIndex = 1 };
        AddChild(Doors);
        Doors.Initialize(Assets, Items, cellAt: Mirror is not null ? FrontShown : Offline.Grid.Get,
            BodiesShown);
        Doors.SoundWanted += (id, at) => Sounds.PlayAt(id, at);
        Mannequins = new MannequinsView { Name = "Mannequins" };
        AddChild(Mannequins);
        MoveChild(Mannequins, Renderer.GetIndex());        // under the player, over the grid
        Mannequins.Initialize(Assets, SlotOf, t => Items?.Get(Mirror is not null ? FrontShown(t) : Offline.Grid.Get(t)));
        Monitors = new MonitorsView { Name = "Monitors", ZIndex = 1 };
        AddChild(Monitors);
        Monitors.Initialize(Assets, Items, cellAt: Mirror is not null ? FrontShown : Offline.Grid.Get,
            textAt: t => TileTexts.GetValueOrDefault(t), body: () => LocalAvatar?.Position);
        Sequences = new SequencesView { Name = "Sequences" };
        AddChild(Sequences);
        Sequences.Initialize(Assets.Catalog, cellAt: Mirror is not null ? FrontShown : Offline.Grid.Get,
            draw: (c, id) => Renderer.SetTile(c, BehindPlayers(id)));
        // Instantiated after the views above, so it sits later in the child order and draws over
        // any same-z sibling added before it.
        LocalAvatar = GD.Load<PackedScene>("res://scenes/player/PlayerAvatar.tscn").Instantiate<PlayerAvatar>();
        LocalAvatar.Name = "LocalAvatar";
        AddChild(LocalAvatar);
        LocalAvatar.Initialize(Assets);
        LocalAvatar.SeatBlockAt = SeatBlockAt;
        if (Remotes is not null) Remotes.SeatBlockAt = SeatBlockAt;
        LocalAvatar.AttachCamera(dimensions);
        // Everything below the bottom edge is bedrock, including space the camera can never reach.
        _worldBottom = dimensions.Height * 32;
        // A boot-only pass bakes the world's bottom in: the live-rebake no-ops on a frame
        // where every player is below the bottom edge.
        AddBedrockBelow(dimensions);
        // Must come after Settings is loaded above, or the zoom the player left with would not be
        // applied.
        SetZoom(Settings.Zoom);
        if (Locks is not null) Locks.WrenchIcon = Assets.GetSprite("tool.wrench");
        Hud.DropRequested += (slot, quantity) => RequestDrop(slot, quantity);
        Hud.RecycleRequested += (slot, quantity) => Net.Send(new RecycleRequest((byte)slot, (ushort)quantity));
        // The composite's saleable-item check. Not DroppableItemHere: a
        // SalesTax gem has an effective price, and a gem slot ships out through the currency
        // balance rather than the bag, which would take them all.
        Hud.CanRecycle = id => Items?.Get(id) is not { StaysInBag: true };
        AddDropShadow();
        Controller = new LocalPlayerController { Name = "LocalPlayerController" };
        AddChild(Controller);
        if (Mirror is not null)
        {
            Controller.InitializeOnline(LocalAvatar, Mirror, Spawn, Net!, Joined!.YourPlayerId);
            Controller.Corrected += _net.Corrected;
        }
        else Controller.InitializeOffline(LocalAvatar, Offline.Grid, Spawn, new Random());
        // No interpolation on the frame the scene is entered.
        LocalAvatar.ResetPhysicsInterpolation();
        if (Mirror is not null)
        {
            Hud.HotbarSelectionChanged += (index) =>
            {
                Sounds.Play("click", -6, 0);
                Net!.Send(new HotbarSelectRequest((byte)index));
            };
            Controller.Hurt += () => Sounds.Play("hurt");
            Hud.StackMoveRequested += (from, to, quantity) =>
                Net!.Send(new MoveStackRequest((byte)from, (byte)to, (ushort)quantity));
            Hud.EquipRequested += slot => Net!.Send(new EquipRequest((byte)slot));
            Hud.ErrandHandInRequested += () => Net!.Send(new ErrandHandInRequest());
            Hud.ProgressRequested += () => Net!.Send(new ProgressRequest());
            Hud.PathsRequested += () => Net!.Send(new PathsRequest());
            Hud.PathFollowRequested += id => Net!.Send(new PathFollow(id));
            Hud.PathClaimRequested += () => Net!.Send(new PathClaim());
            Hud.CustomizeSaved += (tone, scar, title) => Net!.Send(new CustomizeRequest(tone, scar, title));
            // Nothing is requested while the player's own name is still empty.
            Hud.OwnTotalsRequested += () => { if (OwnName.Length > 0) Net!.Send(new ProfileRequest(OwnName)); };
            Hud.StaffCommandRequested += request => Net!.Send(request);
            Hud.EventRequested += name => Net!.Send(new StaffCommandRequest(StaffCommand.Event, "", 0, name));
            Hud.FriendRequested += name => Net!.Send(new FriendRequest(name));
            Hud.FriendResponded += (name, accept) => Net!.Send(new FriendRespond(name, accept));
            Hud.FriendRemoved += name => Net!.Send(new FriendRemove(name));
            Hud.FriendsListRequested += () => Net!.Send(new FriendsListRequest());
            Hud.LocationSharingChanged += share => Net!.Send(new SetLocationSharing(share));
            Hud.JoinFriendRequested += world => JoinElsewhere?.Invoke(world);
            Hud.IsWearable = IsWearableItem;
            Hud.IsLegendary = id => Items?.Get(id)?.Legendary == true;
            Hud.GrowsOf = id => Items?.Get(id)?.Grows;
            // True when a tier above exists and enough is held to reach it, false when the item
            // has a worth but not enough is held, and null otherwise. For example, with a tier
            // above costing 100, holding 100 gives true and holding 99 gives false.
            Hud.ConvertDirection = (id, held) => Items?.TierAbove(id) is { Worth: { } above } up && held >= above.Count ? true
                : Items?.Get(id)?.Worth is not null ? false : null;
            // Held in hand, buys nothing (inventory_and_gambling.md, price spread).
            Hud.LockConvertRequested += (slot, up) => Net!.Send(new LockConvert((byte)slot, up));
            Hud.TradeAsked += name => Net!.Send(new TradeRequest(name));
            Hud.TradeAnswered += (name, accept) => Net!.Send(new TradeRespond(name, accept));
            Hud.TradeOfferChanged += slots => Net!.Send(new TradeOffer(slots));
            Hud.TradeAccepted += revision => Net!.Send(new TradeAccept(revision));
            Hud.TradeConfirmed += revision => Net!.Send(new TradeConfirm(revision));
            Hud.TradeCancelled += () => Net!.Send(new TradeCancel());
            Hud.VendStockRequested += m => Net!.Send(m);
            Hud.VendWithdrawRequested += m => Net!.Send(m);
            Hud.VendPriceRequested += m => Net!.Send(m);
            Hud.VendCollectRequested += m => Net!.Send(m);
            Hud.VendBuyRequested += m => Net!.Send(m);
            Hud.BellTowerRequested += m => Net!.Send(m);
            Hud.CreativePickRequested += m => Net!.Send(m);
            Hud.TileTextRequested += m => Net!.Send(m);
            Hud.BoardRequested += m => Net!.Send(m);
            Hud.AccessResponded += (offer, accept) => Net!.Send(new AccessRespond(offer, accept));
            Hud.RespawnRequested += () => Net!.Send(new RespawnRequest());
            Hud.BugReported += (kind, what, steps, when) => Net!.Send(new BugReportRequest(kind, what, steps, when));
            // The case tools - put, take, emote - one message each, same pattern as VendStock.
            Hud.DisplayPutRequested += m => Net!.Send(m);
            Hud.DisplayTakeRequested += m => Net!.Send(m);
            // Buy and equip are one message: the bag grows its piece and the case stocks its mount
            // after the charge, saying why in one line - the charge's refusals included.
            Hud.StoreBuyRequested += offer => Net!.Send(new StoreBuyRequest(offer));
            // `reply` in the prompt means "PM whoever pinged me" (chat_and_pings.md section 2.7).
            Hud.ChatSendRequested += text => Net!.Send(new ChatSendRequest(text));
            Hud.PrivateMessageRequested += (to, text) => Net!.Send(new PrivateMessageRequest(to, text));
            Hud.PlayerReportRequested += (who, why) => Net!.Send(new PlayerReportRequest(who, why));
            // The wheel - two keys, no argument (emotes.md). The animation the server relays back
            // goes through ShowEmote below, once, for the local avatar as for every other client.
            Hud.EmoteRequested += emote => Net!.Send(new EmoteRequest(emote));
            Hud.WorldNameItemUsed += use => Net!.Send(use);
            // The server writes the names; this is the client's copy of each book, for
            // the hotbar's labels and the UI item info panel.
            Hud.SetItemNames(id => Items?.Get(id)?.Name ?? id);
            // A buy-many seed can be bought over and over, so the store offers the four tiles;
            // everything else is already owned one by one, and buying it again is asking the
            // server to refuse.
            Hud.SetSoldOnce(id => Items?.Get(id)?.BuyMany != true);
            // Surgery's four tools and its card, from the item file's own entries rather than a
            // list written in the UI (surgery.md section 4.3) - the store theme's rule.
            if (Items is not null) Hud.SetSurgeryTools(Items);
            Hud.SurgeryToolRequested += tool => Net!.Send(new SurgeryUseTool(tool));
            Hud.SurgeryGiveUpRequested += () => Net!.Send(new SurgeryGiveUp());
            // The typing bubble is driven by the chat entry alone (chat_and_pings.md section 5.2):
            // the tell travels once per change, and whatever stops the typing - send, cancel,
            // leaving the world, the frame timeout - sends the clear.
            Hud.TypingChanged += typing =>
            {
                // The server is told first, then the player's own bubble is shown directly, so
                // each change is both sent and drawn locally.
                Net.Send(new ChatTyping(typing));
                LocalAvatar.ShowTyping(typing);
            };
            Hud.GlobalChatRequested += text => Net.Send(new GlobalChatRequest(text));
            Hud.LockAccessRequested += (x, y, op, name) => Net.Send(new LockAccessRequest((ushort)x, (ushort)y, op, name));
            Hud.LockReopenRequested += (x, y) => RequestLockInfo(new(x, y));
            Hud.BackpackUpgradeRequested += price => Net!.Send(new BackpackUpgradeRequest(price));
            Hud.PatronBuyRequested += price => Net!.Send(new PatronBuyRequest(price));
            Hud.LockPublicRequested += (x, y, on) => Net!.Send(new LockPublicRequest((ushort)x, (ushort)y, on));
            Hud.LockOnlyBlocksRequested += (x, y, on) => Net!.Send(new LockOnlyBlocksRequest((ushort)x, (ushort)y, on));
            // Sends the HUD's starting hotbar slot once, so the server's selection matches the HUD
            // before the player touches it.
            Net!.Send(new HotbarSelectRequest((byte)Hud.SelectedHotbarIndex));
        }

        // The Hud sits above every world child drawn so far, so a slot, the sidebar and the cursor
        // keep rendering over tiles and people (src/docs/DESIGN.md).
        MoveChild(Hud, -1);
    }

    public override void _ExitTree()
    {
        // Net can be null here, for example when _Ready quit early, so the unsubscribe is guarded.
        if (Net is not null) Net.MessageReceived -= OnServerMessage;
        // Freed without a key event (a `queue_free` from outside, this build's style), so a chat
        // that still had focus would leave the next world thinking movement was held.
        LocalPlayerController.InputHeld = false;
    }
    
}
