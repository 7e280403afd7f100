/*
 * Builds and runs three HUD panels from server data: a countdown clock for a timed run with a win
 * or time-out banner, a staff history dialog that filters actions by tab and loads more on
 * request, and the item rain machine's controls with a small preview. The Build methods create the
 * nodes and store them in fields, so they must run before any Show, Refresh or Process call. Show
 * methods copy a server reading into fields, and Refresh methods redraw from those fields.
 * ProcessRunClock runs every frame and moves the clock forward between readings. Buttons do not
 * change state directly: they raise events or StaffCommandRequested, and the server's reply comes
 * back through ShowHistory or ShowRunState.
 */
namespace Talvizo.Client.Ui;

using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;

/// <summary>
/// The whole interface from server data: the haunted run clock, the staff history, the item rain
/// machine and the other panels.
/// </summary>
public partial class Hud : CanvasLayer
{
    // ------------------------------------------ the haunted run clock ------------------------------------------

    void BuildRunClock(Control root)
    {
        // The clock starts hidden and ignores the mouse, so it never takes clicks meant for the
        // world below. ShowRunState shows it only while a run is Running.
        _runClock = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _runClock.AddThemeStyleboxOverride("panel", UiTheme.Box(
            new Color(0.07f, 0.04f, 0.11f, 0.88f), new Color(0.95f, 0.53f, 0.17f, 1f), 2, 10, 8));
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        // This placeholder text is replaced by RefreshRunClock on the first reading.
        _runTime = new Label { Text = "0:00.0", MouseFilter = Control.MouseFilterEnum.Ignore };
        _runTime.AddThemeFontSizeOverride("font_size", 22);
        _runTime.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.54f));
        _runTarget = new Label { MouseFilter = Control.MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center };
        _runTarget.AddThemeFontSizeOverride("font_size", 13);
        _runTarget.AddThemeColorOverride("font_color", new Color(0.78f, 0.72f, 0.88f));
        row.AddChild(_runTime);
        row.AddChild(_runTarget);
        _runClock.AddChild(row);
        root.AddChild(_runClock);
        // The clock is pinned to the top centre at its minimum size, with a 62 px margin from the
        // top edge.
        _runClock.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize,
            62);

        // The banner is a separate node from the clock. It can stay on screen after the run ends,
        // while the clock is already hidden.
        _runBanner = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _runBanner.AddThemeFontSizeOverride("font_size", 30);
        _runBanner.AddThemeConstantOverride("outline_size", 8);
        _runBanner.AddThemeColorOverride("font_outline_color", new Color(0.07f, 0.03f, 0.1f));
        root.AddChild(_runBanner);
        _runBanner.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.HcenterWide,
            Control.LayoutPresetMode.Minsize);
        // The preset anchors the banner to the vertical middle, so this offset lifts its top edge
        // 120 px above the centre.
        _runBanner.OffsetTop = -120;
    }

    /// <summary>One poller reading on the run.</summary>
    public void ShowRunState(HauntedRunState state, bool frostpeak = false)
    {
        // This reading is the base that ProcessRunClock adds to between readings. ElapsedMs is
        // converted to seconds, so 12345 ms becomes 12.345.
        _runStatus = state.Status;
        _runElapsed = state.ElapsedMs / 1000.0;
        _runLimit = state.LimitSeconds;
        // Any status other than Running hides the clock, even while a result banner is showing.
        _runClock.Visible = state.Status == HauntedRunStatus.Running;
        // The limit is shown without tenths, so a limit of 90 seconds reads "/ 1:30".
        _runTarget.Text = "/ " + Clock(_runLimit, false);
        switch (state.Status)
        {
            case HauntedRunStatus.Won:
                // Both texts begin with the final time to the tenth; frostpeak only changes the
                // words after it.
                _runBanner.Text = frostpeak
                    ? Clock(_runElapsed, true) + "  —  You reached the Frost King!"
                    : Clock(_runElapsed, true) + "  —  You beat the Haunted Run!";
                _runBanner.AddThemeColorOverride("font_color", new Color(0.49f, 1f, 0.6f));
                _runBanner.Visible = true;
                // The banner stays up for 5 seconds. ProcessRunClock counts this down with the
                // frame delta.
                _runBannerLeft = 5;
                break;
            case HauntedRunStatus.TimedOut:
                _runBanner.Text = "Time's up!";
                _runBanner.AddThemeColorOverride("font_color", new Color(1f, 0.45f, 0.35f));
                _runBanner.Visible = true;
                _runBannerLeft = 5;
                break;
            // Any other status, such as a new run starting, hides a leftover result banner.
            default: _runBanner.Visible = false; break;
        }
        // Redraw now, because ProcessRunClock only refreshes while Running; a finished run would
        // otherwise keep showing a stale time.
        RefreshRunClock();
    }

    void RefreshRunClock()
    {
        _runTime.Text = Clock(_runElapsed, true);
        // The time turns red when 20 seconds or less remain. For example, limit 120 and elapsed
        // 100.5 leave 19.5, so the clock is red. It also stays red once elapsed reaches the limit.
        bool low = _runLimit - _runElapsed <= 20;
        _runTime.AddThemeColorOverride("font_color",
            low ? new Color(1f, 0.42f, 0.33f) : new Color(1f, 0.85f, 0.54f));
    }

    /// <summary>Advancing the clock between readings, so it moves smoothly rather than a
    ///   few steps a second.</summary>
    void ProcessRunClock(double delta)
    {
        if (_runStatus == HauntedRunStatus.Running)
        {
            // Elapsed time is clamped to the limit, so the clock stops at the limit if the
            // server's TimedOut reading arrives late. The next reading replaces this estimate
            // anyway.
            _runElapsed = System.Math.Min(_runLimit, _runElapsed + delta);
            RefreshRunClock();
        }
        // The && short-circuits, so the countdown is only reduced while the banner is visible.
        // When the countdown reaches zero, the banner hides.
        if (_runBanner.Visible && (_runBannerLeft -= delta) <= 0) _runBanner.Visible = false;
    }

    static string Clock(double seconds, bool tenths)
    {
        // Without tenths, the seconds are truncated to whole seconds: 125.9 gives "2:05".
        if (!tenths) return $"{(int)seconds / 60}:{(int)seconds % 60:00}";
        // The value is worked in tenths of a second. The 0.0001 nudge stops values such as 12.3,
        // whose product lands just under 123, from flooring one tenth low. For example, 125.37
        // gives 1253 tenths, which is 2 minutes, 125 % 60 = 5 seconds and 3 tenths: "2:05.3".
        int ds = (int)System.Math.Floor(seconds * 10 + 0.0001);
        return $"{ds / 600}:{ds / 10 % 60:00}.{ds % 10}";
    }

    // ------------------------------------------------ staff history ------------------------------------------------

    /// <summary>For the tests. The dialog's current rows and whether it is showing at all.</summary>
    public bool HistoryVisible => _historyPanel.Visible;
    /// <summary>
    /// This counts the nodes in the rows container, which RefreshHistory fills with the chosen
    /// tab's rows only.
    /// </summary>
    public int HistoryRowsShown => _historyRows.GetChildCount();

    /// <summary>What an action was, in plain words, with its colour and the tab it belongs to.</summary>
    static (string Word, Color Tone, string Group) HistoryKind(string kind) => kind switch
    {
        "tile.break" => ("Broke", new Color("e88c48"), "Blocks"),
        "tile.place" => ("Placed", new Color("60a0f0"), "Blocks"),
        "lock.place" => ("Placed a lock", new Color("60a0f0"), "Blocks"),
        "lock.remove" => ("Broke a lock", new Color("e88c48"), "Blocks"),
        "lock.change" => ("Changed a lock", new Color("60a0f0"), "Blocks"),
        "gate.toggle" => ("Switched a door", new Color("60a0f0"), "Blocks"),
        "weather.set" => ("Switched weather", new Color("60a0f0"), "Blocks"),
        "sign.write" => ("Wrote a sign", new Color("60a0f0"), "Blocks"),
        "bucket.scoop" => ("Scooped water", new Color("60a0f0"), "Blocks"),
        "drop.pickup" or "gems.pickup" => ("Picked up", new Color("6ec86e"), "Items"),
        "item.drop" => ("Dropped", new Color("aaaabe"), "Items"),
        "item.recycle" => ("Recycled", new Color("aaaabe"), "Items"),
        "display.put" => ("Put in a box", new Color("aaaabe"), "Items"),
        "display.take" => ("Took from a box", new Color("6ec86e"), "Items"),
        "fish.catch" => ("Caught", new Color("5abedc"), "Items"),
        "fish.lost" => ("Lost a fish", new Color("aaaabe"), "Items"),
        "tree.plant" => ("Planted", new Color("78c85a"), "Trees"),
        "tree.harvest" => ("Harvested", new Color("96d250"), "Trees"),
        "tree.mist" => ("Misted", new Color("8cc8dc"), "Trees"),
        "tree.cut" => ("Cut a tree", new Color("e88c48"), "Trees"),
        "seed.splice" => ("Spliced", new Color("c88ce6"), "Trees"),
        "store.buy" => ("Bought", new Color("f0c846"), "Store"),
        "backpack.upgrade" => ("Bigger bag", new Color("f0c846"), "Store"),
        "slot.spin" => ("Spun a slot machine", new Color("f0c846"), "Store"),
        "trade" => ("Traded", new Color("f0c846"), "Items"),
        "inventory.sort" => ("Sorted bag", new Color("828caa"), "Bag"),
        "inventory.move" => ("Moved in bag", new Color("828caa"), "Bag"),
        "wear.change" => ("Changed clothes", new Color("828caa"), "Bag"),
        _ => kind.StartsWith("staff.")
            ? ("Staff: " + kind[6..].Replace('_', ' '), new Color("dc6e6e"), "Staff")
            : (kind.Replace('.', ' ').Replace('_', ' '), new Color("9696aa"), "All"),
    };

    void BuildHistoryPanel(Control root)
    {
        // HideHistory is the panel's close action. Closing therefore also drops the open history,
        // not just the window.
        _historyPanel = MakePanel("History", out var box, HideHistory);
        _historyTitle = new Label();
        _historyTitle.AddThemeFontSizeOverride("font_size", 18);
        _historyTitle.AddThemeColorOverride("font_color", UiTheme.Accent);
        box.AddChild(_historyTitle);
        _historyLine = new Label { Modulate = new Color(1, 1, 1, 0.7f) };
        _historyLine.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_historyLine);
        // The groups of actions, so a long day is sifted rather than scrolled.
        _historyTabs = new HBoxContainer();
        _historyTabs.AddThemeConstantOverride("separation", 4);
        box.AddChild(_historyTabs);
        var scroll = new ScrollContainer
            { CustomMinimumSize = new Vector2(640, 330), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _historyRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _historyRows.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_historyRows);
        box.AddChild(scroll);
        _historyMore = new Button
        {
            Text = "Load more",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        // Load more asks again for the same target's history, with DefaultHistory more actions
        // than are shown now, capped at MaxHistory. The reply arrives through ShowHistory for the
        // same target, so the current tab is kept.
        _historyMore.Pressed += () =>
        {
            // The open history is read when the button is pressed. If the dialog was closed, and
            // _staffHistory is null, nothing is sent.
            var open = _staffHistory;
            if (open != null)
                StaffCommandRequested?.Invoke(new StaffCommandRequest(
                    StaffCommand.History, open.Target, (uint)System.Math.Min(StaffRules.MaxHistory,
                        open.Actions + StaffRules.DefaultHistory), ""));
        };
        box.AddChild(_historyMore);
        root.AddChild(_historyPanel);
        _historyPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    public void ShowHistory(StaffHistory history)
    {
        // A fresh history of the *same* person keeps the tab they were in; a new one opens on Everything.
        bool kept = _staffHistory?.Target == history.Target;
        // The new history replaces the old one completely, rows included. It is not merged with
        // the old rows.
        _staffHistory = history;
        if (!kept) _historyTab = "All";
        // One titled box at a time, like the other account windows.
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        HideLookup();
        HideChatLog();
        // The panel is shown before the refresh, but RefreshHistory does not depend on visibility;
        // it only needs _staffHistory to be set.
        _historyPanel.Visible = true;
        RefreshHistory();
    }

    public void HideHistory()
    {
        // Clearing the history makes RefreshHistory do nothing and the Load more button send
        // nothing. A later ShowHistory for the same person is then treated as new and opens on
        // All.
        _historyPanel.Visible = false;
        _staffHistory = null;
    }

    public void ShowHistoryTab(string tab)
    {
        // The tab name is stored before the redraw, so the rebuilt tab buttons show the new choice
        // as pressed.
        _historyTab = tab;
        RefreshHistory();
    }

    /// <summary>Redraws the open history: its heading, the tabs, the rows of the chosen tab and Load more.</summary>
    void RefreshHistory()
    {
        // With no history open, the previous rows and heading are left exactly as they were.
        if (_staffHistory is not { } history) return;
        _historyTitle.Text = history.Target;
        // More means the server held back older actions. For example, More with 1234 actions reads
        // "The last 1,234 actions", and one action without More reads "All 1 action".
        _historyLine.Text = $"{(history.More ? "The last" : "All")} {history.Actions:N0} action{(history.Actions == 1 ? "" : "s")}";
        // The tab buttons are rebuilt on every refresh, so only the chosen tab starts pressed.
        // Each handler captures its own loop variable, because foreach gives a fresh variable on
        // each pass.
        Clear(_historyTabs);
        foreach (var tab in HistoryTabs)
        {
            var button = new Button { Text = tab, ToggleMode = true, ButtonPressed = tab == _historyTab, FocusMode = Control.FocusModeEnum.None };
            button.Pressed += () => ShowHistoryTab(tab);
            _historyTabs.AddChild(button);
        }
        Clear(_historyRows);
        // Rows are filtered by InHistoryTab and added in the order the server sent them.
        foreach (var row in history.Rows.Where(InHistoryTab))
            _historyRows.AddChild(HistoryRowView(row));
        // Load more asks for at most 2000 actions, so it goes once that many are shown.
        _historyMore.Visible = history.More && history.Actions < StaffRules.MaxHistory;
    }

    /// <summary>One row of the log: when, where, and what it was worth — the offer's own name when a row
    ///   was a purchase, so staff read it off the row rather than cross-referencing the store panel.</summary>
    Control HistoryRowView(HistoryRow row)
    {
        // Each row is a self-contained panel, and HistoryRowView does not keep it. The caller owns
        // the row and adds it to the list.
        var entry = new PanelContainer();
        entry.AddThemeStyleboxOverride("panel", MakeStyle(
            new Color(0.12f, 0.16f, 0.26f, 0.95f), new Color(0.23f, 0.27f, 0.41f, 1f), 1));
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 8);
        // The time, then the date.
        var when = new VBoxContainer { CustomMinimumSize = new Vector2(48, 0) };
        // The negative separation pulls the date up tight under the time.
        when.AddThemeConstantOverride("separation", -2);
        // The time and date are shown in the viewer's local time zone, not the server's.
        var local = row.At.ToLocalTime();
        var clock = new Label { Text = local.ToString("HH:mm") };
        clock.AddThemeFontSizeOverride("font_size", 13);
        when.AddChild(clock);
        var day = new Label { Text = local.ToString("MMM d"), Modulate = new Color(1, 1, 1, 0.55f) };
        day.AddThemeFontSizeOverride("font_size", 10);
        when.AddChild(day);
        line.AddChild(when);
        // The world the action happened in, so an area can be traced without opening it.
        var place = new PanelContainer { CustomMinimumSize = new Vector2(86, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        place.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(0.17f, 0.22f, 0.35f, 1f),
            new Color(0.35f, 0.41f, 0.59f, 1f), 1, 6, 2));
        // An empty world name shows as a dash, so the place chip never shrinks to nothing.
        // ClipText cuts long names at 86 px.
        var name = new Label { Text = row.World.Length > 0 ? row.World : "—",
            ClipText = true, HorizontalAlignment = HorizontalAlignment.Center };
        name.AddThemeFontSizeOverride("font_size", 11);
        place.AddChild(name);
        line.AddChild(place);
        // What it was, on a chip in its own colour; a run that carried no items says how many times.
        var (word, tone, _) = HistoryKind(row.Kind);
        var chip = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", UiTheme.Box(
            new Color(tone.R * 0.28f, tone.G * 0.28f, tone.B * 0.28f, 1f), tone, 2, 8, 2));
        // The ×count is added only when the row stands for several actions and carries no items.
        // Times 3 with no items gives "Broke ×3". When items are present, the counts are already
        // shown beside their icons.
        var verb = new Label { Text = row.Times <= 1 || row.Items.Count != 0 ? word : $"{word} ×{row.Times}" };
        verb.AddThemeFontSizeOverride("font_size", 12);
        verb.AddThemeColorOverride("font_color", tone);
        chip.AddChild(verb);
        line.AddChild(chip);
        // The items it touched, as little icons (six at most) with their counts beside them.
        foreach (var got in row.Items.Take(6))
        {
            // Gem currency uses the sprite named currency.gem.10 for its icon and the plain word
            // "Gems" for its name, instead of _nameOf.
            var pick = got.ItemId == "currency.gem" ? "currency.gem.10" : got.ItemId;
            // If _assets is null, the texture is null and an empty 26 px slot keeps the row's
            // spacing.
            line.AddChild(new TextureRect
            {
                Texture = _assets?.GetSprite(pick), CustomMinimumSize = new Vector2(26, 26),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = $"{(got.ItemId == "currency.gem" ? "Gems" : _nameOf(got.ItemId))} ×{got.Count:N0}",
            });
            // The count is outlined, so it stays readable over any row background.
            var count = OutlinedLabel($"×{got.Count:N0}", 12, 3, false);
            count.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            line.AddChild(count);
            // Names are added only when the row has one or two items, to keep busy rows short.
            if (row.Items.Count <= 2)
            {
                // Few enough to name beside the count.
                var got_name = new Label
                {
                    Text = got.ItemId == "currency.gem" ? "Gems" : _nameOf(got.ItemId),
                    Modulate = new Color(1, 1, 1, 0.8f),
                };
                got_name.AddThemeFontSizeOverride("font_size", 11);
                got_name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                line.AddChild(got_name);
            }
        }
        // Items beyond the sixth are summed up: 9 items give six icons and "+3 more".
        if (row.Items.Count > 6)
            line.AddChild(Muted("+" + (row.Items.Count - 6) + " more"));
        if (row.Note.Length > 0)
        {
            // A purchase's note is the offer it took, shown by that offer's name.
            string noteText = row.Kind == "store.buy"
                    && _offers.FirstOrDefault(o => o.OfferId == row.Note) is { } deal
                    ? OfferName(deal) : row.Note;
            line.AddChild(Muted(noteText));
        }
        // The tooltip set below gives a single action's full local timestamp. For a run it gives
        // the count and span from Since to At, for example "4 times, 14:02–14:09".
        entry.AddChild(line);
        // One row can stand for a run of the same thing; say so on the row.
        entry.TooltipText = row.Times <= 1
            ? row.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : row.Times + " times, " + row.Since.ToLocalTime().ToString("HH:mm")
                + "–" + row.At.ToLocalTime().ToString("HH:mm");
        return entry;
    }

    // ------------------------------------------------------- item rain -------------------------------------------------------

    /// <summary>For the tests: what the machine is aimed at, and whether its controls are open at all.</summary>
    public bool ItemRainVisible => _rainPanel.Visible;
    /// <summary>
    /// This holds the tile being picked for while the item rain item picker is active. It can only
    /// be changed inside this class.
    /// </summary>
    public (int X, int Y)? PickingForRain { get; private set; }
    /// <summary>
    /// The slider values are truncated to int, matching what Save sends.
    /// </summary>
    public (string Item, int Fall, int Spin) ItemRainShown => (_rainItem, (int)_rainFall.Value, (int)_rainSpin.Value);

    /// <summary>Which colour a block should wear, when it comes down as that colour instead of the plain
    ///   block.</summary>
    public System.Func<string, Color> RainColourOf { get; set; }

    void BuildItemRain(Control root)
    {
        // HideItemRain is the panel's close action.
        _rainPanel = MakePanel("Item Rain Machine", out var box, HideItemRain);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);
        var left = new VBoxContainer();
        left.AddThemeConstantOverride("separation", 8);
        var pick = new HBoxContainer();
        pick.AddThemeConstantOverride("separation", 8);
        pick.AddChild(new Label { Text = "Raining:", VerticalAlignment = VerticalAlignment.Center });
        var holder = new PanelContainer();
        holder.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, UiTheme.Accent, 2));
        _rainIcon = new TextureRect
        {
            CustomMinimumSize = new Vector2(32, 32),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        holder.AddChild(_rainIcon);
        pick.AddChild(holder);
        _rainName = new Label { VerticalAlignment = VerticalAlignment.Center };
        pick.AddChild(_rainName);
        left.AddChild(pick);
        var change = new Button
        {
            Text = "Select item", FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        // Select item starts item picking instead of opening a list inside this panel.
        change.Pressed += StartPickingForRain;
        left.AddChild(change);
        (_rainFall, _rainFallText) = RainSlider(left, "Fall speed");
        (_rainSpin, _rainSpinText) = RainSlider(left, "Spin speed");
        row.AddChild(left);
        var right = new VBoxContainer();
        // ClipContents cuts off any rotated preview item that pokes past the 110×100 box.
        _rainPreview = new ColorRect
        {
            CustomMinimumSize = new Vector2(110, 100), ClipContents = true,
        };
        // The fixed seed gives the same scatter every time the panel is built.
        var rng = new RandomNumberGenerator { Seed = 9 };
        for (int i = 0; i < _rainPreviewItems.Length; i++)
        {
            // Positions from 0 to 90 by 0 to 80 keep each 20 px icon inside the 110×100 box, since
            // 90 + 20 = 110 and 80 + 20 = 100. The pivot at the icon's centre makes rotation turn
            // it in place.
            _rainPreviewItems[i] = new TextureRect
            {
                Size = new Vector2(20, 20), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                Position = new Vector2(rng.RandfRange(0, 90), rng.RandfRange(0, 80f)),
                PivotOffset = new Vector2(10, 10), RotationDegrees = rng.RandfRange(0, 360),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            _rainPreview.AddChild(_rainPreviewItems[i]);
        }
        right.AddChild(_rainPreview);
        right.AddChild(new Label
            { Text = "Preview", HorizontalAlignment = HorizontalAlignment.Center, Modulate = new Color(1, 1, 1, 0.7f) });
        row.AddChild(right);
        box.AddChild(row);
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        var onOff = new Button
        {
            Text = "Switch on / off", FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Without an aimed tile in _rainTile, pressing this button does nothing.
        onOff.Pressed += () => { if (_rainTile is { } tile) ItemRainToggleRequested?.Invoke(tile.X, tile.Y); };
        var save = new Button
        {
            Text = "Save settings", FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        save.Pressed += () =>
        {
            // Save sends the aimed tile, the chosen slot and both slider values truncated to int.
            // It sends nothing if no tile is aimed.
            if (_rainTile is { } t)
                ItemRainSaveRequested?.Invoke(t.X, t.Y, _rainSlot, (int)_rainFall.Value, (int)_rainSpin.Value);
        };
        actions.AddChild(onOff);
        actions.AddChild(save);
        box.AddChild(actions);
        // The hint only explains the rule to the player. This panel does no permission check of
        // its own.
        var hint = new Label { Text = "Only people who can build here can change it." };
        hint.AddThemeFontSizeOverride("font_size", 11);
        hint.Modulate = new Color(1, 1, 1, 0.7f);
        box.AddChild(hint);
        root.AddChild(_rainPanel);
        _rainPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// The arguments are x, y, slot, fall and spin, in the order the Save handler passes them.
    /// </summary>
    public event System.Action<int, int, int, int, int> ItemRainSaveRequested;
    /// <summary>
    /// The arguments are the tile's x and y, as passed by the on/off handler.
    /// </summary>
    public event System.Action<int, int> ItemRainToggleRequested;
}
