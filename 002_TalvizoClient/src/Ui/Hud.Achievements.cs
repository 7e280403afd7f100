using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>
/// Every chrome surface, stacked with a margin that follows the window size: statuses at the top
/// left, rings at the top right, the controls along the bottom, and the panels only when asked for.
/// </summary>
public partial class Hud : CanvasLayer
{
#if false // Out of the build: copies of Hud fields built in Hud.cs, Hud.Slots.cs and Hud.Fields.cs.
    /// <summary>A player's panel names every achievement.</summary>
    static Talvizo.Core.Items.AchievementRules AchievementList { get; }
        = Talvizo.Core.Items.WorldRules.Achievements;
    PanelContainer? _achievementsPanel;
    VBoxContainer? _achievementRows;
    VBoxContainer? _achievementTop;
    string? _achievementCategory;

    /// <summary>The Bell Tower panel: its state, a ring, and a bag to draw from.</summary>
    PanelContainer? _towerPanel;
    TextureRect? _towerIcon;
    Label? _towerWhat;
    Label? _towerHeld;
    Label? _towerWhen;
    Button? _towerRing;
    Button? _towerTake;
    Button? _towerChoose;
    GridContainer? _towerChoices;
    (ushort X, ushort Y) _towerTile;
    double _towerReadyAt;

    /// <summary>
    /// The Offerings Board's panel: what the whole town has given, station by station.
    /// </summary>
    PanelContainer? _boardPanel;
    /// <summary>Every slot of a player's bag, held and empty.</summary>
    public const int InventorySlots = 128;

    const float DrawerSeconds = 0.18f;

    /// <summary>The art for this session; set before the Hud enters the tree.</summary>
    AssetRegistry? _assets;

    /// <summary>
    /// Past this many pixels of drag the drawer just snaps shut. A click's press and release
    /// rarely land on exactly the same pixel.
    /// </summary>
    const float DrawerSnapShut = 16f;

    public Talvizo.Core.Items.ItemCatalog? ItemRules { get; set; }

    VBoxContainer? _yourProfile;
    readonly HashSet<string> _myAchievements = [];
    IReadOnlyList<long> _myTotals;
    Func<string, string> _nameOf;

    /// <summary>How the completed and the untouched slots are framed apart at a glance.</summary>
    static readonly Color SlotBorder = new(0.28f, 0.30f, 0.38f, 1f);
    static readonly Color WornColor = new(0.35f, 0.78f, 0.50f, 1f);
#endif

    void RefreshAchievementTop(IReadOnlyList<Achievement> all, List<string> categories)
    {
        Clear(_achievementTop!);
        var earned = all.Count(a => _myAchievements.Contains(a.Id));
        // With no achievements, the overall bar shows empty instead of dividing by zero.
        _achievementTop!.AddChild(Bar(all.Count > 0 ? (double)earned / all.Count : 0,
            new Color(0.95f, 0.74f, 0.17f), new Color(1f, 0.93f, 0.6f),
            new Vector2(0, 7)), false, InternalMode.Disabled);
        var pips = new HBoxContainer();
        pips.AddThemeConstantOverride("separation", 4);
        foreach (var tier in Enum.GetValues<AchievementTier>())
        {
            var total = all.Count(a => a.Tier == tier);
            // Tiers that no achievement uses get no pip.
            if (total == 0) continue;
            pips.AddChild(Picture(AchievementSprite(
                "ach.mini." + tier.ToString().ToLowerInvariant(), "ach.mini.bronze"), 18), false, InternalMode.Disabled);
            var pip = Small($"{all.Count(a => a.Tier == tier && _myAchievements.Contains(a.Id))} / {total}",
                UiTheme.Ink, 11);
            pip.CustomMinimumSize = new Vector2(44, 0);
            pips.AddChild(pip, false, InternalMode.Disabled);
        }
        pips.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }, false, InternalMode.Disabled);
        pips.AddChild(Picture(_assets?.GetSprite("currency.laurel"), 16), false, InternalMode.Disabled);
        pips.AddChild(Small($"{all.Where(a => _myAchievements.Contains(a.Id)).Sum(a => a.Laurels):N0} Laurels earned",
            WornColor, 11), false, InternalMode.Disabled);
        _achievementTop.AddChild(pips, false, InternalMode.Disabled);
        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 3);
        foreach (var category in categories)
        {
            var current = category == _achievementCategory;
            var got = all.Count(a => a.Category == category && _myAchievements.Contains(a.Id));
            var total = all.Count(a => a.Category == category);
            var tab = new Button
            {
                // A tile per category: its icon, and the count reads underneath.
                CustomMinimumSize = new Vector2(39, 36), FocusMode = Control.FocusModeEnum.None,
                TooltipText = category,
            };
            // The selected tab gets the accent border at width 2, and the others get the slot
            // border at width 1. The same box serves normal, pressed and focus, so a click does
            // not change the look.
            var box = UiTheme.Box(current ? new Color(0.15f, 0.17f, 0.29f) : new Color(0.09f, 0.11f, 0.18f),
                current ? UiTheme.Accent : SlotBorder, current ? 2 : 1, 0, 0);
            foreach (var style in new[] { "normal", "pressed", "focus" })
            {
                tab.AddThemeStyleboxOverride(style, box);
            }
            tab.AddThemeStyleboxOverride("hover", UiTheme.Box(new Color(0.15f, 0.17f, 0.29f),
                current ? UiTheme.Accent : UiTheme.Ink, current ? 2 : 1, 0, 0));
            var inner = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
            // The negative spacing pulls the count up under the icon inside the 36-pixel tile.
            inner.AddThemeConstantOverride("separation", -1);
            var slug = CategorySlug(category);
            // The icon suffix is ".on" for the selected tab, ".off" when nothing in the category
            // is earned, and no suffix otherwise. The fallback icon keeps the same suffix.
            var quiet = current ? ".on" : got == 0 ? ".off" : "";
            var icon = Picture(
                AchievementSprite("ach.icon." + slug + quiet, "ach.icon.levels" + quiet), 18);
            icon.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            inner.AddChild(icon, false, InternalMode.Disabled);
            var count = Small($"{got}/{total}", current ? UiTheme.Ink : UiTheme.Muted, 9);
            count.HorizontalAlignment = HorizontalAlignment.Center;
            inner.AddChild(count, false, InternalMode.Disabled);
            tab.AddChild(inner, false, InternalMode.Disabled);
            // The content fills the button after it is added. A Button does not lay out its
            // children, so the anchors place them.
            inner.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            tab.Pressed += () => ShowAchievementCategory(category);
            tabs.AddChild(tab, false, InternalMode.Disabled);
        }
        _achievementTop.AddChild(tabs, false, InternalMode.Disabled);
        var selected = new HBoxContainer();
        selected.AddThemeConstantOverride("separation", 8);
        var name = new Label { Text = _achievementCategory ?? "" };
        name.AddThemeColorOverride("font_color", UiTheme.Accent);
        selected.AddChild(name, false, InternalMode.Disabled);
        selected.AddChild(Small($"{all.Count(a => a.Category == _achievementCategory && _myAchievements.Contains(a.Id))} of " +
            $"{all.Count(a => a.Category == _achievementCategory)} unlocked", UiTheme.Muted, 11), false, InternalMode.Disabled);
        _achievementTop.AddChild(selected, false, InternalMode.Disabled);
    }

    public void ShowAchievementCategory(string category)
    {
        _achievementCategory = category;
        RefreshAchievementList();
    }

    /// <summary>One achievement's row: the tier's own medal at the left, then the facts.</summary>
    Control AchievementCard(Achievement a, bool have, bool secret, string status, double? part)
    {
        var (bright, warm, deep) = MedalIcon.Colours(a.Tier);
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", UiTheme.Box(
            have ? new Color(0.11f, 0.13f, 0.22f) : new Color(0.09f, 0.11f, 0.18f),
            have ? warm : SlotBorder, 1));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new ColorRect
        {
            Color = have ? warm : deep,
            CustomMinimumSize = new Vector2(4, 44),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        }, false, InternalMode.Disabled);
        row.AddChild(Picture(MedalArt(a, have), 40), false, InternalMode.Disabled);
        var facts = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        facts.AddThemeConstantOverride("separation", 0);
        var name = new HBoxContainer();
        name.AddThemeConstantOverride("separation", 6);
        // Secrets hide both the name and the description until they are earned.
        var title = new Label { Text = secret ? "???" : a.Name };
        title.AddThemeColorOverride("font_color",
            have ? Colors.White : new Color(0.77f, 0.79f, 0.86f));
        name.AddChild(title, false, InternalMode.Disabled);
        var tier = Small(a.Tier.ToString(), bright, 9);
        tier.AddThemeStyleboxOverride("normal", UiTheme.Box(deep, warm, 1, 5, 0));
        tier.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        name.AddChild(tier, false, InternalMode.Disabled);
        facts.AddChild(name, false, InternalMode.Disabled);
        var words = Small(secret ? "A secret. Keep exploring!" : a.Description,
            new Color(0.62f, 0.66f, 0.76f), 11);
        words.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        words.CustomMinimumSize = new Vector2(250, 0);
        facts.AddChild(words, false, InternalMode.Disabled);
        var meter = new HBoxContainer();
        meter.AddThemeConstantOverride("separation", 7);
        // The bar appears only when the achievement is earned or its progress is known. Otherwise
        // only the status text is shown.
        if (have || part != null)
        {
            meter.AddChild(Bar(have ? 1 : part!.Value, warm, bright, new Vector2(200, 6)), false, InternalMode.Disabled);
        }
        meter.AddChild(Small(status, have ? WornColor : new Color(0.62f, 0.66f, 0.76f), 10), false, InternalMode.Disabled);
        facts.AddChild(meter, false, InternalMode.Disabled);
        row.AddChild(facts, false, InternalMode.Disabled);
        var stacked = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, CustomMinimumSize = new Vector2(52, 0) };
        stacked.AddThemeConstantOverride("separation", 1);
        // The laurel reward is drawn only when there is one, and it is dimmed until earned.
        if (a.Laurels > 0)
        {
            var laurel = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
            laurel.AddThemeConstantOverride("separation", 2);
            laurel.AddChild(Small($"+{a.Laurels}",
                have ? WornColor : new Color(0.62f, 0.66f, 0.76f), 12), false, InternalMode.Disabled);
            var mark = Picture(_assets?.GetSprite("currency.laurel"), 16);
            mark.Modulate = have ? Colors.White : new Color(0.55f, 0.58f, 0.66f);
            laurel.AddChild(mark, false, InternalMode.Disabled);
            stacked.AddChild(laurel, false, InternalMode.Disabled);
        }
        if (have)
        {
            // The 7×7 they ship does not survive an upscale, so this is a crisp tick of its own.
            stacked.AddChild(new TickMark { CustomMinimumSize = new Vector2(16, 10),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd, Colour = WornColor }, false, InternalMode.Disabled);
        }
        row.AddChild(stacked, false, InternalMode.Disabled);
        row.AddChild(new Control { CustomMinimumSize = new Vector2(2, 0) }, false, InternalMode.Disabled);
        card.AddChild(row, false, InternalMode.Disabled);
        return card;
    }
    void RefreshAchievementList()
    {
        Clear(_achievementRows!);
        var rows = new List<string>();
        var all = AchievementList.All;
        var categories = all.Select(a => a.Category).Distinct().ToList();
        // If the remembered category no longer exists, or none was set, the first category is
        // used. With no achievements this becomes null.
        if (_achievementCategory == null || !categories.Contains(_achievementCategory))
        {
            _achievementCategory = categories.FirstOrDefault();
        }

        ((Label)_achievementsPanel!.FindChild("Title", true, false)).Text = $"Achievements ({
            all.Count(a => _myAchievements.Contains(a.Id))} / {
            all.Count})";
        RefreshAchievementTop(all, categories);
        foreach (var a in all)
        {
            var have = _myAchievements.Contains(a.Id);
            var hide = a.Hidden && !have;
            // Only what the player can see moves the bar: showing how close a secret's numbers are
            // would tell them what it is and where it sits.
            var status = "";
            double? part = null;
            if (have)
            {
                status = "Done";
            }
            else if (a.Event == null && !hide)
            {
                var (soFar, of) = Progress(a);
                status = $"{Math.Min(soFar, of):N0} / {of:N0}";
                // The count and the bar are clamped at the goal. For example, 150 of 100 shows
                // "100 / 100" and a full bar, and a zero goal gives an empty bar instead of
                // dividing by zero.
                part = of > 0 ? Math.Min(1, (double)soFar / of) : 0;
            }
            // The text list covers every achievement in every category, while cards are built only
            // for the selected category.
            rows.Add((hide ? "???" : a.Name) + ": " + (status.Length > 0 ? status : "locked"));
            if (a.Category != _achievementCategory)
            {
                continue;
            }

            _achievementRows!.AddChild(AchievementCard(a, have, hide, status, part), false, InternalMode.Disabled);
        }
        // This list is rebuilt on every refresh and replaces the previous one.
        AchievementRowsShown = rows;
    }
    /// <summary>Opens the panel listing the medals, with your own set ticked off.</summary>
    void AddAchievementsButton(YourProfile p)
    {
        // The totals are kept from the profile, and the progress counts on the cards come from
        // them.
        _myTotals = p.Totals;
        var all = AchievementList.All;
        var got = all.Count(a => _myAchievements.Contains(a.Id));
        // The count on this button is fixed when the profile is shown. It only changes when the
        // button is built again.
        var earn = new Button { Text = $"Achievements ({got} / {all.Count})", FocusMode = Control.FocusModeEnum.None };
        earn.Pressed += ShowAchievements;
        _yourProfile!.AddChild(earn, false, InternalMode.Disabled);
    }

    // ---- the Bell Tower --------------------------------------------------------------------

    public event Action<IClientMessage>? BellTowerRequested;

    public bool BellTowerVisible => _towerPanel!.Visible;

    /// <summary>The Bell Tower panel's text, for a test.</summary>
    public string BellTowerText => $"{_towerWhat!.Text} | {_towerHeld!.Text} | {_towerWhen!.Text}";

    void BuildBellTower(Control root)
    {
        _towerPanel = MakePanel("Bell Tower", out var body, HideBellTower);
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        _towerIcon = new TextureRect
        {
            CustomMinimumSize = new Vector2(32, 32),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        var lines = new VBoxContainer();
        _towerWhat = new Label();
        _towerHeld = new Label();
        _towerWhen = new Label();
        _towerWhen.AddThemeColorOverride("font_color", UiTheme.Accent);
        lines.AddChild(_towerWhat, false, InternalMode.Disabled);
        lines.AddChild(_towerHeld, false, InternalMode.Disabled);
        lines.AddChild(_towerWhen, false, InternalMode.Disabled);
        head.AddChild(_towerIcon, false, InternalMode.Disabled);
        head.AddChild(lines, false, InternalMode.Disabled);
        body.AddChild(head, false, InternalMode.Disabled);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        _towerRing = new Button { Text = "Ring", FocusMode = Control.FocusModeEnum.None };
        // The tile is read when the button is pressed, so the request goes to whichever tower was
        // shown last.
        _towerRing.Pressed += () => BellTowerRequested?.Invoke(new BellTowerRing(_towerTile.X, _towerTile.Y));
        _towerTake = new Button { Text = "Take a stack", FocusMode = Control.FocusModeEnum.None };
        _towerTake.Pressed += () => BellTowerRequested?.Invoke(new BellTowerTake(_towerTile.X, _towerTile.Y));
        _towerChoose = new Button { Text = "Choose item", FocusMode = Control.FocusModeEnum.None };
        _towerChoose.Pressed += ToggleTowerChoices;
        actions.AddChild(_towerRing, false, InternalMode.Disabled);
        actions.AddChild(_towerTake, false, InternalMode.Disabled);
        actions.AddChild(_towerChoose, false, InternalMode.Disabled);
        body.AddChild(actions, false, InternalMode.Disabled);

        _towerChoices = new GridContainer { Columns = 8, Visible = false };
        _towerChoices.AddThemeConstantOverride("h_separation", 2);
        _towerChoices.AddThemeConstantOverride("v_separation", 2);
        body.AddChild(_towerChoices, false, InternalMode.Disabled);
        root.AddChild(_towerPanel, false, InternalMode.Disabled);
        _towerPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    public void ShowBellTower(BellTowerShown shown)
    {
        // Other panels are closed and the choices grid is folded only when the tower panel first
        // opens. A refresh of a panel that is already open leaves an open choices grid alone.
        if (!_towerPanel!.Visible)
        {
            HideStore();
            HideLock();
            HideErrands();
            HideSocial();
            _towerChoices!.Visible = false;
        }
        _towerTile = (shown.X, shown.Y);
        // An empty ItemId means the tower has no item chosen yet.
        var chosen = shown.ItemId.Length > 0;
        _towerIcon!.Texture = chosen ? _assets?.GetTrimmedSprite(shown.ItemId) : _assets?.GetSprite("block.bell_tower");
        _towerWhat!.Text = chosen ? "Gathers: " + _nameOf(shown.ItemId) : "Choose what it gathers.";
        _towerHeld!.Text = $"Holds {shown.Quantity:N0} / {BellTowerShown.MaxQuantity:N0}";
        // The server sends a relative wait, and this turns it into an absolute time on the
        // engine's clock so each refresh can recompute what is left. For example, at 120 000 ms on
        // the clock with 90 s to go, the ready time is 210. Zero means ready now.
        _towerReadyAt = shown.ReadyInSeconds == 0 ? 0 : Time.GetTicksMsec() / 1000.0 + shown.ReadyInSeconds;
        // Take needs stock, and a new item can be chosen only when the tower holds nothing.
        _towerTake!.Disabled = shown.Quantity == 0;
        _towerChoose!.Disabled = shown.Quantity != 0;
        // This runs after the label text is set, because UpdateTowerWait reads it.
        UpdateTowerWait();
        _towerPanel.Visible = true;
        // The panel shrinks back to fit, since the text lengths change between towers.
        _towerPanel.ResetSize();
    }

    /// <summary>Presses one of the panel's buttons, for a test.</summary>
    public void PressBellTower(string button)
    {
        // Any name other than "ring" or "take" presses Choose.
        var b = button switch
        {
            "ring" => _towerRing,
            "take" => _towerTake,
            _ => _towerChoose,
        };
        b!.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>Chooses an item from the list at <paramref name="index"/>, for a test.</summary>
    public void PickBellTowerChoice(int index)
    {
        // Indexes past the last chip do nothing.
        if (index < _towerChoices!.GetChildCount())
        {
            (_towerChoices.GetChild(index) as Button)?.EmitSignal(BaseButton.SignalName.Pressed);
        }
    }

    public void HideBellTower()
    {
        _towerPanel!.Visible = false;
        // Hiding the panel also folds the choices grid, so it opens folded next time.
        _towerChoices!.Visible = false;
    }

    void UpdateTowerWait()
    {
        var wait = _towerReadyAt - Time.GetTicksMsec() / 1000.0;
        // Ring stays disabled while the wait runs and while no item is chosen. The "not chosen"
        // state is read back from the label text set in ShowBellTower, so that wording and this
        // prefix must change together.
        _towerRing!.Disabled = wait > 0 || _towerWhat!.Text.StartsWith("Choose");
        if (wait <= 0)
        {
            _towerWhen!.Text = "Ready to ring";
            return;
        }
        // Rounding up before formatting means the display never shows less time than remains. For
        // example, 3599.2 s becomes 3600 s, shown as "1 h 0 min", and 61 s shows as "2 min".
        var left = TimeSpan.FromSeconds(Math.Ceiling(wait));
        _towerWhen!.Text = left.TotalHours >= 1
            ? $"Rings again in {(int)left.TotalHours} h {left.Minutes} min"
            : $"Rings again in {Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} min";
    }

    /// <summary>Lists what the bag holds, for the player to choose which item it gathers.</summary>
    void ToggleTowerChoices()
    {
        if (_towerChoices!.Visible)
        {
            _towerChoices.Visible = false;
            _towerPanel!.ResetSize();
            return;
        }
        // QueueFree only frees at the end of the frame, so the old chips still count as children
        // until then. Every opening rebuilds the list from the current bag.
        foreach (var old in _towerChoices.GetChildren())
        {
            old.QueueFree();
        }
        // This walks the bag in slot order and keeps each item id once. It drops items the catalog
        // marks as staying in the bag and caps the list at 40 chips. Without ItemRules, nothing is
        // filtered out.
        var held = Enumerable.Range(0, InventorySlots)
            .Select(n => ItemIdAt(n)).OfType<string>().Distinct()
            .Where(id => ItemRules?.Get(id) is not { StaysInBag: true })
            .Take(40).ToList();
        // The grid is still built, empty, and line 437 keeps it hidden in that case.
        if (held.Count == 0)
        {
            Flash("Your bag is empty: hold some of what it should gather.");
        }
        foreach (var item in held)
        {
            var chip = new Button
            {
                CustomMinimumSize = new Vector2(30, 30), TooltipText = _nameOf(item),
                FocusMode = Control.FocusModeEnum.None,
            };
            chip.AddChild(new TextureRect
            {
                Texture = _assets?.GetTrimmedSprite(item),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                AnchorRight = 1, AnchorBottom = 1,
                OffsetLeft = 4, OffsetTop = 4, OffsetRight = -4, OffsetBottom = -4,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            }, false, InternalMode.Disabled);
            chip.Pressed += () =>
            {
                BellTowerRequested?.Invoke(new BellTowerChoose(_towerTile.X, _towerTile.Y, item));
                // The grid folds as soon as the request is sent, without waiting for a reply.
                _towerChoices.Visible = false;
                _towerPanel!.ResetSize();
            };
            _towerChoices.AddChild(chip, false, InternalMode.Disabled);
        }
        _towerChoices.Visible = held.Count > 0;
        _towerPanel!.ResetSize();
    }
    // ---- the Offerings Board -----------------------------------------------------------

    public event Action<IClientMessage>? BoardRequested;

    /// <summary>The stations the board is showing, for tests to read.</summary>
    public BoardState? ShownBoard { get; private set; }
    public bool BoardPanelVisible => _boardPanel!.Visible;
    /// <summary>
    /// The size is multiplied by the canvas scale, so it comes out in screen pixels rather than
    /// layout units.
    /// </summary>
    public Vector2 BoardPanelSize => _boardPanel!.Size * _boardPanel.GetGlobalTransformWithCanvas().Scale;
}
