/*
 * Routes each message the server sends to the client's mirrored world, HUD, effects, sounds and
 * avatars. Arrival times for player snapshots and ping replies are recorded first, and then a
 * single switch picks the handler by message type. Chunk snapshots and tile changes go through the
 * mirror, whose result decides whether to redraw, count a duplicate or re-request a whole chunk.
 * Inventory deltas likewise fall back to asking for a full snapshot. Many cases compare a player
 * id with Joined's YourPlayerId to choose the local avatar over a remote one, and fields such as
 * _worldWeather, _lastGems, PendingTransfer and LastSystemText carry state from one message to a
 * later one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Shared.Content;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client;

/// <summary>Thin rendering and input edges around deterministic client state.</summary>
public partial class ClientWorld : Node2D
{
    /// <summary>
    /// Handles one message and returns nothing. The only early return is a malformed chunk
    /// snapshot, and a message type with no case below falls through the switch without effect.
    /// </summary>
    private void OnServerMessage(IServerMessage message)
    {
        // Neither PlayerSnapshot nor PingResponse has a case in the switch below, so recording
        // timing here is all this method does for them.
        if (message is PlayerSnapshot)
        {
            _lastSnapshotMs = Time.GetTicksMsec();
        }

        else if (message is PingResponse pong)
        {
            // The pong goes to _net together with its arrival time in engine milliseconds, read at
            // the moment the message is handled.
            _net.Answered(pong, Time.GetTicksMsec());
        }

        // Mirror is read once, so every case for this message works against the same mirror
        // instance.
        ClientWorldMirror mirror = Mirror;

        switch (message)
        {
            case ChunkSnapshot snapshot:
            {
                ChunkCoord coord = new(snapshot.ChunkX, snapshot.ChunkY);
                // A snapshot is rejected when its chunk lies outside the world's dimensions or its
                // data size differs from the chunk's bounds. For example, bounds 16 wide with data
                // 12 wide are refused before anything in the mirror is touched.
                if (!mirror.Dimensions.TryGetChunkBounds(coord, out TileRect bounds) || bounds.Width != snapshot.Data.Width || bounds.Height != snapshot.Data.Height)
                {
                    GD.PushWarning($"[world] ignoring malformed chunk snapshot {coord}");
                    return;
                }
                // Only a snapshot the mirror accepts is counted and redrawn. A false return leaves
                // the current drawing of those bounds in place.
                if (mirror.ApplySnapshot(coord, snapshot.Revision, snapshot.Data))
                {
                    ChunkSnapshotsApplied++;
                    RenderChunk(bounds);
                }
                break;
            }
            case TileChangeEvent change:
            {
                // Drops a few tile changes on purpose: the mirror falls behind, and the gap detection underneath
                // has to notice. Counted down by the receiver so it acts the way loss does.
                if (DropTileChangesForTesting > 0) { DropTileChangesForTesting--; break; }
                TileCoord coord = new(change.X, change.Y);
                // The old foreground and background tiles are read before the change is applied,
                // because afterwards the grid already holds the new tile. They feed the change
                // animation and the fish-tank check below.
                string? before = mirror.Grid.Get(coord);
                string? behind = mirror.Grid.GetBackground(coord);
                // The mirror weighs the change's chunk revision and answers Applied, Duplicate or
                // Gap. Each answer has its own branch in the switch that follows.
                DeltaResult result = mirror.ApplyTileChange(coord, change.Layer, change.TileId, change.ChunkRevision);
                switch (result)
                {
                    case DeltaResult.Applied:
                        DeltasApplied++;
                        // Our own swing already drew the hit: the break arriving now is that same act
                        // returning, and would guarantee a second block. Everyone else sees it here.
                        bool own = ConfirmBreak(coord, change.Layer, change.TileId);
                        if (change.Layer == TileLayer.Foreground)
                        {
                            // Foreground changes are redrawn through ShowTile and FrontShown.
                            // Background changes write the new tile id straight into the
                            // background layer.
                            ShowTile(coord, FrontShown(coord));
                        }
                        else
                        {
                            Background.SetTile(coord, change.TileId);
                        }
                        // A foreground fish port is marked on its tile; a background tank tile changing
                        // makes the tanks look again.
                        if (change.Layer == TileLayer.Foreground)
                        {
                            // The port flag comes from the new item's definition. An unknown item,
                            // or no item table at all, counts as false, so the mark is cleared.
                            FishTanks?.PortTile(coord, Items?.Get(change.TileId)?.Fishport == true);
                        }
                        else if (behind == "bg.fish_tank" || change.TileId == "bg.fish_tank")
                        {
                            // Checking both the old and the new background means that both placing
                            // and removing a tank tile make the tanks look again.
                            FishTanks?.TilesChanged();
                        }
                        // Any recorded damage on the tile is cleared, so cracks from the old block
                        // do not carry over onto whatever replaces it.
                        Damage?.Clear(coord);
                        if (!own)
                        {
                            // For a foreground change the old tile shown is the previous
                            // foreground; for a background change it is the previous background.
                            ShowTileChange(coord, change.Layer == TileLayer.Foreground ? before : behind, change.TileId);
                        }
                        // Sequences hears only about foreground changes, and it gets both the old
                        // and the new tile id.
                        if (change.Layer == TileLayer.Foreground) { Sequences.Changed(coord, before, change.TileId); }
                        if (change.Layer == TileLayer.Foreground && change.TileId == null)
                        {
                            // The stand goes with whatever was standing over it.
                            Vending?.Remove(coord);
                            // An open vending or board panel is closed only when it shows exactly
                            // the tile that just became empty.
                            if (Hud.ShownVending is { } rack && rack.X == change.X && rack.Y == change.Y) { Hud.HideVending(); }
                            if (Hud.ShownBoard is { } board && board.X == change.X && board.Y == change.Y) { Hud.HideBoard(); }
                        }
                        break;
                    // A change the mirror already holds is only counted; nothing is redrawn.
                    case DeltaResult.Duplicate:
                        DuplicatesIgnored++;
                        break;
                    case DeltaResult.Gap:
                        GapsDetected++;
                        // The gap tile is mapped to its chunk, and that whole chunk is requested.
                        // The mirror then catches up from a fresh snapshot rather than from the
                        // deltas it lost.
                        mirror.Dimensions.TryGetChunk(coord, out ChunkCoord missing);
                        RequestChunk(missing);
                        break;
                }
                break;
            }
            case InventorySnapshot inventorySnapshot:
                // A snapshot replaces the inventory outright, so no gains are shown. The bag is
                // marked as possibly out of order.
                Inventory.ApplySnapshot(inventorySnapshot);
                Hud.ShowInventory(Inventory);
                _bagMaybeUnsorted = true;
                break;
            case InventoryDelta inventoryDelta:
            {
                // Totals are captured before the delta so that Gains can compare before with
                // after. For example, wood going from 3 to 5 differs by 2 between the two
                // dictionaries.
                Dictionary<string, int> before = Inventory.Totals();
                switch (Inventory.ApplyDelta(inventoryDelta))
                {
                    case InventoryUpdate.Applied:
                        Hud.ShowInventory(Inventory);
                        _bagMaybeUnsorted = true;
                        ShowGains(ClientInventoryMirror.Gains(before, Inventory.Totals()));
                        break;
                    // The mirror could not apply the delta, so a full snapshot is requested. Any
                    // other result leaves the HUD as it was.
                    case InventoryUpdate.NeedsSnapshot:
                        RequestInventorySnapshot();
                        break;
                }
                break;
            }
            case DropSpawned spawned:
            {
                // A throw starts at the thrower's hand: our own avatar's, or a remote player's when we can see them.
                bool own = spawned.ThrownBy != 0 && spawned.ThrownBy == Joined?.YourPlayerId && spawned.WaitMs > 0;
                // An own throw starts 10 px to the side the avatar faces. A remote throw starts 10
                // px toward the drop's side: a thrower at x=100 with a drop at x=80 starts at
                // x=90. Without a thrower, or with an unseen remote, there is no start point.
                Vector2? from = own ? LocalAvatar.Position + new Vector2(LocalAvatar.FacingLeftShown ? -10 : 10, 0)
                    : spawned.ThrownBy == 0 ? null
                    : Remotes?.PositionOf(spawned.ThrownBy) is { } at ? at + new Vector2(spawned.X < at.X ? -10 : 10, 0) : null;
                // Only our own throw is delayed, with WaitMs converted to seconds, so 500 becomes
                // 0.5. Every other drop appears at once.
                Drops.Add(spawned, from, own ? spawned.WaitMs / 1000.0 : 0);
                break;
            }
            case Season season:
                // Every season other than winter clears the season override by passing null.
                SetSeason(season.Kind == SeasonKind.Winter ? "winter" : null);
                // The winter sky over a world with no weather of its own, the first world of a session too.
                if (season.Kind == SeasonKind.Winter && _worldWeather.Length == 0 && Hud.EventShown != WorldEventKind.Haunting) ShowSky("winter_day");
                // The season colours the store's theme too.
                Hud.StoreTheme = Hud.StoreThemeFor(DateTime.Now, season.Kind == SeasonKind.Winter);
                break;
            case PlayerTyping typing:
                // Resolved against the avatars we know — a player out of a *large* world's view is not drawn,
                // and a message for one never indexes a drawing that isn't there.
                Remotes?.AvatarOf(typing.PlayerId)?.ShowTyping(typing.Typing);
                break;
            case PlayerEmote emote:
            {
                // Our own emote plays on the local avatar; every other on the remote that wears it.
                PlayerAvatar? actor = emote.PlayerId == Joined?.YourPlayerId ? LocalAvatar : Remotes?.AvatarOf(emote.PlayerId);
                if (actor != null)
                {
                    // Unsubscribing before subscribing keeps Smack attached to each avatar exactly
                    // once, however many emotes it plays.
                    actor.Slapped -= Smack;
                    actor.Slapped += Smack;
                    actor.PlayEmote(emote.Emote);
                }
                break;
            }
            case PlayerBusy busy:
                // Resolves the way player typing does — an avatar that has walked out of a large world is
                // simply not busy any more.
                Remotes?.AvatarOf(busy.PlayerId)?.ShowBusy(busy.Busy);
                break;
            case AccountSwitch moved:
                // The switch is passed on to subscribers of AccountSwitchRequested with its token,
                // name and world. When no one is subscribed, nothing happens.
                AccountSwitchRequested?.Invoke(moved.Token, moved.Name, moved.World);
                break;
            case RestartSoon warning:
                // The warning's seconds are narrowed to int before subscribers are told.
                RestartSoonHeard?.Invoke((int)warning.Seconds);
                break;
            case StaffPlayerInfo info:
                Hud.ShowStaffPanel(info);
                break;
            case StaffCase @case:
                Hud.ShowCasePanel(@case);
                break;
            case Promoted promoted:
                Hud.ShowPromotion(promoted.Role);
                break;
            case YourJournal journal:
                Hud.SetJournal(journal);
                break;
            case BugReportsHelped helped:
                Hud.Menu?.ShowBugsHelped(helped.Count);
                break;
            case StaffReports reports:
                Hud.ShowReports(reports);
                break;
            case StaffHistory history:
                Hud.ShowHistory(history);
                break;
            case StaffAlts alts:
                Hud.ShowAlts(alts);
                break;
            case StaffWorlds worlds:
                Hud.ShowWorlds(worlds);
                break;
            case StaffChatLog log:
                Hud.ShowChatLog(log);
                break;
            case ItemRainSky rain:
                // The falling item's sprite is looked up by id and handed to the sky along with
                // the fall and spin values.
                Sky.SetItemRain(Assets.GetSprite(rain.ItemId), rain.Fall, rain.Spin);
                break;
            case CheckpointReached reached:
                // The checkpoint is built from the message's tile coordinates.
                ReachCheckpoint(new TileCoord(reached.X, reached.Y));
                break;
            case FishingShown fishing:
                // Every player's fishing state is shown, but only a state for our own id changes
                // OwnLineOut.
                Fishing?.Show(fishing);
                // Our own line is out until the server says the cast is over.
                if (fishing.PlayerId == (Joined?.YourPlayerId ?? 0))
                {
                    // Any phase except None counts as the line still being out.
                    OwnLineOut = fishing.Phase is not FishingPhase.None;
                }
                break;
            case FishCaught catch_:
            {
                // An unknown item falls back to its raw id as the name. A weight of zero or less
                // is left out of the floating text.
                string name = Items?.Get(catch_.ItemId)?.Name ?? catch_.ItemId;
                string said = catch_.Weight > 0 ? $"{name}  {FishWeight.Format((int)catch_.Weight)}" : name;
                // The catch text always floats 30 px above the local avatar.
                Effects.FloatText(LocalAvatar.Position + new Vector2(0, -30), said, new Color(1f, 0.92f, 0.55f, 1f));
                Sounds.Play("fish.land", volumeDb: -3, pitchJitter: 0.08f);
                // A notable catch is audible too.
                if (Items?.Get(catch_.ItemId)?.Fish is >= FishTier.Rare) { Sounds.Play("fish.rare", volumeDb: -4); }
                break;
            }
            case SnowballThrown shot:
            {
                // Before a join there is no id, so self is 0.
                uint self = Joined?.YourPlayerId ?? 0;
                // Our own throw starts at the avatar; anyone else's at their remote, if we can see them.
                Vector2? from = shot.FromPlayerId == self ? LocalAvatar.Position
                    : Remotes?.PositionOf(shot.FromPlayerId);
                // A hit id of 0 means the snowball struck no one. Otherwise the target is
                // ourselves or a visible remote, and it is null when that remote is not drawn.
                PlayerAvatar? hit = shot.HitPlayerId == 0 ? null : shot.HitPlayerId == self ? LocalAvatar : Remotes?.AvatarOf(shot.HitPlayerId);
                Vector2 landed = new(shot.ToX, shot.ToY);
                if (from is { } origin)
                {
                    // The flight starts 6 px above the thrower's position. The chill is handed to
                    // Throw as a callback instead of being applied here.
                    Snowballs?.Throw(origin + new Vector2(0, -6), landed,
                        hit == null ? null : () => hit.Chill(SharedRules.SnowballSlow.TotalSeconds));
                }
                else
                {
                    // Without a visible thrower there is no flight to draw; the hit still chills.
                    hit?.Chill(SharedRules.SnowballSlow.TotalSeconds);
                }
                // The hit sound plays at the landing point even when no flight is drawn.
                Sounds.PlayAt("hit", landed, pitchJitter: 0.08f);
                break;
            }
            case DropBatch batch:
                foreach (DropSpawned drop in batch.Spawned())
                {
                    // Batched drops have no start point and no delay, so they simply appear.
                    Drops.Add(drop, null);
                }
                break;
            case DropRemoved removed:
                // Remove returns the drop it took out, or null when that drop was unknown. The gem
                // flies to the HUD only for a picked-up gem that touches our own body. The canvas
                // transform turns its world position into screen space.
                if (Drops.Remove(removed.DropId) is { } found
                    && removed.Reason == DropRemovedReason.PickedUp && found.ItemId == "currency.gem"
                    && TouchingOurBody(found.Position))
                {
                    Hud.FlyGem(found.Texture, GetViewport().GetCanvasTransform() * found.Position);
                }
                break;
            case BoardState board:
                Hud.ShowBoard(board);
                break;
            case AccessOffers offers:
                Hud.SetAccessOffers(offers);
                break;
            case TileHit hit:
            {
                TileCoord coord = new(hit.X, hit.Y);
                // Sequences is told of every hit, our own included, before the early exit below.
                Sequences.Hit(coord);
                // If it was OUR swing, the ghost is the hit drawn and the reconciliation of the fact that
                // followed — doing its own hit-flash here would be a second effect on the same motion.
                if (AnswerHit(hit)) { break; }
                Damage.Hit(hit);
                Effects.Dust(coord);
                // The burst needs the struck tile's id; a tile the mirror no longer holds gets
                // dust and sound but no burst.
                if (mirror.Grid.Get(coord) is { } struck)
                {
                    Effects.Burst(coord, struck, broken: false);
                }
                Sounds.PlayAt("hit", TileCentre(coord), pitchJitter: 0.08f);
                break;
            }
            case TreePlanted planted:
                Trees.Add(planted);
                Sounds.PlayAt("plant", TileCentre(new TileCoord(planted.X, planted.Y)), pitchJitter: 0.08f);
                break;
            case TreeRemoved removed:
            {
                TileCoord coord = new(removed.X, removed.Y);
                Trees.Remove(coord);
                Damage.Clear(coord);
                // A tree removed for any reason other than harvest or cut is taken away silently.
                if (removed.Reason == TreeRemovedReason.Harvested)
                {
                    Sounds.PlayAt("harvest", TileCentre(coord), pitchJitter: 0.08f);
                }
                else if (removed.Reason == TreeRemovedReason.Cut)
                {
                    Sounds.PlayAt("break", TileCentre(coord), pitchJitter: 0.08f);
                }
                break;
            }
            case WorldAccess access:
                // Remotes get the access list even before a join. The local avatar and OwnWorld
                // are updated only once Joined exists.
                Remotes?.SetWorldAccess(access.PlayerIds, access.Owner);
                if (Joined is not null)
                {
                    LocalAvatar.SetWorldAccess(access.PlayerIds.Contains(Joined.YourPlayerId), access.Owner == Joined.YourPlayerId);
                    OwnWorld = access.Owner == Joined.YourPlayerId;
                }
                break;
            case LockAccessGranted granted:
                Sounds.Play("access");
                // The name comparison ignores case. It chooses between telling us we were granted
                // access and announcing who else can now build.
                Hud.Flash(string.Equals(granted.MemberName, OwnName, StringComparison.OrdinalIgnoreCase)
                    ? $"{granted.OwnerName} gave you access in {granted.World}!"
                    : $"{granted.MemberName} can build here now.");
                break;
            case LaurelBalance laurels:
                // Hud.Laurels still holds the old balance here. With 10 shown and 14 arriving, the
                // text reads +4. The first balance after startup only sets the value.
                if (Hud.Laurels < laurels.Laurels && _laurelsSeen)
                {
                    // More than remembered, and not our first look: something real just changed.
                    Sounds.Play("gems");
                    Effects.FloatText(LocalAvatar.Position, $"+{laurels.Laurels - Hud.Laurels} Laurels",
                        new Color(0.55f, 0.85f, 0.45f, 1f));
                }
                _laurelsSeen = true;
                Hud.SetLaurels(laurels.Laurels);
                break;
            case ErrandInfo errand:
                Hud.ShowErrand(errand);
                break;
            case GoalProgress goal:
                Hud.ShowGoals(goal);
                break;
            case StorePurchased purchased:
                Sounds.Play("gems");
                Hud.ShowPurchase(purchased);
                break;
            case PlayerSpawned spawned:
                // Only our own spawn updates the local name, role, skin and player stacking.
                // Spawns of others are ignored here.
                if (spawned.PlayerId == Joined?.YourPlayerId)
                {
                    LocalAvatar.SetName(spawned.DisplayName, spawned.Role);
                    LocalAvatar.SetSkinFromLook(spawned.Look);
                    OwnName = spawned.DisplayName;
                    OwnRole = spawned.Role;
                    Hud.OwnRole = spawned.Role;
                    RestackPlayers();
                }
                break;
            case SystemMessage system:
                // The last system text is kept so that a later LeftWorld can use it as its reason.
                LastSystemText = system.Text;
                Hud.AddSystem(system.Kind, system.Text);
                break;
            case FriendsList friends:
                Hud.ShowFriends(friends);
                break;
            case FriendRequestReceived request:
                Hud.ShowFriendRequest(request.Name);
                Sounds.Play("chat");
                break;
            case TradeRequested offered:
                Hud.ShowTradeRequest(offered.Name);
                Sounds.Play("chat");
                break;
            case TradeState state:
                Hud.ShowTrade(state);
                break;
            case TradeEnded ended:
                Hud.EndTrade(ended.Reason);
                break;
            case WorldEventState evt:
                Hud.ShowEvent(evt);
                // The Halloween night reddens the sky while it lasts; otherwise the world's weather shows.
                ShowSky(evt.Kind == WorldEventKind.Haunting ? "halloween" : _worldWeather);
                break;
            case PlayerDied diedMessage:
                // An unseen remote yields a null avatar, which is still passed on together with
                // the death position.
                ShowDeath(diedMessage.PlayerId == Joined?.YourPlayerId ? LocalAvatar : Remotes?.AvatarOf(diedMessage.PlayerId),
                    new Vector2(diedMessage.X, diedMessage.Y));
                break;
            case PathsState paths:
                Hud.ShowPaths(paths);
                break;
            case PlayerLookChanged look:
                if (look.PlayerId == Joined?.YourPlayerId)
                {
                    LocalAvatar.SetSkinFromLook(look.Look);
                    // The HUD's own-skin view reads back what the avatar now shows, with a missing
                    // title passed as an empty string.
                    Hud.ShowOwnSkin(LocalAvatar.SkinToneShown, LocalAvatar.ScarShown, LocalAvatar.TitleIdShown ?? "");
                }
                break;
            case HauntedRunState run:
                // The run panel is told whether this run is on Frostpeak.
                Hud.ShowRunState(run, Joined is { } here && WorldNames.BaseOf(here.WorldName) == "FROSTPEAK");
                // A won run also plays the level-up sound.
                if (run.Status == HauntedRunStatus.Won) { Sounds.Play("levelup", volumeDb: 0, pitchJitter: 0.08f); }
                break;
            case PlayerFrozen frozen:
                // Local prediction locks from the moment the freeze arrives.
                _frozenUntilMs = Time.GetTicksMsec() + (ulong)frozen.Seconds * 1000UL;
                break;
            case WorldTransfer transfer:
                // The destination is only stored here. It is used when the following LeftWorld
                // arrives.
                PendingTransfer = transfer.WorldName;
                break;
            case LeftWorld left:
                // A leave the player asked for raises no MovedOut here.
                if (left.Reason == LeftWorldReason.Requested) { break; }
                // A kick reuses the last system text when there is one. A door exit passes no
                // destination, and every other reason passes PendingTransfer.
                MovedOut?.Invoke(left.Reason switch
                {
                    LeftWorldReason.Kicked => LastSystemText ?? "You were removed from the world.",
                    LeftWorldReason.ThroughDoor => "You left through the door.",
                    _ => LastSystemText ?? "Moving…",
                }, left.Reason == LeftWorldReason.ThroughDoor ? null : PendingTransfer);
                break;
            case YourGear gear:
                Gear = gear;
                // The wire fields are turned into gear and then into movement settings built on
                // the defaults, so the controller's physics follow what is worn.
                Controller.SetMovement(Talvizo.Core.Items.Gear.FromWire(gear.AirJumps, gear.RunSpeedPermille,
                        gear.BreakBonus, gear.SlowFall)
                    .Movement(MovementSettings.Default));
                Controller.Flying = gear.Flying;
                // Any remaining inverted time turns inverted controls on. The HUD is given the
                // seconds themselves.
                Controller.Inverted = gear.InvertedSeconds > 0;
                Hud.ShowInverted(gear.InvertedSeconds);
                LocalAvatar.ShowFlying(gear.Flying);
                LocalAvatar.SetLook(gear.Worn, SlotOf, FlairOf);
                Hud.SetWorn(gear.Worn);
                break;
            case GatePasses passes:
                Controller.SetGatePasses(passes.Tiles);
                break;
            case TreeMisted mist:
            {
                TileCoord at = new(mist.X, mist.Y);
                Effects.Mist(at, mist.Seconds);
                Sounds.PlayAt("splice", TileCentre(at), pitchJitter: 0.08f);
                break;
            }
            case PrivateMessage whisper:
            {
                // A whisper counts as ours when its sender matches our name, ignoring case. Only
                // whispers from others make a sound.
                bool mine = string.Equals(whisper.From, OwnName, StringComparison.OrdinalIgnoreCase);
                Hud.AddPrivate(whisper.From, whisper.To, whisper.Text, mine);
                if (!mine)
                {
                    Sounds.Play("chat", pitchJitter: 0.08f);
                }
                break;
            }
            case SpliceResult splice:
                LastSpliceResult = splice.ItemId;
                Sounds.Play("splice");
                Hud.Flash($"Spliced: {Items?.Get(splice.ItemId)?.Name ?? splice.ItemId}!");
                break;
            case ChatMessage chat:
            {
                // The tone, name colour and title for the chat line come from the local avatar for
                // our own lines and from the remote registry for everyone else's.
                bool own = string.Equals(chat.From, OwnName, StringComparison.OrdinalIgnoreCase);
                Hud.AddChat(chat.From, chat.Text, chat.Role,
                    own ? LocalAvatar.SkinToneShown : Remotes?.ToneOf(chat.From),
                    own ? LocalAvatar.WorldNameColor : Remotes?.WorldNameColorOf(chat.From),
                    own ? LocalAvatar.TitleShown : Remotes?.TitleOf(chat.From));
                if (own)
                {
                    LocalAvatar.ShowBubble(chat.Text);
                }
                else
                {
                    Remotes?.ShowBubble(chat.From, chat.Text);
                }
                Sounds.Play("chat", volumeDb: -4);
                break;
            }
            case GlobalChatMessage global:
                Hud.AddGlobalChat(global.From, global.World, global.Text, global.Role);
                Sounds.Play("gems", volumeDb: -6);
                break;
            case GemBalance gemBalance:
                // _lastGems is null before the first balance, so the first one only records a
                // value. With 100 held and 130 arriving, the text reads +30 gems.
                if (_lastGems is { } had && (long)gemBalance.Gems > had)
                {
                    Effects.FloatText(LocalAvatar.Position, $"+{gemBalance.Gems - had} gems",
                        new Color(0.55f, 0.95f, 1f, 1f));
                    Sounds.Play("gems", pitchJitter: 0.03f);
                    LocalAvatar.ShowHappy(1.2);
                }
                _lastGems = (long)gemBalance.Gems;
                Hud.SetGems(gemBalance.Gems);
                break;
            case StoreOffers offers:
                Hud.SetStoreOffers(offers.Offers);
                break;
            case LockState snapshot:
                // After the lock is stored or replaced, the realm label is recomputed.
                Locks.Upsert(snapshot);
                UpdateRealmLabel();
                break;
            case LockRemoved removed:
                Sounds.PlayAt("lock", TileCentre(new TileCoord(removed.X, removed.Y)), pitchJitter: 0.08f);
                Locks.Remove(new TileCoord(removed.X, removed.Y));
                // An open lock panel is hidden only when it shows exactly the removed lock's tile.
                if (Hud.ShownLock is { } shown && shown.X == removed.X && shown.Y == removed.Y)
                {
                    Hud.HideLock();
                }
                UpdateRealmLabel();
                break;
            case MonitorShown monitor:
                Monitors.SetPulse(new TileCoord(monitor.X, monitor.Y), monitor.Online);
                break;
            case SurgeryShown surgery:
                Hud.ShowSurgery(surgery);
                break;
            case SurgeryPatientShown patient:
                Hud.ShowSurgeryPatient(patient);
                break;
            case TileText words:
            {
                TileCoord at = new(words.X, words.Y);
                // Non-empty text stores or replaces the tile's words, and empty text removes the
                // entry.
                if (words.Text.Length > 0)       { TileTexts[at] = words.Text; }
                else                              { TileTexts.Remove(at); }
                break;
            }
            case WorldWeather weather:
                // The weather is stored in every case, so it can be restored once a Haunting ends.
                _worldWeather = weather.Weather;
                // The Halloween night reddens the sky, and owns it until it ends — the day's weather waits.
                if (Hud.EventShown != WorldEventKind.Haunting) { ShowSky(weather.Weather); }
                break;
            case YourPatron patron:
                Hud.SetPatron(patron);
                break;
            case YourBackpack pack:
                Hud.SetBackpack(pack);
                break;
            case YourLevel level:
                Hud.SetLevel(level);
                break;
            case LevelUp raised:
                if (raised.PlayerId == Joined?.YourPlayerId)
                {
                    // Our own level-up shows on the local avatar. A remote's shows only when that
                    // player is visible, and otherwise nothing happens.
                    Effects.LevelUp(LocalAvatar.Position, raised.Level);
                    Sounds.Play("levelup");
                    LocalAvatar.ShowHappy(2.5);
                }
                else if (Remotes?.PositionOf(raised.PlayerId) is { } at)
                {
                    Effects.LevelUp(at, raised.Level);
                    Sounds.PlayAt("levelup", at);
                }
                break;
            case AchievementUnlocked unlocked:
                Hud.CelebrateAchievement(unlocked.Id);
                // A feat above the lowest tier also cheers the avatar.
                if (GameBuild.Achievements.Get(unlocked.Id) is { } feat && feat.Tier >= AchievementTier.Silver)
                {
                    LocalAvatar.ShowHappy(2.5);
                }
                break;
            case YourAchievements achievements:
                Hud.SetAchievements(achievements.Ids);
                break;
            case AchievementShown displayed:
                // An aura needs a visible remote; for anyone else the message is dropped.
                if (Remotes?.PositionOf(displayed.PlayerId) is not { } aura)
                {
                    break;
                }
                Effects.AchievementAura(aura, displayed.Tier);
                break;
            case ProfileInfo profile:
                Hud.ShowProfile(profile);
                break;
            case YourProfile profile:
                Hud.SetOwnTotals(profile.Totals);
                Hud.ShowYourProfile(profile);
                break;
            case TankShown tank:
                FishTanks?.Show(tank);
                // An open tank panel follows the tank it shows.
                Hud.RefreshTank(tank.X, tank.Y, tank.Fish);
                break;
            case PaintShown paint:
                ShowPaint(paint);
                break;
            case PaintBatch round:
                foreach (WirePaint wired in round.Paints)
                {
                    // Each entry in a batch is rebuilt as a single PaintShown, so one path draws
                    // both kinds of paint.
                    ShowPaint(new PaintShown(wired.X, wired.Y, wired.Layer, wired.PaintId));
                }
                break;
            case RevealBurst burst:
                // Tiles are taken as 32 px here: tile 3 with offset 8 gives x = 104.
                Vector2 point = new(burst.TileX * 32 + burst.OffsetX, burst.TileY * 32 + burst.OffsetY);
                Effects?.RevealBurst(point);
                Sounds?.PlayAt("reveal", point, pitchJitter: 0.08f);
                break;
            case DisplayShown display:
            {
                TileCoord at = new(display.X, display.Y);
                // The woosh plays only when a non-empty item replaces something different.
                // Clearing a display or showing the same item again is silent.
                if (display.ItemId.Length > 0 && Displays?.At(at) != display.ItemId)
                {
                    Sounds.PlayAt("woosh", TileCentre(at), pitchJitter: 0.04f);
                }
                Displays?.Show(at, display.ItemId);
                break;
            }
            case MannequinShown mannequin:
            {
                TileCoord stand = new(mannequin.X, mannequin.Y);
                // A stand that shows at least one item gets a woosh, and an empty stand is updated
                // silently.
                if (mannequin.Items.Count > 0)
                {
                    Sounds.PlayAt("woosh", TileCentre(stand), pitchJitter: 0.04f);
                }
                Mannequins?.Show(stand, mannequin.Items);
                break;
            }
            case YourCreative creative:
                Hud.ShowCreative(creative.On);
                break;
            case BellTowerShown bells:
                Hud.ShowBellTower(bells);
                break;
            case BellTowerRang rang:
            {
                TileCoord at = new(rang.X, rang.Y);
                Sounds.PlayAt("bell", TileCentre(at), pitchJitter: 0.08f);
                // The ring effect gets the tower's ring and base sprites, the rung item's trimmed
                // sprite, and each sender pair turned into a tile coordinate.
                Effects.BellRing(at, Assets.GetSprite("block.bell_tower.ring"), Assets.GetSprite("block.bell_tower"),
                    Assets.GetTrimmedSprite(rang.ItemId),
                    rang.From.Select(f => new TileCoord(f.Item1, f.Item2)));
                break;
            }
            case VendShown stand:
                Vending?.Upsert(stand);
                break;
            case VendInfo vend:
                Hud.ShowVending(vend);
                break;
            case LockInfo info:
                ShowLockInfo(info);
                break;
            case HotbarSelected hotbar:
                // The standing selection is the server's first; any pick still ahead of the answer is
                // republished once answers run out.
                ServerHotbarIndex = hotbar.Index;
                Hud.ConfirmHotbar(hotbar.Index);
                break;
            case ActionRejected rejected:
                // The rejected request's sequence is passed to RefuseHit. A reason that Describe
                // has no text for shows no flash.
                RefuseHit(rejected.RequestSequence);
                if (Describe(rejected.Reason) is { } why)
                {
                    Hud.Flash(why);
                }
                break;
            case ChunkUnloaded unloaded:
                ChunkCoord forgotten = new(unloaded.ChunkX, unloaded.ChunkY);
                // Only a chunk the mirror still held has anything to redraw.
                if (mirror.Forget(forgotten) && mirror.Dimensions.TryGetChunkBounds(forgotten, out TileRect gone))
                {
                    RenderChunk(gone);
                }
                break;
        }
    }
}
