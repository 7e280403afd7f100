/*
 * Keeps per-run state for the world scene and a long run of one-line helpers that turn player
 * actions into protocol messages sent through Net, or look up item definitions in the Items
 * catalog. Most senders narrow int arguments to byte or ushort casts to fit the message
 * constructors. The item lookups use null-conditional chains, so a null catalog or an unknown id
 * gives false or null. NoticeJump compares the controller state with flags it saved on its
 * previous call, so it only works when called again with each new state.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Talvizo.Client.Diagnostics.GameReports;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
using Key = Godot.Key;

namespace Talvizo.Client;

/// <summary>The world scene: the tile grid and your avatar.</summary>
public partial class ClientWorld : Node2D
{
    /// <summary>The options this run was started with.</summary>
    public Talvizo.Core.Boot.LaunchOptions Options { get; set; } = Talvizo.Core.Boot.LaunchOptions.Default;

    /// <summary>Chunks already requested this run, so one lost in transit is asked for again but requesting every frame is not.</summary>
    private readonly Dictionary<ChunkCoord, ulong> _lastChunkRequestMs = new();

    /// <summary>
    /// Strings in this set are compared ordinally, so lookups are case-sensitive and do not depend
    /// on culture.
    /// </summary>
    private HashSet<string> _inFront = new(StringComparer.Ordinal);
    public ClientInventoryMirror Inventory { get; } = new();

    /// <summary>Which items can block movement, so walking into a wall stops the player.</summary>
    public BlockProperties BlockProperties { get; private set; } = BlockProperties.Default;
    /// <summary>
    /// Starting at true means the first state seen off the floor, rising with jump held, already
    /// counts as a jump.
    /// </summary>
    private bool _wasOnFloor = true;
    /// <summary>The writing on blocks, by tile.</summary>
    public Dictionary<TileCoord, string> TileTexts { get; } = new();
    /// <summary>Our own name, once we know it.</summary>
    public string OwnName { get; private set; } = "";
    private string _worldWeather = "";

    /// <summary>Samples frame times for game reports.</summary>
    private readonly FrameSampler _frames = new();
    private readonly NetSampler _net = new();

    /// <summary>Whether the bag is sorted automatically.</summary>
    public bool AutoSortBag { get; set; } = true;
    /// <summary>
    /// The cooldown's milliseconds are truncated to a whole number before 20 is added; a cooldown
    /// of 250.7 ms gives an interval of 270 ms.
    /// </summary>
    private static readonly ulong HitIntervalMs = (ulong)SharedRules.HitCooldown.TotalMilliseconds + 20;
    private static readonly Vector2 MostWorldShown = new(1280, 720);
    /// <summary>
    /// Truncated to whole milliseconds like the hit interval, with no extra margin added.
    /// </summary>
    private static readonly ulong DecayMs = (ulong)SharedRules.DamageDecay.TotalMilliseconds;

    // What the world looks like if our last predictions are the truth.
    private readonly Dictionary<TileCoord, Guess> _guesses = new();
    /// <summary>
    /// For each tile, a hit count paired with a millisecond timestamp.
    /// </summary>
    private readonly Dictionary<TileCoord, (int Hits, ulong AtMs)> _serverHits = new();
    private readonly HashSet<TileCoord> _goneFront = new();
    private readonly HashSet<TileCoord> _goneBack = new();
    /// <summary>
    /// Both camera getters return the local avatar's camera, or null while there is no local
    /// avatar.
    /// </summary>
    private Camera2D? GetCamera() => LocalAvatar?.Camera;
    private Camera2D? GetCameraForUi() => LocalAvatar?.Camera;
    private void PlaySound(string id) => Sounds.Play(id, 0f, 0f);
    private void RequestLeave() => LeaveRequested?.Invoke();
    private void RequestLogOut() => LogOutRequested?.Invoke();
    private bool ItemHidesLegs(string id) => Items?.Get(id)?.Wear?.HidesLegs == true;
    private bool ItemHoldsStill(string id) => Items?.Get(id)?.Wear?.HoldsStill == true;
    private bool ItemHasEyeLightning(string id) => Items?.Get(id)?.Wear?.EyeLightning == true;
    /// <summary>
    /// A null title becomes the empty string, while the other three values are passed through as
    /// the avatar shows them.
    /// </summary>
    private (System.Collections.Generic.IReadOnlyList<string>, string, string, string) LocalLook() => (LocalAvatar.WornShown, LocalAvatar.SkinToneShown, LocalAvatar.ScarShown, LocalAvatar.TitleIdShown ?? "");
    /// <summary>
    /// Takes the front item currently shown at the tile, then runs it through the same filters used
    /// for the other grids.
    /// </summary>
    private string FrontBehindPlayers(TileCoord c) => BehindPlayers(FrontShown(c));
    private string FrontInFrontOfPlayers(TileCoord c) => InFrontOfPlayers(FrontShown(c));
    /// <summary>
    /// With no mirror, both lookups return null instead of reading a grid.
    /// </summary>
    private string MirrorBackgroundAt(TileCoord c) => Mirror?.Grid.GetBackground(c);
    private string MirrorFrontAt(TileCoord c) => Mirror?.Grid.Get(c);
    /// <summary>
    /// False when there is no mirror, and also when the coordinate lies outside the mirror grid's
    /// dimensions.
    /// </summary>
    private bool IsInMirror(TileCoord c) => Mirror != null && Mirror.Grid.Dimensions.Contains(c);
    private void SendTankTake(TankTake take) => Net.Send(take);
    private string SeedGrows(string seed) => Items?.Get(seed)?.Grows;
    /// <summary>
    /// Gems are called "gems"; other items use their catalog name, or the raw id if there is none.
    /// When nothing fit and the HUD reports a full bag, the message is "Your bag is full!", but
    /// gems never get that message. When nothing fit otherwise, it says no more can be carried, and
    /// a partial fit gets the "Not all" message. For example, gems with nothing fitting always read
    /// "You can't carry any more gems." even with a full bag.
    /// </summary>
    private void FlashBagFull(string itemId, bool nothing) { string what = itemId == "currency.gem" ? "gems" : Items?.Get(itemId)?.Name ?? itemId; Hud.Flash(nothing && itemId != "currency.gem" && Hud.BagFull ? "Your bag is full!" : nothing ? $"You can't carry any more {what}." : $"Not all of the {what} fits in your bag."); }
    private Godot.Color RainColourOf(string id) => Talvizo.Client.Presentation.SkyScene.RainColour(Assets.GetSprite(id));
    /// <summary>
    /// A negative slot is sent as byte.MaxValue, so -1 goes out as 255.
    /// </summary>
    private void SendItemRain(int x, int y, int slot, int fall, int spin) => Net.Send(new ItemRainSet((ushort)x, (ushort)y, slot < 0 ? byte.MaxValue : (byte)slot, (byte)fall, (byte)spin));
    private void SendWeatherToggle(int x, int y) => Net.Send(new WeatherToggle((ushort)x, (ushort)y));
    /// <summary>
    /// Our own player id maps to the local avatar, and any other id is looked up among the remotes.
    /// The result is null if Remotes is null.
    /// </summary>
    private PlayerAvatar? AvatarById(uint id) => id == Joined.YourPlayerId ? LocalAvatar : Remotes?.AvatarOf(id);
    private void OnPlayerJoined(string name) { Sounds.Play("join", -3f, 0.08f); Hud.AddJoined(name); }
    private void OnPlayerLeft(string name, Godot.Vector2 at) { Effects.Whoosh(at); Sounds.PlayAt("woosh", at, 0f, 0.08f); Hud.AddLeft(name); }
    private string OfflineBehindPlayers(TileCoord c) => BehindPlayers(Offline.Grid.Get(c));
    private string OfflineInFrontOfPlayers(TileCoord c) => InFrontOfPlayers(Offline.Grid.Get(c));
    private void PlaySoundAt(string id, Godot.Vector2 at) => Sounds.PlayAt(id, at, 0f, 0.08f);
    /// <summary>
    /// When connected to a mirror, the shown front layer is used, which includes predictions;
    /// without one, the offline grid is read.
    /// </summary>
    private ItemDefinition? ItemAt(TileCoord t) => Items?.Get(Mirror != null ? FrontShown(t) : Offline.Grid.Get(t));
    private string TileTextAt(TileCoord t) => TileTexts.GetValueOrDefault(t);
    private Godot.Vector2? LocalPosition() => LocalAvatar?.Position;
    private void PaintTile(TileCoord c, string id) => Renderer.SetTile(c, BehindPlayers(id));
    private void DropFromSlot(int slot, int quantity) => RequestDrop(slot, quantity);
    private void RecycleFromSlot(int slot, int quantity) => Net.Send(new RecycleRequest((byte)slot, (ushort)quantity));
    /// <summary>
    /// Only a known item flagged StaysInBag is held back, so an unknown id, or a missing catalog,
    /// is allowed to leave the bag.
    /// </summary>
    private bool CanLeaveBag(string id) { var d = Items?.Get(id); return !(d != null && d.StaysInBag); }
    /// <summary>
    /// The click plays straight away, before any reply to the selection request.
    /// </summary>
    private void SelectHotbar(int index) { Sounds.Play("click", -6f, 0f); Net.Send(new HotbarSelectRequest((byte)index)); }
    private void PlayHurt() => Sounds.Play("hurt", 0f, 0.08f);
    /// <summary>
    /// Plays the jump sound when the body leaves the floor rising or spends its air jump with jump held;
    /// a body thrown upward by a punch makes none. A landing makes the next rise off the floor a jump again.
    /// </summary>
    private void NoticeJump()
    {
        // The null-forgiving operator assumes a controller exists whenever this is called.
        var s = Controller!.State;
        // Because && binds tighter than ||, the sound needs upward speed (negative Vy) and jump
        // held, plus one of two changes since the last call: leaving the floor, or the air jump
        // becoming used. For example, a state that was on the floor and is now off it, with Vy at
        // -300 and jump held, plays the sound. A punch upward without jump held plays none.
        if (s.Vy < 0 && s.JumpHeld && (_wasOnFloor && !s.OnFloor || s.AirJumpUsed && !_wasAirJumpUsed)) Sounds.Play("jump", 0f, 0.08f);
        (_wasOnFloor, _wasAirJumpUsed) = (s.OnFloor, s.AirJumpUsed);
    }
    /// <summary>
    /// Both slot indexes go out as bytes and the quantity as a ushort, the same narrowing used by
    /// the drop and recycle senders.
    /// </summary>
    private void SendMoveStack(int from, int to, int quantity) => Net.Send(new MoveStackRequest((byte)from, (byte)to, (ushort)quantity));
    private void SendEquip(int slot) => Net.Send(new EquipRequest((byte)slot));
    private void HandInErrand() => Net.Send(new ErrandHandInRequest());
    private void RequestProgress() => Net.Send(new ProgressRequest());
    private void RequestPaths() => Net.Send(new PathsRequest());
    private void FollowPath(string id) => Net.Send(new PathFollow(id));
    private void ClaimPath() => Net.Send(new PathClaim());
    private void SendCustomize(string tone, string scar, string title) => Net.Send(new CustomizeRequest(tone, scar, title));
    /// <summary>
    /// Nothing is sent until our name is known, because an empty OwnName skips the request.
    /// </summary>
    private void RequestOwnProfile() { if (OwnName.Length > 0) Net.Send(new ProfileRequest(OwnName)); }
    private void SendStaffCommand(StaffCommandRequest request) => Net.Send(request);
    private void GiveStaff(string name) => Net.Send(new StaffCommandRequest(StaffCommand.Event, "", 0, name));
    private void SendFriendRequest(string name) => Net.Send(new FriendRequest(name));
    private void RespondToFriend(string name, bool accept) => Net.Send(new FriendRespond(name, accept));
    private void RemoveFriend(string name) => Net.Send(new FriendRemove(name));
    private void RequestFriendsList() => Net.Send(new FriendsListRequest());
    private void ShareLocation(bool share) => Net.Send(new SetLocationSharing(share));
    private void JoinOtherWorld(string world) => JoinElsewhere?.Invoke(world);
    private bool IsWearableItem(string id) => Items?.Get(id)?.Kind == ItemKind.Wearable;
    private bool IsLegendary(string id) => Items?.Get(id)?.Legendary == true;
    private string? ItemGrows(string id) => Items?.Get(id)?.Grows;
    /// <summary>
    /// Returns one of three answers. It is true when the tier above has a Worth and the held amount
    /// is at least that Worth's Count. Otherwise it is false when the item itself has a Worth, and
    /// null when neither applies. For example, with a Count of 100 above, holding 100 gives true,
    /// while holding 99 of an item with a Worth gives false.
    /// </summary>
    private bool? CanTierUp(string id, int held) { var tier = Items?.TierAbove(id); if (tier?.Worth != null && held >= tier.Worth.Count) return true; return Items?.Get(id)?.Worth != null ? false : null; }
    private void ConvertLock(int slot, bool up) => Net.Send(new LockConvert((byte)slot, up));
    private void RequestTrade(string name) => Net.Send(new TradeRequest(name));
    private void RespondToTrade(string name, bool accept) => Net.Send(new TradeRespond(name, accept));
    private void OfferTrade(System.Collections.Generic.IReadOnlyList<Talvizo.Core.Protocol.WireTradeSlot> slots) => Net.Send(new TradeOffer(slots));
    private void AcceptTrade(uint revision) => Net.Send(new TradeAccept(revision));
    private void ConfirmTrade(uint revision) => Net.Send(new TradeConfirm(revision));
    private void CancelTrade() => Net.Send(new TradeCancel());
    private void SendVendStock(VendStock m) => Net.Send(m);
    private void SendVendWithdraw(VendWithdraw m) => Net.Send(m);
    private void SendVendSetPrice(VendSetPrice m) => Net.Send(m);
    private void SendVendCollect(VendCollect m) => Net.Send(m);
    private void SendVendBuy(VendBuy m) => Net.Send(m);
    private void SendClientMessage(Talvizo.Core.Protocol.IClientMessage m) => Net.Send(m);
    private void SendCreativePick(CreativePick m) => Net.Send(m);
    private void SendTileText(Talvizo.Core.Protocol.TileTextSet m) => Net.Send(m);
    private void SendPanelMessage(Talvizo.Core.Protocol.IClientMessage m) => Net.Send(m);
    /// <summary>
    /// The Guid picks out which access offer is being accepted or declined.
    /// </summary>
    private void RespondToAccess(System.Guid offer, bool accept) => Net.Send(new Talvizo.Core.Protocol.AccessRespond(offer, accept));
    private void RequestRespawn() => Net.Send(new Talvizo.Core.Protocol.RespawnRequest());
    private void SendBugReport(Talvizo.Core.Protocol.BugKind kind, string what, string steps, string when) => Net.Send(new Talvizo.Core.Protocol.BugReportRequest(kind, what, steps, when));
    private void PutOnDisplay(DisplayPut m) => Net.Send(m);
    private void TakeFromDisplay(DisplayTake m) => Net.Send(m);
    private void BuyFromStore(string offer) => Net.Send(new StoreBuyRequest(offer));
    private void SendChat(string text) => Net.Send(new ChatSendRequest(text));
    private void SendPrivateMessage(string to, string text) => Net.Send(new PrivateMessageRequest(to, text));
}
