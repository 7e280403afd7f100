/*
 * Shows world events: a banner near the top centre with the event's title and a minutes:seconds
 * countdown, plus a picker with one button per entry in WorldEvents.All. ShowEvent takes the
 * server's kind and seconds left and shows the banner unless the kind is None. ProcessEvents then
 * counts down locally and rewrites the text, and the banner goes away only when a later ShowEvent
 * carries None. A picker button closes the menu, flashes a notice and raises EventRequested with
 * that event's id.
 */
using System;
using Godot;
using static Godot.Control;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>World events (admin "The Event Horn"): a centred banner with a live countdown.</summary>
public partial class Hud
{
    // ----- Events -----

    /// <summary>The player picked an event to start.</summary>
    public event Action<string>? EventRequested;

    public WorldEventKind EventShown => _eventKind;
    public string EventBannerText => _eventBanner.Visible ? _eventBanner.Text : "";
    public bool EventMenuVisible => _eventMenu.Visible;
    /// <summary>
    /// The index follows the order the buttons were added, which is the order of WorldEvents.All.
    /// </summary>
    public Rect2 EventButtonRect(int index) => _eventButtons[index].GetGlobalRect();
    public int EventButtonCount => _eventButtons.Count;

    private void BuildEvents(Control root)
    {
        _eventBanner = new Label
        {
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _eventBanner.AddThemeFontSizeOverride("font_size", 16);
        _eventBanner.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.3f));
        _eventBanner.AddThemeConstantOverride("outline_size", 5);
        _eventBanner.AddThemeColorOverride("font_outline_color", new Color(0.12f, 0.05f, 0.02f));
        root.AddChild(_eventBanner);
        // Placed 34 pixels below the top centre. Growing both ways keeps it centred as the text
        // width changes.
        _eventBanner.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop, LayoutPresetMode.Minsize, 34);
        _eventBanner.GrowHorizontal = Control.GrowDirection.Both;

        _eventMenu = MakePanel("Event Horn", out var column, () => _eventMenu.Visible = false);
        column.AddChild(new Label { Text = "Start an event in this world (one at a time, 10 min apart):" });
        // Instant ones fire off on their own; the others show how long they run
        string Caption((string id, WorldEventKind kind) e) =>
            WorldEvents.Instant(e.kind) ? WorldEvents.Title(e.kind)
            : $"{WorldEvents.Title(e.kind)} ({WorldEvents.Duration(e.kind).TotalSeconds:0} s)";
        foreach ((string eventId, WorldEventKind kind) in WorldEvents.All)
        {
            var button = new Button
            {
                Text = Caption((eventId, kind)),
                TooltipText = WorldEvents.Blurb(kind),
                FocusMode = FocusModeEnum.None,
            };
            // Each button's handler captures its own id and kind.
            string chosen = eventId;
            button.Pressed += () =>
            {
                _eventMenu.Visible = false;
                Flash("Starting the " + WorldEvents.Title(kind) + "…");
                EventRequested?.Invoke(chosen);
            };
            column.AddChild(button);
            _eventButtons.Add(button);
        }
        root.AddChild(_eventMenu);
        _eventMenu.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
    }

    /// <summary>Open the event picker (Event Horn; staff only).</summary>
    public void ShowEventMenu()
    {
        // Only the Store, lock and errand panels are closed before the picker opens.
        HideStore();
        HideLock();
        HideErrands();
        _eventMenu.Visible = true;
    }

    /// <summary>The server announced the running event (sent to joiners too).</summary>
    public void ShowEvent(WorldEventState state)
    {
        _eventKind = state.Kind;
        _eventLeft = state.SecondsLeft;
        _eventBanner.Visible = state.Kind != WorldEventKind.None;
        RefreshEventBanner();
    }

    private void RefreshEventBanner()
    {
        if (_eventKind == WorldEventKind.None)
        {
            return;
        }
        // The time is rounded up and never negative. For example, 61.2 s shows "1:02" and -0.5 s
        // shows "0:00".
        int seconds = (int)Math.Ceiling(Math.Max(0, _eventLeft));
        _eventBanner.Text = $"{WorldEvents.Title(_eventKind).ToUpperInvariant()}  {seconds / 60}:{seconds % 60:00}";
    }

    private void ProcessEvents(double delta)
    {
        if (_eventKind == WorldEventKind.None)
        {
            return;
        }
        _eventLeft -= delta;
        // The banner stays at 0:00 after local time runs out, until the server's next ShowEvent.
        RefreshEventBanner();   // the server sends the event again once it really ends
    }
}
