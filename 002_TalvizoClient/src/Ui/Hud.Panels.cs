using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.World;
using Talvizo.Core.Protocol;
using Godot;

namespace Talvizo.Client.Ui;

/// <summary>
/// The in-game HUD, built in code: the menu strip in the top-right and the panels it opens.
/// </summary>
public partial class Hud : CanvasLayer
{
    private static (HSlider slider, Label readout) RainSlider(VBoxContainer parent, string name)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(new Label { Text = name, CustomMinimumSize = new Vector2(80f, 0) });
        HSlider slider = new()
        {
            MinValue = ItemRainSet.MinSpeed,
            MaxValue = ItemRainSet.MaxSpeed,
            Step = 1,
            Value = 3,
            CustomMinimumSize = new Vector2(110, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            FocusMode = Control.FocusModeEnum.None,
        };
        // RainSpeeds is indexed value − 1, so slider values 1..5 map to entries 0..4; the default
        // value 3 matches RainSpeeds[2]. RainSpeeds must hold at least five entries.
        Label readout = new() { Text = RainSpeeds[2], CustomMinimumSize = new Vector2(64f, 0) };
        // The slider's step of 1 keeps value a whole number within 1..5, so the index stays in
        // range.
        slider.ValueChanged += value => readout.Text = RainSpeeds[(int)value - 1];
        row.AddChild(slider);
        row.AddChild(readout);
        parent.AddChild(row);
        return (slider, readout);
    }

    /// <summary>Shows the item-rain settings for a tile.</summary>
    public void ShowItemRain(int x, int y, string settings, string machineId)
    {
        _rainTile = (x, y);
        // -1 means no inventory slot has been picked for this tile yet.
        _rainSlot = -1;
        // Item, fall then spin, as "item|fallspeed|spinspeed"; defaults to 3, 3.
        string item = machineId;
        int fall = 3;
        int spin = 3;
        // The settings are used only when there are exactly three parts and both speeds parse;
        // anything else, including null, keeps the machine's item with speeds 3 and 3.
        if (settings?.Split('|') is [string f, string s, string t]
            && int.TryParse(s, out int fallParsed)
            && int.TryParse(t, out int spinParsed))
        {
            (item, fall, spin) = (f, Math.Clamp(fallParsed, 1, 5), Math.Clamp(spinParsed, 1, 5));
        }

        _rainFall.Value = fall;
        _rainSpin.Value = spin;
        ShowRainItem(item);
        _rainPanel.Visible = true;
    }

    public void HideItemRain()
    {
        _rainPanel.Visible = false;
        PickingForRain = null;
    }

    private void ShowRainItem(string itemId)
    {
        _rainItem = itemId;
        Texture2D? sprite = _assets?.GetSprite(itemId);
        _rainIcon.Texture = sprite;
        _rainName.Text = _nameOf(itemId);
        _rainPreview.Color = RainColourOf?.Invoke(itemId) ?? new Color(0.6f, 0.7f, 0.85f);
        // The comparison models show the chosen item too, whatever it is.
        foreach (TextureRect model in _rainPreviewItems)
        {
            model.Texture = sprite;
        }
    }

    /// <summary>Lets you pick which inventory item to rain: clicking one in the bag fills the
    /// panel. Escape cancels the pick.</summary>
    public void StartPickingForRain()
    {
        // Picking needs a tile the rain settings were opened for; without one this does nothing.
        if (_rainTile is not { } tile)
        {
            return;
        }

        PickingForRain = tile;
        _rainPanel.Visible = false;
        SetInventoryOpen(true);
        Flash("Click an item in your inventory to rain it (Esc cancels)");
    }

    private bool PickedForRain(int slot)
    {
        if (PickingForRain is not { } tile)
        {
            return false;
        }

        // Returning true while picking means the click is consumed either way, so an out-of-range
        // or empty slot does not also act as a normal inventory click.
        if (slot < 0 || slot >= InventorySlots || _shown?[slot] is not { } stack)
        {
            return true; // an empty slot: nothing to rain, keep picking
        }

        PickingForRain = null;
        _rainSlot = slot;
        ShowRainItem(stack.ItemId);
        _rainPanel.Visible = true;
        return true;
    }

    public void StopPickingForRain()
    {
        if (PickingForRain is null)
        {
            return;
        }

        PickingForRain = null;
        // Cancelling the pick brings back the rain panel that StartPickingForRain hid.
        _rainPanel.Visible = true;
    }

    // ------- The Splice Journal -------

    /// <summary>True while the journal is open.</summary>
    public bool JournalVisible => _journalPanel.Visible;

    /// <summary>How many splices the open journal page shows, and how many it holds.</summary>
    public (int shown, int held) JournalShown =>
        (_journalGrid.GetChildCount(), _journal.Count(e => e.Chapter == _journalChapter && e.Result.Length > 0));

    private void BuildJournal(Control root)
    {
        _journalPanel = MakePanel("Splice Journal", out VBoxContainer body, () => _journalPanel.Visible = false);

        HBoxContainer header = new();
        header.AddThemeConstantOverride("separation", 10);
        Label blurb = new()
        {
            Text = "Every splice you discover is written down here.",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        blurb.AddThemeFontSizeOverride("font_size", 11);
        blurb.AddThemeColorOverride("font_color", UiTheme.Muted);
        header.AddChild(blurb);

        VBoxContainer stats = new() { CustomMinimumSize = new Vector2(170, 0) };
        _journalCount = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _journalCount.AddThemeFontSizeOverride("font_size", 12);
        stats.AddChild(_journalCount);
        _journalBar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(170, 8), MinValue = 0, MaxValue = 1, Step = 0 };
        _journalBar.AddThemeStyleboxOverride("background", UiTheme.Box(new Color(0.04f, 0.05f, 0.10f), SlotBorder, 1));
        _journalBar.AddThemeStyleboxOverride("fill", UiTheme.Box(UiTheme.Accent, UiTheme.Accent, 0));
        stats.AddChild(_journalBar);
        header.AddChild(stats);
        body.AddChild(header);

        _journalTabs = new HBoxContainer();
        _journalTabs.AddThemeConstantOverride("separation", 4);
        body.AddChild(_journalTabs);

        ScrollContainer scroll = new() { CustomMinimumSize = new Vector2(474, 180), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _journalGrid = new GridContainer { Columns = 3 };
        _journalGrid.AddThemeConstantOverride("h_separation", 6);
        _journalGrid.AddThemeConstantOverride("v_separation", 6);
        scroll.AddChild(_journalGrid);
        body.AddChild(scroll);

        _journalChapterLine = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(450, 0) };
        _journalChapterLine.AddThemeFontSizeOverride("font_size", 11);
        body.AddChild(_journalChapterLine);

        root.AddChild(_journalPanel);
        _journalPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>Takes the splices you have discovered and redraws the page.</summary>
    public void SetJournal(YourJournal journal)
    {
        _journal = journal.Entries;
        if (_journalPanel.Visible)
        {
            // A closed journal is not redrawn; ToggleJournal refreshes it when opened.
            RefreshJournal();
        }
    }

    public void ToggleJournal()
    {
        if (_journalPanel.Visible)
        {
            _journalPanel.Visible = false;
            return;
        }

        // The journal closes the other large windows first, so only one of them is open at a time.
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        _achievementsPanel.Visible = false;
        _journalPanel.Visible = true;
        RefreshJournal();
    }

    /// <summary>Turns to a chapter's page, as a chapter name in a quest does.</summary>
    public void ShowJournalChapter(int chapter)
    {
        // Clamped to a valid chapter index, so a quest naming an unknown chapter turns to the
        // first or last page.
        _journalChapter = Mathf.Clamp(chapter, 0, SpliceJournal.Chapters.Count - 1);
        RefreshJournal();
    }

    /// <summary>Redraws the journal: the book's progress, the chapter tabs, and one card per splice found in the open chapter.</summary>
    private void RefreshJournal()
    {
        int found = _journal.Count(e => e.Result.Length > 0);
        _journalCount.Text = $"{found:N0} of {_journal.Count:N0} splices found";
        _journalBar.Value = _journal.Count > 0 ? (double)found / _journal.Count : 0;
        SpliceJournal.Chapter chapter = SpliceJournal.Chapters[_journalChapter];
        _journalChapterLine.Text = $"{chapter.Title}: {JournalShown.held} of {_journal.Count(InJournalChapter)} found here.";

        Clear(_journalTabs);
        for (int i = 0; i < SpliceJournal.Chapters.Count; i++)
        {
            int index = i;
            Button tab = new() { Text = SpliceJournal.Chapters[i].Title, ToggleMode = true, ButtonPressed = i == _journalChapter, FocusMode = Control.FocusModeEnum.None };
            tab.Pressed += () => ShowJournalChapter(index);
            _journalTabs.AddChild(tab);
        }

        Clear(_journalGrid);
        foreach (JournalEntry e in _journal.Where(e => InJournalChapter(e) && e.Result.Length > 0))
        {
            PanelContainer card = new() { CustomMinimumSize = new Vector2(JournalCardWidth, JournalCardHeight) };
            card.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SlotBorder, 1));
            string grows = GrowsOf(e.Result);
            card.TooltipText = $"{_nameOf(e.SeedA)} + {_nameOf(e.SeedB)}{(grows is null ? "" : $"\nGrows {_nameOf(grows)}")}\nRarity {e.Rarity}";
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(new TextureRect
            {
                Texture = _assets?.GetSprite(e.Result),
                CustomMinimumSize = new Vector2(32, 32),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
            VBoxContainer text = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            text.AddChild(new Label { Text = _nameOf(e.Result), ClipText = true, CustomMinimumSize = new Vector2(JournalCardWidth - 50, 0) });
            Label recipe = new() { Text = $"{ShortName(_nameOf(e.SeedA))} + {ShortName(_nameOf(e.SeedB))}" };
            recipe.AddThemeFontSizeOverride("font_size", 10);
            recipe.AddThemeColorOverride("font_color", UiTheme.Muted);
            text.AddChild(recipe);
            row.AddChild(text);
            card.AddChild(row);
            _journalGrid.AddChild(card);
        }
    }

    /// <summary>"Edge Reprise" is long; a lock's owner line is narrow, so show the first word.</summary>
    private static string ShortName(string name) => name.Length > 8 ? name.Split(' ')[0] : name;

    // ------- My Worlds -------

    /// <summary>True while the My Worlds panel is open.</summary>
    public bool MyWorldsVisible => _myWorldsPanel.Visible;

    private void BuildMyWorlds(Control root)
    {
        _myWorldsPanel = MakePanel("My Worlds", out VBoxContainer body, () => _myWorldsPanel.Visible = false);
        body.CustomMinimumSize = new Vector2(300, 0);
        _myWorldsSearch = new LineEdit { PlaceholderText = "Search your worlds", ClearButtonEnabled = true, MaxLength = 24 };
        _myWorldsSearch.TextChanged += _ => FillMyWorlds();
        body.AddChild(_myWorldsSearch);
        ScrollContainer scroll = new()
        {
            CustomMinimumSize = new Vector2(0, 220),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _myWorldsRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(_myWorldsRows);
        body.AddChild(scroll);
        _myWorldsAreas = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(300, 0),
        };
        _myWorldsAreas.AddThemeFontSizeOverride("font_size", 11);
        _myWorldsAreas.AddThemeColorOverride("font_color", new Color(0.72f, 0.75f, 0.84f));
        body.AddChild(_myWorldsAreas);
        root.AddChild(_myWorldsPanel);
    }

    /// <summary>Adds a My Worlds button, with your count of world locks, to your own profile.</summary>
    private void AddMyWorldsButton(YourProfile p)
    {
        _myWorldsFrom = p;
        Button button = new() { Text = $"My Worlds ({p.Worlds.Count})", FocusMode = Control.FocusModeEnum.None };
        button.Pressed += () => { ShowMyWorlds(); };
        _yourProfile.AddChild(button);
    }

    /// <summary>Lists your own world locks (and area locks) and lets you go to each.</summary>
    public void ShowMyWorlds()
    {
        HidePlayerPanel();
        _myWorldsSearch.Text = "";
        FillMyWorlds();
        _myWorldsPanel.Visible = true;
    }

    private void FillMyWorlds()
    {
        foreach (Node child in _myWorldsRows.GetChildren())
        {
            // Children are removed before QueueFree so the rows vanish at once rather than at the
            // end of the frame, before the new rows are added.
            _myWorldsRows.RemoveChild(child);
            child.QueueFree();
        }

        YourProfile? profile = _myWorldsFrom;
        string query = _myWorldsSearch.Text.Trim();
        // The search matches any part of a world name, ignoring case; an empty query shows every
        // world.
        List<string> shown = (profile?.Worlds ?? Enumerable.Empty<string>()).Where(w =>
            query.Length == 0 || w.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Having no worlds at all and a search with no match each show their own message; both are
        // checked before the rows are added.
        if (profile is null || profile.Worlds.Count == 0)
        {
            _myWorldsRows.AddChild(new Label { Text = "None yet: place a world lock to make a world yours.", Modulate = new Color(1, 1, 1, 0.7f) });
        }
        else if (shown.Count == 0)
        {
            _myWorldsRows.AddChild(new Label { Text = "No world by that name.", Modulate = new Color(1, 1, 1, 0.7f) });
        }

        foreach (string world in shown)
        {
            // Copies the loop variable so each Go button joins its own world.
            string target = world;
            _myWorldsRows.AddChild(Row(world, "world lock", StaffRole.Player, ("Go", () =>
            {
                _myWorldsPanel.Visible = false;
                JoinFriendRequested?.Invoke(target);
            })));
        }

        MyWorldsShown = shown;
        // At most eight area-lock worlds are named, then the rest are counted; with 11 it reads
        // "in a, …, h and 3 more". No area locks leaves the line empty and hidden.
        _myWorldsAreas.Text = profile is null || profile.AreaLocks <= 0 ? ""
            : $"Area locks: {profile.AreaLocks} (in {string.Join(", ", profile.AreaWorlds.Take(8))}" +
                (profile.AreaWorlds.Count > 8 ? $" and {profile.AreaWorlds.Count - 8} more" : "") + ")";
        _myWorldsAreas.Visible = _myWorldsAreas.Text.Length > 0;
    }

    /// <summary>Asks to buy a Store offer.</summary>
    public event Action<string>? StoreBuyRequested;

    /// <summary>Denies or grants access (or transfers ownership) on the open lock, for the
    /// people you mean; the server decides whether you are allowed.</summary>
    public event Action<int, int, LockAccessOp, string>? LockAccessRequested;

    /// <summary>Opens or closes the world to everyone; the server checks it is your lock.</summary>
    public event Action<int, int, bool>? LockPublicRequested;
    /// <summary>Toggles whether the lock's other guards protect only blocks (the server checks it's your lock).</summary>
    public event Action<int, int, bool>? LockOnlyBlocksRequested;

    /// <summary>Where the gem counter sits on the screen (global coordinates) — the place gem
    /// chips fly to.</summary>
    public Vector2 GemCounterPosition => _gemIcon.GetGlobalRect().GetCenter();

    /// <summary>The last "X bought" line, while it is on screen.</summary>
    public string LastPurchaseText => _purchaseLabel.Visible ? _purchaseLabel.Text : "";

    /// <summary>The gems you hold (from the feed's profile).</summary>
    public uint Gems { get; private set; }

    /// <summary>True while the Store window is open.</summary>
    public bool StoreVisible => _storePanel.Visible;

    /// <summary>The open Store's rectangle on the screen.</summary>
    public Rect2 StoreRect => _storePanel.GetGlobalRect();

    /// <summary>True while a lock's settings are shown.</summary>
    public bool LockPanelVisible => _lockPanel.Visible;

    /// <summary>The lock on show, if any.</summary>
    public LockInfo? ShownLock { get; private set; }

    /// <summary>The offers on show — the feed's.</summary>
    public IReadOnlyList<WireOffer> Offers => _offers;

    /// <summary>The zone banner's text, if one is showing.</summary>
    public string RealmText => _realmLabel.Visible ? _realmLabel.Text : "";

    /// <summary>Sets how an item's name is looked up from its id.</summary>
    public void SetItemNames(Func<string, string> nameOf) => _nameOf = nameOf;

    // ------- Building blocks -------

    private void BuildPanels(Control root)
    {
        // The top-right strip: gems, level and the panel buttons.
        VBoxContainer corner = new() { Alignment = BoxContainer.AlignmentMode.End };
        HBoxContainer chip = new() { Alignment = BoxContainer.AlignmentMode.End, MouseFilter = Control.MouseFilterEnum.Ignore };
        chip.AddThemeConstantOverride("separation", 2);
        _gemIcon = new TextureRect
        {
            CustomMinimumSize = new Vector2(20, 20),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        chip.AddChild(_gemIcon);
        _gemsLabel = new Label { Text = "0", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        chip.AddChild(_gemsLabel);
        corner.AddChild(chip);
        _levelBar = new ProgressBar
        {
            CustomMinimumSize = new Vector2(100, 10),
            ShowPercentage = false,
            MinValue = 0,
            MaxValue = 1,
            Value = 0,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _levelBar.AddThemeStyleboxOverride("background", UiTheme.Box(UiTheme.Panel, SlotBorder, 1));
        _levelBar.AddThemeStyleboxOverride("fill", UiTheme.Box(UiTheme.Accent, UiTheme.Accent, 0));
        _levelBar.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _xpLabel = new Label { Text = "", VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _xpLabel.AddThemeColorOverride("font_color", new Color(0.82f, 0.85f, 0.92f));
        corner.AddThemeConstantOverride("separation", 5);
        BuildLaurels(corner, root);
        BuildFriends(corner, root);
        BuildTrade(root);
        BuildVending(root);
        BuildTileText(root);
        BuildBoard(root);
        BuildDisplay(root);
        BuildBellTower(root);
        BuildPalette(root);
        BuildMyWorlds(root);
        BuildWorldNamePrompt(root);
        BuildTank(root);
        corner.AddChild(IconButton("hud.store", "Store (B)", ToggleStore));
        root.AddChild(corner);
        // Anchored top-right with an 8-pixel margin; growing leftward and downward keeps the strip
        // against that corner as buttons are added.
        corner.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 8);
        corner.GrowHorizontal = Control.GrowDirection.Begin;
        corner.GrowVertical = Control.GrowDirection.End;
        _corner = corner;
        BuildEvents(root);
        BuildRunClock(root);
        BuildPaths(root);
        BuildCustomize(root);
        BuildFarming(root);
        _realmLabel = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddChild(_realmLabel);
        // Across the top of the screen, centred.
        _realmLabel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide, Control.LayoutPresetMode.Minsize, 8);

        BuildStore(root);

        _lockPanel = MakePanel("Lock", out VBoxContainer lockBody, HideLock);
        // Finds the title label MakePanel created, by its node name, so the lock's title can be
        // set per lock.
        _lockTitle = (Label)_lockPanel.FindChild("Title", true, false)!;
        _lockOwner = new Label();
        _lockSize = new Label();
        _lockPublic = new CheckBox { Text = "Public (anyone may build)", FocusMode = Control.FocusModeEnum.None };
        _lockPublic.Toggled += on =>
        {
            // _refreshingLock guards against the checkbox's own Toggled firing while the panel is
            // filled from a lock, which would send the shown value back to the server as a
            // request.
            if (!_refreshingLock && ShownLock is { } info)
            {
                // The lock's coordinates are cast to int for the event; the server checks
                // ownership.
                LockPublicRequested?.Invoke((int)info.X, (int)info.Y, on);
            }
        };
        lockBody.AddChild(_lockOwner);
        lockBody.AddChild(_lockSize);
        lockBody.AddChild(_lockPublic);
        _lockOnlyBlocks = new CheckBox { Text = "Only blocks (claim the blocks touching it, not empty air)", FocusMode = Control.FocusModeEnum.None, TooltipText = "On: the lock claims the blocks touching it, then the blocks touching those, until it's used up. Off: air and blocks alike." };
        _lockOnlyBlocks.Toggled += on =>
        {
            if (!_refreshingLock && ShownLock is { } info) { LockOnlyBlocksRequested?.Invoke((int)info.X, (int)info.Y, on); }
        };
        lockBody.AddChild(_lockOnlyBlocks);
        lockBody.AddChild(new Label { Text = "Access:" });
        _lockAccessRows = new VBoxContainer();
        lockBody.AddChild(_lockAccessRows);
        _lockPick = new Button { Text = "Add person (click them)", FocusMode = Control.FocusModeEnum.None, TooltipText = "Then click a player in this world: they're asked, and get access once they accept" };
        _lockPick.Pressed += StartPickingForLock;
        lockBody.AddChild(_lockPick);
        _lockLeave = new Button { Text = "Leave this lock", FocusMode = Control.FocusModeEnum.None };
        // An empty name with Remove asks to take yourself off the lock's access list.
        _lockLeave.Pressed += () => RequestAccess(LockAccessOp.Remove, "");
        lockBody.AddChild(_lockLeave);
        root.AddChild(_lockPanel);
        _lockPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    private PanelContainer MakePanel(string title, out VBoxContainer body, Action close)
    {
        PanelContainer panel = new() { Visible = false };
        panel.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SlotBorder, 2));
        MarginContainer margin = new();
        foreach (string side in new[] { "left", "top", "right", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 10);
        }

        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 6);
        HBoxContainer titleRow = new();
        // The label is named "Title" so callers can find it later, as the lock panel does to
        // change its heading.
        Label label = new() { Name = "Title", Text = title, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        Button closeButton = new() { Text = "X", FocusMode = Control.FocusModeEnum.None };
        closeButton.Pressed += close;
        titleRow.AddChild(label);
        titleRow.AddChild(closeButton);
        body.AddChild(titleRow);

        // Every panel holds its rows in a ScrollContainer; FitPanels() sets its size from the
        // space the content needs and the space the screen has.
        ScrollContainer scroll = new()
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        // The body fills the scroll's width so rows with ExpandFill stretch across the panel.
        body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(body);
        margin.AddChild(scroll);
        panel.AddChild(margin);
        // Registering the panel here is what lets FitPanels size and centre it; a panel built
        // without MakePanel is never fitted.
        _fitted.Add((panel, scroll, body));
        return panel;
    }

    /// <summary>The area panels are laid out in: the screen inset by a gap, above the bag
    /// drawer (and its tab, when shown).</summary>
    public Rect2 PanelArea
    {
        get
        {
            Rect2 screen = ScreenRect;
            float top = screen.Position.Y + PanelGap;
            // The bottom is the drawer's screen-top edge: its top when shut, its tab's when open.
            float bottom = _drawerTab is { } tab && tab.IsVisibleInTree()
                ? Math.Min(BagRect.Position.Y, tab.GetGlobalRect().Position.Y)
                : BagRect.Position.Y;
            // The bottom is kept at least 160 below the top, so the area never has zero or
            // negative height when the drawer sits high on the screen.
            float screenBottom = Math.Max(top + 160f, bottom - PanelGap);
            // The width is the screen width less an 8-pixel inset on each side, counted from the
            // left inset.
            return new Rect2(screen.Position.X + PanelGap, top,
                screen.Size.X - 2 * PanelGap, screenBottom - top);
        }
    }

    /// <summary>Sizes each open panel's scroll area from its content and the panel area, then
    /// centres the panel in that area.</summary>
    private void FitPanels()
    {
        // The Store and Trade windows are fitted by their own code before the shared panels.
        FitStore();
        FitTrade();
        Rect2 area = PanelArea;
        foreach ((PanelContainer panel, ScrollContainer scroll, Control content) in _fitted)
        {
            // Hidden panels are skipped; they are sized when next shown and fitted.
            if (!panel.Visible)
            {
                continue;
            }

            Vector2 need = content.GetCombinedMinimumSize();
            // PanelChrome leaves room for the panel's margins and border; the floors of 120 wide and
            // 80 high keep a panel usable on a tiny window, even if it then spills past
            // the area.
            float maxWidth = Math.Max(120f, area.Size.X - PanelChrome);
            float maxHeight = Math.Max(80f, area.Size.Y - PanelChrome);
            // The vertical bar appears only when the content is taller than the area allows, so
            // that case is decided first and the width and height both depend on it.
            bool needsV = need.Y > maxHeight;
            // A vertical scroll bar takes width, so its room is added before capping at maxWidth;
            // otherwise the bar would cover the right edge of the rows.
            float width = Math.Min(need.X + (needsV ? ScrollBarRoom : 0f), maxWidth);
            // The extra height for a horizontal bar is added only when the width, including any
            // vertical bar's room, would overflow maxWidth, since that is when the horizontal bar
            // shows.
            float height = Math.Min(need.Y + (need.X + (needsV ? ScrollBarRoom : 0f) > maxWidth ? ScrollBarRoom : 0f), maxHeight);
            Vector2 size = new(width, height);
            // Sizes and positions are written only when they change, so a per-frame call does not
            // keep resetting layout.
            if (scroll.CustomMinimumSize != size)
            {
                scroll.CustomMinimumSize = size;
            }

            // The panel's own minimum size is read after the scroll's size is set, so it includes
            // the margins and title row around the new scroll size.
            Vector2 panelSize = panel.GetCombinedMinimumSize();
            // Half the spare space on each side centres the panel; the Max(0, ...) pins an
            // oversized panel to the area's top-left rather than a negative offset. Round() keeps
            // it on whole pixels.
            Vector2 position = (
                area.Position + new Vector2(Math.Max(0, (area.Size.X - panelSize.X) / 2), Math.Max(0, (area.Size.Y - panelSize.Y) / 2))).Round();
            if (panel.Size != panelSize)
            {
                panel.Size = panelSize;
            }

            if (panel.GlobalPosition != position)
            {
                panel.GlobalPosition = position;
            }
        }

        PlaceStoreCrest();
    }

    /// <summary>How many gem chips have flown.</summary>
    public int GemsFlown { get; private set; }
}
