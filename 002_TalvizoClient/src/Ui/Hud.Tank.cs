/*
 * Builds the Fishport panel and fills it with the fish held at one port, each on a row with icon,
 * name, weight and a Take button. ShowTank hides the other panels, records the port in _tankPort
 * and fills the list. RefreshTank refills only while the panel is open on that same port, so
 * updates for other ports are ignored. Pressing Take raises TankTakeRequested with the port and
 * that fish's item and weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud
{
    /// <summary>Takes a fish out of the open Fishport.</summary>
    public event Action<TankTake>? TankTakeRequested;

    public bool TankPanelVisible => _tankPanel.Visible;
    public (ushort X, ushort Y) TankPanelPort => _tankPort;

    private void BuildTank(Control root)
    {
        // Closing only hides the panel; _tankPort keeps the last port shown.
        _tankPanel = MakePanel("Fishport", out var body, () => _tankPanel.Visible = false);
        _tankText = new Label();
        body.AddChild(_tankText);
        _tankRows = new VBoxContainer();
        _tankRows.AddThemeConstantOverride("separation", 4);
        // Horizontal scrolling is disabled, so the list only ever scrolls up and down.
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(300, 180),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        scroll.AddChild(_tankRows);
        body.AddChild(scroll);
        root.AddChild(_tankPanel);
        // The centre preset is applied after the panel joins root.
        _tankPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>Shows a Fishport holding these fish.</summary>
    public void ShowTank(ushort x, ushort y, IReadOnlyList<WireFish> fish)
    {
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        _displayPanel.Visible = false;
        // RefreshTank and the Take buttons both read this port later.
        _tankPort = (x, y);

        FillTank(fish);

        _tankPanel.Visible = true;
        _tankPanel.ResetSize();
    }

    /// <summary>A fish was put in or taken out; only the port it happened at matters.</summary>
    public void RefreshTank(ushort x, ushort y, IReadOnlyList<WireFish> fish)
    {
        // A refresh for another port, or while the panel is closed, changes nothing.
        if (_tankPanel.Visible && _tankPort == (x, y)) FillTank(fish);
    }

    private void FillTank(IReadOnlyList<WireFish> fish)
    {
        // Old rows are freed at the end of the frame, not at once.
        foreach (Node child in _tankRows.GetChildren()) child.QueueFree();
        // The weights are summed as long, so adding many large weights cannot overflow an int
        // during the sum.
        long weight = fish.Sum(f => (long)f.Weight);
        _tankText.Text = fish.Count == 0
            ? "No fish yet. As the world's owner, hold a fish and click the Fishport to put it in."
            : $"{fish.Count} of {SharedRules.TankMaxFish} fish, {FishWeight.Format((int)weight)} "
                + $"of {FishWeight.Format(SharedRules.TankMaxWeight)}.";
        foreach (WireFish f in fish)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(new TextureRect
            {
                Texture = _assets?.GetSprite(f.ItemId),
                CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
            row.AddChild(new Label
            {
                Text = _nameOf(f.ItemId) + "  " + FishWeight.Format((int)f.Weight),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            });
            var take = new Button { Text = "Take", FocusMode = Control.FocusModeEnum.None };
            // Each button captures its own fish, so a take asks for that fish's item and weight
            // rather than its position in the list.
            WireFish which = f;
            // The port is read from _tankPort when the button is pressed, not when it was built.
            take.Pressed += () => TankTakeRequested?.Invoke(new TankTake(_tankPort.X, _tankPort.Y, which.ItemId, which.Weight));
            row.AddChild(take);
            _tankRows.AddChild(row);
        }
    }
}
