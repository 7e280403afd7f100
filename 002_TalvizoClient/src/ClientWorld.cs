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
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client;

/// <summary>
/// One world, seen from the inside. The server owns the grid and the authority,
/// so the client keeps a mirror (<see cref="Mirror"/>) of the tiles and the same
/// fixed-step simulation, predicting its own input and reconciling against the
/// server's snapshots. Remote players are drawn from snapshots; break, place and
/// chat are sent as intents and confirmed back with the events they caused.
/// </summary>
[ScriptPath("res://scripts/client/ClientWorld.cs")]
public partial class ClientWorld : Node2D
{
    public const int FrontLayerZ = 1571;
    public const int RowsBelowWorld = 8;
    public const int BedrockRowsBelow = 24;

    public event Action? LeaveRequested;
    public event Action<int>? RestartSoonHeard;

    /// <summary>This account's settings.</summary>
    public ClientSettings? Settings { get; set; }

    public ChatHistory? ChatHistory { get; set; }

    private const ulong ChunkRequestCooldownMs = 1000;

    public const ulong OfflineSeed = 20261023;
    public NetClient? Net { get; set; }
    public JoinWorldResult? Joined { get; set; }
    public AssetRegistry Assets { get; private set; } = default!;
    public WorldRenderer Background { get; private set; } = default!;
    public WorldRenderer Renderer { get; private set; } = default!;
    /// <summary>Front-layer blocks, drawn in front of the players.</summary>
    public WorldRenderer FrontLayer { get; private set; } = default!;
    public DoorsView Doors { get; private set; } = default!;
    public MonitorsView Monitors { get; private set; } = default!;
    public SequencesView Sequences { get; private set; } = default!;
    /// <summary>Every body in view — ours first, then the remote players.</summary>
    private IEnumerable<Vector2> BodiesShown()
    {
        if (LocalAvatar is not null) yield return LocalAvatar.Position;
        if (Remotes is not null)
            foreach (var (_, _, at) in Remotes.Shown()) yield return at;
    }

    public PlayerAvatar? LocalAvatar { get; private set; }
    public LocalPlayerController? Controller { get; private set; }
    /// <summary>The block at <paramref name="c"/>; a mirrored item reads as the
    /// item it mirrors.</summary>
    public string? SeatBlockAt(TileCoord c)
    {
        // Online, the tile as shown on the front layer is read; offline, the generated grid is
        // read directly.
        var id = Mirror is not null ? FrontShown(c) : Offline?.Grid.Get(c);
        // A mirrored item is reported as the item it mirrors, so a seat check treats both alike;
        // an unknown id is returned as it is.
        return Items?.Get(id)?.MirrorOf ?? id;
    }
    public RemotePlayers Remotes { get; private set; } = default!;
    public Hud Hud { get; private set; } = default!;
    public ClientWorldMirror? Mirror { get; private set; }        // set when playing online
    public GeneratedWorld? Offline { get; private set; }          // set for the local sandbox
    public TileGrid Grid => Mirror?.Grid ?? Offline!.Grid;
    public TileCoord Spawn { get; private set; }
    public int DeltasApplied { get; private set; }
    public int DuplicatesIgnored { get; private set; }
    public int GapsDetected { get; private set; }
    public int ChunkSnapshotsApplied { get; private set; }
    public int DropTileChangesForTesting { get; set; }
    public ulong? HitIntervalForTesting { get; set; }

    public DropsView Drops { get; private set; } = default!;
    public SnowballsView Snowballs { get; private set; } = default!;
    public FishingView Fishing { get; private set; } = default!;
    /// <summary>True while <i>this</i> client's line is cast. Other players' lines
    /// are <see cref="FishingView"/>'s.</summary>
    public bool OwnLineOut { get; private set; }
    /// <summary>The break cracks drawn over blocks being mined.</summary>
    public DamageOverlay Damage { get; private set; } = default!;
    private ulong _lastInventoryRequestMs;
    private const ulong InventoryRequestCooldownMs = 1000;
    public int InventoryResyncs { get; private set; }
    private ulong _lastHitMs;
    private ulong _lastReelMs;
    private long? _lastGems;
    private bool _wasAirJumpUsed;

    /// <summary>False while any overlay owns the mouse — a click belongs to the
    /// panel, not the world behind it.</summary>
    public bool WorldTakesClicks =>
        !Hud.MenuOpen && !Hud.PanelOpen && !Hud.PickingForLock.HasValue;
    public ItemCatalog? Items { get; private set; }
    public TreesView Trees { get; private set; } = default!;
    public EffectsView Effects { get; private set; } = default!;
    public SkyView Sky { get; private set; } = default!;

    public SoundPlayer Sounds { get; private set; } = default!;

    public DropShadowView Shadow { get; private set; } = default!;

    /// <summary>Adds the drop shadow just behind the blocks; the backdrop, front
    /// snow, fish tanks, drops and the ground below the world go to visibility
    /// layer 2.</summary>
    private void AddDropShadow()
    {
        // The ground below the world is looked up by name, so this only reaches it when
        // AddBelowWorld has already run; otherwise that strip keeps its default layer.
        foreach (var c in new CanvasItem?[] { Background, FrontSnow, FishTanks, Drops,
                GetNodeOrNull<CanvasItem>("BelowWorld") })
            if (c is not null) c.VisibilityLayer = 2;

        Shadow = new DropShadowView { Name = "DropShadow" };
        AddChild(Shadow);
        // Taking the renderer's index puts the shadow directly before the blocks; if the shadow
        // came after them, it would darken the blocks themselves.
        MoveChild(Shadow, Renderer.GetIndex());    // before the blocks
    }

    /// <summary>The ground below the world's floor: the cave-dirt and bedrock
    /// sheets, tiled across the map's width, <see cref="RowsBelowWorld"/> rows deep.</summary>
    private void AddBelowWorld(WorldDimensions dims)
    {
        // The strip starts at the world's floor: tiles are 32 pixels, so a 100-row map puts it at
        // y = 3200, and RowsBelowWorld = 8 makes it 256 pixels deep.
        var below = new Node2D { Name = "BelowWorld", Position = new(0, dims.Height * 32) };
        var size = new Vector2(dims.Width * 32, RowsBelowWorld * 32);
        // Cave dirt is added first and bedrock second, so bedrock draws over the dirt within the
        // same strip.
        foreach (var id in new[] { "bg.cave_dirt", "block.bedrock" })
        {
            var rect = new TextureRect
            {
                // A still copy of the sprite's image where it has one.
                Texture = Assets.GetSprite(id).GetImage() is { } img ? ImageTexture.CreateFromImage(img)
                    : Assets.GetSprite(id),
                StretchMode = TextureRect.StretchModeEnum.Tile,
                Size = size,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            below.AddChild(rect);
        }
        AddChild(below);
        // Moving to the renderer's index pushes the renderer one place later, so the strip always
        // draws before, and so behind, the blocks.
        MoveChild(below, Renderer.GetIndex());      // behind the blocks
    }
    public LocksView Locks { get; private set; } = default!;

    public VendingView Vending { get; private set; } = default!;

    public DisplayView Displays { get; private set; } = default!;
    public MannequinsView Mannequins { get; private set; } = default!;

    public bool OwnWorld { get; private set; }

    public FishTankView FishTanks { get; private set; } = default!;

    public string? LastSpliceResult { get; private set; }
    public YourGear? Gear { get; private set; }

    /// <summary>The wear slot an item equips to, from the item catalog.</summary>
    public WearSlot? SlotOf(string itemId) => Items?.Get(itemId)?.Wear?.Slot;

    /// <summary>The custom emoji on the info plate right now, in order. Empty while
    /// the plate isn't up or shows plain text.</summary>
    public IReadOnlyList<string> InfoEmojisShown
    {
        get
        {
            if (_infoBox is not { Visible: true } || _infoRich is null) return Array.Empty<string>();
            return EmojiArt.Ids(_infoText!.Text);
        }
    }

    private PanelContainer? _infoBox;
    private Label? _infoText;
    /// <summary>Shown instead of the plain label when the text holds custom emoji.</summary>
    private RichTextLabel? _infoRich;
    private TileCoord? _infoTile;
    private ulong _infoAtMs;
    /// <summary>The plate's text while it is shown, else empty.</summary>
    public string InfoShown => _infoBox is { Visible: true } ? _infoText!.Text : "";

    /// <summary>What a tile says when stood on: the exit door, a displayed item's
    /// name, a tree's growth, else its hover text; null when it says nothing.</summary>
    public string? TileInfoFor(TileCoord tile)
    {
        // The exit door is checked only in the online mirror, so an offline spawn door falls
        // through to the checks below.
        if (Mirror?.Grid.Get(tile) == "block.spawn_door") return "EXIT";
        if (Displays?.At(tile) is { } itemId) return Items?.Get(itemId)?.Name ?? itemId;
        if (Trees?.Info(tile) is (var treeItem, var left))
            return $"{Items?.Get(Items.Get(treeItem)?.Grows)?.Name ?? "Mystery"} Tree\n" +
                   (left <= 0 ? "(Punch to harvest)" : $"Grows in {Duration(left)}");
        return HoverTextAt(tile);
    }

    private static string Duration(double seconds)
    {
        var total = (int)Math.Ceiling(seconds);
        // Below 60 s only seconds are shown, below an hour minutes and padded seconds, for example
        // 125 gives 2m 05s, and from an hour on hours and minutes, for example 3725 gives 1h 2m.
        return total < 3600 ? total < 60 ? $"{total}s" : $"{total / 60}m {total % 60:00}s"
                            : $"{total / 3600}h {total % 3600 / 60}m";
    }

    private TileCoord? _infoCheckedTile;
    private void UpdateInfoBox()
    {
        var play = Controller!.State;
        // Floor rather than a cast keeps a position just left of or above the origin in tile -1
        // instead of tile 0; for example, X = -5 gives -1.
        var tile = new TileCoord((int)MathF.Floor(play.X / 32f),
                                 (int)MathF.Floor(play.Y / 32f));
        var now = Time.GetTicksMsec();
        const int infoMs = 250;                       // ≤4 tile reads per second
        // A plate for the same tile is rechecked at most every 250 ms, while moving to a new tile
        // is read at once.
        if (_infoCheckedTile == tile && now - _infoAtMs < infoMs) return;
        _infoAtMs = now; _infoCheckedTile = tile;
        ShowInfo(tile, TileInfoFor(tile));
    }

    /// <summary>Shows a tile's text on the plate above it, or hides the plate when
    /// there is none.</summary>
    public void ShowInfo(TileCoord tile, string? info)
    {
        if (_infoBox is null)
        {
            _infoBox = new PanelContainer { ZIndex = 3010, MouseFilter = Control.MouseFilterEnum.Ignore,
                                            Visible = false, VisibilityLayer = 2 };
            _infoBox.AddThemeStyleboxOverride("panel",
                UiTheme.Box(UiTheme.Panel, new Color(0.62f, 0.72f, 0.5f), 2, 6, 2));
            _infoText = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _infoText.AddThemeFontSizeOverride("font_size", 10);
            _infoText.AddThemeColorOverride("font_color", new Color(0.93f, 0.9f, 0.62f));
            _infoBox.AddChild(_infoText);
            AddChild(_infoBox);
        }

        // With no text, the tile is forgotten as well, so the same text on the same tile later
        // still counts as a change and rebuilds the plate.
        if (info is null) { _infoBox.Visible = false; _infoTile = null; return; }

        // Rebuild when the tile or the words change.
        if (_infoText!.Text != info || _infoTile != tile)
        {
            _infoText.Text = info;
            // The rich label is recreated on every change rather than edited, so the previous one
            // is freed first and only one ever sits in the box.
            _infoRich?.QueueFree(); _infoRich = null;
            // The plain label keeps the text even while hidden; InfoShown and InfoEmojisShown read
            // it from there.
            _infoText.Visible = !ChatEmojis.Has(info);
            if (!_infoText.Visible)
            {
                _infoRich = EmojiArt.Label(info, Assets, null, 10);
                _infoRich.AddThemeColorOverride("default_color", new Color(0.93f, 0.9f, 0.62f));
                // No wrapping; the width is the text's own.
                _infoRich.AutowrapMode = TextServer.AutowrapMode.Off;
                _infoRich.CustomMinimumSize = new Vector2(
                    EmojiArt.Width(info, _infoText.GetThemeFont("font"), 10) + 2, 0);
                _infoBox.AddChild(_infoRich);
            }
            // The size is zeroed before ResetSize so the box can also shrink to shorter text, not
            // only grow.
            _infoBox.Size = Vector2.Zero;            // re-fit to the new text
            _infoBox.ResetSize();
            _infoTile = tile;
        }

        float SignScale = PlayerAvatar.TextScale;
        // The minimum size is multiplied by the scale so the centring and clamping below use the
        // size as drawn, not the unscaled layout size.
        var boxSize = _infoBox.GetCombinedMinimumSize() * SignScale;   // scaled but same center
        _infoBox.Scale = new Vector2(SignScale, SignScale);
        var plate = new Vector2(
            tile.X * 32 + 16f - boxSize.X / 2,
            tile.Y * 32 - boxSize.Y - 22f);
        // Keep the plate inside the visible world when it fits there.
        var view = VisibleWorldRect();
        // Clamping happens only when the plate is narrower than the view; otherwise the lower
        // bound would pass the upper one and it would stay centred on the tile.
        if (view.Size.X > boxSize.X)
            plate.X = Mathf.Clamp(plate.X, view.Position.X + 2f,
                                  view.End.X - boxSize.X - 2f);
        _infoBox.Position = plate;
        _infoBox.Visible = true;
    }

    /// <summary>The text a text-bearing tile reads out, or null if it has none.</summary>
    public string? HoverTextAt(TileCoord tile)
    {
        var kind = Items?.Get(Grid.Get(tile))?.Text ?? TileTextKind.None;
        // Monitor tiles hold text but never show it on the plate.
        if (kind is TileTextKind.None or TileTextKind.Monitor) return null;
        var stored = TileTexts.GetValueOrDefault(tile);
        if (kind == TileTextKind.ItemRain)
            return "Item Rain Machine: " +
                (Items?.Get(stored?.Split('|')[0] ?? "")?.Name ?? "nothing chosen yet");
        if (kind != TileTextKind.Door) return stored;
        return stored is null ? "Door (wrench it to name a world)" : $"Door to {stored}";
    }
    public event Action<string>? JoinElsewhere;
    public event Action<string, string>? MovedOut;
    public event Action<string, string, string>? AccountSwitchRequested;
    public event Action? LogOutRequested;
    public string? PendingTransfer { get; private set; }
    public string? LastSystemText { get; private set; }
    /// <summary>This client's own staff role, as last heard.</summary>
    public StaffRole OwnRole { get; private set; } = StaffRole.Player;
    private ulong _frozenUntilMs;
    public bool Frozen => Time.GetTicksMsec() < _frozenUntilMs;
    private ulong _lastSnapshotMs;
    private bool _laurelsSeen;
    private static string? _lastSeason;

    private Func<Vector2, bool>? _buried;
    private bool _castThisClick;
    private const ulong UseIntervalMs = 170;
    private ulong _lastUseMs;
    private TileCoord? _lockAsked;
    private bool _zoomFollowsWindow;
    private bool _wrenchMarks;
    private int _worldBottom;
    private bool _bagMaybeUnsorted;
    private ulong _sortAskedMs;
    private bool _holdUntilRelease;
    private bool _busySent;
    private Func<string, int, bool>? _haveRoomFor;
    private const ulong ConfirmMs = 2000;
    private const ulong HeardAfterMs = 500;
    private const float ReachSlackPixels = 14f;

    public void ShowTile(TileCoord c, string? id)
    {
        // The lit swap comes before the front/behind split, so a lit sprite lands on whichever
        // layer its base id belongs to.
        id = LitIfReached(c, id);
        Renderer.SetTile(c, BehindPlayers(id));
        FrontLayer.SetTile(c, InFrontOfPlayers(id));
    }
    /// <summary>Stacks every avatar, ours included, in one fixed order of player
    /// id, so players standing level always overlap the same way.</summary>
    public void RestackPlayers()
    {
        if (Joined is null || Remotes is null) return;
        var ids = Remotes.PlayerIds.Append(Joined.YourPlayerId)
                        .Distinct().OrderBy(id => id).ToList();    // a STABLE tie-break
        for (var i = 0; i < ids.Count; i++)
        {
            // Ids with no avatar yet still take their index, so the slot of each remaining player
            // does not move when one appears.
            var avatar = ids[i] == Joined.YourPlayerId ? LocalAvatar : Remotes.AvatarOf(ids[i]);
            if (avatar is not null) avatar.ZIndex = PlayerAvatar.StackedZ(i);
        }
    }
    public FrontSnow FrontSnow { get; private set; } = default!;

    /// <summary>Reskins the world for a season; a repeat of the current season
    /// only reaches the HUD.</summary>
    public void SetSeason(string season)
    {
        // A static field outlives this world, so the season heard online stays remembered; offline
        // seasons never overwrite it.
        if (Net is not null) _lastSeason = season;   // only online worlds remember it
        Hud.SetSeason(season);                      // told of every season change,
                                                    // the early return below skips re-skinning
        if (Renderer.Season == season) return;
        Renderer.Season = FrontLayer.Season = Background.Season = season;
        if (Displays is not null) Displays.Season = season;
        // Online, one chunk covering the whole map redraws everything; offline has no mirror, so
        // each tile is drawn one at a time from the generated grid.
        if (Mirror is not null) RenderChunk(new TileRect(0, 0, Mirror.Grid.Dimensions.Width, Mirror.Grid.Dimensions.Height));
        else if (Offline is not null)
            for (var y = 0; y < Offline.Grid.Dimensions.Height; y++)
                for (var x = 0; x < Offline.Grid.Dimensions.Width; x++)
                    ShowTile(new TileCoord(x, y), Offline.Grid.Get(new TileCoord(x, y)));
    }

    private void ShowSky(string weather)
    {
        Sky.SetWeather(weather);
        FrontSnow.SetSky(weather);
    }

    public TileCoord? LitCheckpoint { get; private set; }

    /// <summary>The lit sprite for the reached checkpoint, where one exists.</summary>
    private string? LitIfReached(TileCoord c, string? id) =>
        id is not null && LitCheckpoint == c && Assets.HasSprite(id + "_lit") ? id + "_lit" : id;

    public void ReachCheckpoint(TileCoord tile)
    {
        var previous = LitCheckpoint;
        LitCheckpoint = tile;
        // The old checkpoint is redrawn only when it differs from the new one; redrawing both
        // would cost a second draw for no change.
        if (previous is { } old && old != tile && Mirror is not null)
            ShowTile(old, FrontShown(old));
        if (Mirror is not null) ShowTile(tile, FrontShown(tile));
        Sounds.PlayAt("checkpoint", TileCentre(tile), 0f, 0.08f);
    }

    /// <summary>
    /// These two are exact complements: every non-null id goes to exactly one layer, and the other
    /// layer gets null at that tile, clearing anything stale.
    /// </summary>
    private string? BehindPlayers(string? id) =>
        id is null || !_inFront.Contains(id) ? id : null;

    private string? InFrontOfPlayers(string? id) =>
        id is null || !_inFront.Contains(id) ? null : id;

    public string? FlairOf(string itemId) => Items?.Get(itemId)?.Wear?.Flair;
}
