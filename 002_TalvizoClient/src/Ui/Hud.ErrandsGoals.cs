/*
 * Builds and runs the errand-and-goals page. A corner button toggles a centred panel that shows
 * today's errand items against what the shown inventory holds, plus weekly and milestone goal rows
 * with progress bars. Opening the panel raises ProgressRequested, and the replies come back
 * through ShowErrand and ShowGoals, which store the data and rebuild the rows. ProcessErrands
 * subtracts each delta from both countdowns. Once a second while the panel is open, it rewrites
 * the countdown texts and asks for progress again when a finished errand's countdown has run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Client.Presentation;

namespace Talvizo.Client.Ui;

/// <summary>Daily errands (hold the wanted items → +Laurels) and the weekly goals + milestones pages.</summary>
public partial class Hud
{
    // ----- Errands & goals -----

    public event Action? ErrandHandInRequested;
    /// <summary>
    /// Raised when the panel opens, and again on each once-a-second tick after a finished errand's
    /// countdown passes zero.
    /// </summary>
    public event Action? ProgressRequested;

    /// <summary>
    /// Changed only through SetLaurels, so it stays zero until a balance is set.
    /// </summary>
    public uint Laurels { get; private set; }
    public bool ErrandPanelVisible => _errandPanel.Visible;
    public ErrandInfo? Errand => _errand;
    public GoalProgress? Goals => _goals;
    public string ErrandStatusText => _errandStatus.Text;

    /// <summary>
    /// The panel is added to root and centred. The errand button in the corner row toggles it, and
    /// the panel's close control hides it.
    /// </summary>
    private void BuildLaurels(Control corner, Control root)
    {
        _laurelIcon = new TextureRect { CustomMinimumSize = new Vector2(18, 18), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        _laurelsLabel = new Label { Text = "0", VerticalAlignment = VerticalAlignment.Center };
        corner.AddChild(IconButton("hud.errand", "Errand", ToggleErrands));

        _errandPanel = MakePanel("Errand & goals", out var column, HideErrands);
        column.CustomMinimumSize = new Vector2(440, 0);
        column.AddChild(new Label { Text = "Today's errand: bring these for a Laurel" });
        _errandRows = new VBoxContainer();
        column.AddChild(_errandRows);
        var action = new HBoxContainer();
        // FocusMode None keeps keyboard focus where it is when the button is clicked.
        _handIn = new Button { Text = "Hand in", FocusMode = FocusModeEnum.None };
        // Only raises the event; the button is enabled by RefreshErrand only when the errand is
        // not done and every item is held.
        _handIn.Pressed += () => ErrandHandInRequested?.Invoke();
        action.AddChild(_handIn);
        _errandStatus = new Label { VerticalAlignment = VerticalAlignment.Center };
        action.AddChild(_errandStatus);
        column.AddChild(action);

        _weekLabel = new Label();
        _weekLabel.AddThemeColorOverride("font_color", UiTheme.Accent);
        column.AddChild(_weekLabel);
        _goalRows = new VBoxContainer();
        _goalRows.AddThemeConstantOverride("separation", 2);
        column.AddChild(_goalRows);

        root.AddChild(_errandPanel);
        _errandPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
    }

    public void ToggleErrands()
    {
        // The toggle is read before the other panels are closed. It then closes the Store, lock,
        // social, journal and achievements panels, so only this one can be left open.
        bool show = !_errandPanel.Visible;
        HideStore();
        HideLock();
        HideSocial();
        _journalPanel.Visible = _achievementsPanel.Visible = false;
        _errandPanel.Visible = show;
        if (show)
        {
            ProgressRequested?.Invoke();   // the pages arrive as errand progress + goal updates
        }
    }

    public void HideErrands() => _errandPanel.Visible = false;

    /// <summary>Set the Laurel balance (errand reward, goal claims, admin grant).</summary>
    public void SetLaurels(uint laurels)
    {
        Laurels = laurels;
        _laurelsLabel.Text = laurels.ToString("N0");
        // The Store shows the same balance, so it is refreshed along with the corner label.
        RefreshStoreBalance();
    }

    public void ShowErrand(ErrandInfo errand)
    {
        _errand = errand;
        // Copied into a local countdown that ProcessErrands runs down between server updates.
        _errandCountdown = errand.SecondsUntilNext;
        RefreshErrand();
    }

    public void RefreshErrand()
    {
        // Nothing is drawn until an errand has arrived.
        if (_errand is null) { return; }
        Empty(_errandRows);
        bool ready = true;
        // Walks the errand's two item/quantity pairs. The quantities are cast to int so they
        // compare with the summed stack sizes.
        foreach ((string item, int need) in (IEnumerable<(string, int)>)[(_errand.ItemA, (int)_errand.QuantityA),
                                                                         (_errand.ItemB, (int)_errand.QuantityB)])
        {
            // Sums every inventory slot holding this item, and counts zero with no inventory
            // shown. For example, stacks of 30 and 15 with 40 needed give have = 45, so the pair
            // is met and the label reads "40 / 40".
            int have = _shown is null ? 0
                : Enumerable.Range(0, InventorySlots)
                    .Sum(i => _shown[i] is { } stack && stack.ItemId == item ? stack.Quantity : 0);
            // The errand is ready only if both pairs are met.
            ready &= have >= need;
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 6);
            line.AddChild(new TextureRect
            {
                Texture = _assets?.GetSprite(item),
                CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
            var amount = new Label { Text = $"{_nameOf(item)}: {Math.Min(have, need)} / {need}",
                VerticalAlignment = VerticalAlignment.Center };
            if (have >= need)
            {
                amount.AddThemeColorOverride("font_color", WornColor);
            }
            line.AddChild(amount);
            _errandRows!.AddChild(line);
        }
        _handIn!.Disabled = _errand.Done || !ready;
        // Three states: done with the time to the next errand, ready with the reward, or still
        // short.
        _errandStatus!.Text = _errand.Done
            ? "Done! Next errand in " + Duration(_errandCountdown)
            : ready ? $"+{_errand.Laurels} Laurel" : "Not everything yet";
    }

    public void ShowGoals(GoalProgress goals)
    {
        // The previous goals are kept so that newly claimed goals can be told apart below.
        GoalProgress? before = _goals;
        _goals = goals;
        _weekCountdown = goals.SecondsUntilWeekReset;
        Empty(_goalRows!);
        // Weekly goals come first, then milestones, each under its own header. Goals of any other
        // kind are not listed.
        foreach (GoalKind kind in (GoalKind[])[GoalKind.Weekly, GoalKind.Milestone])
        {
            var header = new Label { Text = kind == GoalKind.Weekly ? "This week" : "Milestones (once ever)" };
            header.AddThemeFontSizeOverride("font_size", 12);
            _goalRows!.AddChild(header);
            foreach (WireGoal g in goals.Goals.Where(g => g.Kind == kind))
            {
                _goalRows.AddChild(GoalRow(g));
            }
        }
        _weekLabel!.Text = "Goals (weekly reset in " + Duration(_weekCountdown) + ")";
        if (before is not null)
        {
            // A goal flashes only if it is claimed now and was present unclaimed (same Id and
            // Kind) in the previous update. The first update, or a goal new and already claimed,
            // flashes nothing.
            foreach (WireGoal g in goals.Goals.Where(g => g.Claimed && before.Goals.Any(b =>
                         b.Id == g.Id && b.Kind == g.Kind && !b.Claimed)))
            {
                Flash($"{GoalText(g)} — +{g.Laurels} Laurels!");
            }
        }
    }

    private static void Empty(Godot.Container list)
    {
        foreach (Node child in list.GetChildren())
        {
            // Removing the child at once keeps the old rows out of the layout while the new ones
            // are added in the same frame.
            list.RemoveChild(child);   // out of the tree now; freed at the end of the frame
            child.QueueFree();
        }
    }

    private Control GoalRow(WireGoal g)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new Label { Text = GoalText(g), CustomMinimumSize = new Vector2(200, 0) });
        // Count is capped at Target: 130 of 100 fills the bar and reads "100/100".
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = g.Target,
            Value = Math.Min(g.Count, g.Target),
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(110, 10),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        row.AddChild(bar);
        var text = new Label
        {
            Text = g.Claimed ? "done" : $"{Math.Min(g.Count, g.Target):N0}/{g.Target:N0} · +{g.Laurels}",
        };
        text.AddThemeFontSizeOverride("font_size", 11);
        if (g.Claimed)
        {
            text.AddThemeColorOverride("font_color", WornColor);
        }
        row.AddChild(text);
        return row;
    }

    /// <summary>
    /// A stat with no phrase falls back to the goal's Id.
    /// </summary>
    private static string GoalText(WireGoal g) => g.Stat switch
    {
        Stat.Breaks => $"Break {g.Target:N0} blocks",
        Stat.Harvests => $"Harvest {g.Target:N0} trees",
        Stat.Splices => $"Splice {g.Target:N0} trees",
        Stat.Gems => $"Collect {g.Target:N0} gems",
        _ => g.Id,
    };

    private static string Duration(double seconds)
    {
        // Negative time shows as zero. For example, 90061 s gives "1d 1h", 3700 s gives "1h 1m"
        // and 75 s gives "1m 15s".
        TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours}h"
             : t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m"
             : $"{t.Minutes}m {t.Seconds}s";
    }

    private void ProcessErrands(double delta)
    {
        // The countdowns run even while the panel is closed, so they are right when it reopens.
        _errandCountdown -= delta;
        _weekCountdown -= delta;
        _errandTick -= delta;
        if (!_errandPanel.Visible || _errandTick > 0)
        {
            return;   // countdowns tick once a second while the page is open
        }
        // The tick is reset to 1, not added to, so the texts update at about one-second steps.
        _errandTick = 1;
        if (_errand is { Done: true })
        {
            _errandStatus!.Text = "Done! Next errand in " + Duration(_errandCountdown);
        }
        if (_goals is not null)
        {
            _weekLabel!.Text = "Goals (weekly reset in " + Duration(_weekCountdown) + ")";
        }
        if (_errandCountdown <= 0 && _errand is { Done: true })
        {
            ProgressRequested?.Invoke(); // a new errand has been rolled
        }
    }
}
