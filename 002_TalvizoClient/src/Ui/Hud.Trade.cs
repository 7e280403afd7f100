/*
 * Declares the trade screen's events and read-only views and builds its widgets. These are your
 * offer panel, their offer panel, a bar with status and Accept, Confirm and Cancel, and a
 * top-centre request prompt. TradeBox makes each hidden bordered panel. TradeSlotRow puts
 * TradeOffer.MaxStacks slot views into a given list and wires clicks on your own slots to drop
 * that stack from the offer. The buttons hand off to AcceptTrade, ConfirmTrade, CancelTrade and
 * AnswerTrade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud
{
    /// <summary>Asks a player to trade.</summary>
    public event Action<string>? TradeAsked;

    /// <summary>Answers a trade request (whose, and whether).</summary>
    public event Action<string, bool>? TradeAnswered;

    /// <summary>Your side of the screen, changed.</summary>
    public event Action<IReadOnlyList<WireTradeSlot>>? TradeOfferChanged;

    /// <summary>Locks your offer in (the number shown, which it must still be).</summary>
    public event Action<uint>? TradeAccepted;

    /// <summary>Commits a locked trade (the number shown).</summary>
    public event Action<uint>? TradeConfirmed;

    /// <summary>Steps back from the trade.</summary>
    public event Action? TradeCancelled;

    /// <summary>Whether the trade screen is up.</summary>
    public bool TradeVisible => _tradePanel.Visible;

    /// <summary>The trade in view, if any.</summary>
    public TradeState? Trade => _trade;

    /// <summary>Who asked, while their request is on screen.</summary>
    public string? PendingTradeFrom => _tradeAskPanel.Visible ? _tradeAsker : null;

    /// <summary>Your own side of the screen, item and how much, slot for slot.</summary>
    public IReadOnlyList<(int Kind, int Qty)> MyTradeOffer => _myOffer;

    /// <summary>The global rectangles of the three trade panels.</summary>
    public (Rect2 Mine, Rect2 Theirs, Rect2 Deal) TradeRects =>
        (_tradePanel.GetGlobalRect(), _theirTradePanel.GetGlobalRect(), _tradeBar.GetGlobalRect());

    /// <summary>A bordered panel for one part of the trade screen, hidden until needed.</summary>
    private PanelContainer TradeBox(out VBoxContainer body)
    {
        // Each part starts hidden and stays invisible until something sets it visible.
        var box = new PanelContainer { Visible = false };
        box.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SlotBorder, 2));
        var pad = new MarginContainer();
        foreach (string edge in new[] { "left", "top", "right", "bottom" })
        {
            pad.AddThemeConstantOverride("margin_" + edge, 6);
        }
        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        pad.AddChild(body);
        box.AddChild(pad);
        return box;
    }

    private HBoxContainer TradeSlotRow(List<TradeSlotView> into, bool mine)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        // There is one box per TradeOffer.MaxStacks, so both sides always show the full number of
        // boxes, whether they are filled or not.
        for (int n = 0; n < TradeOffer.MaxStacks; n++)
        {
            // The loop counter is shared across passes, so it is copied here; otherwise every
            // click handler would see the final value.
            int index = n;
            var column = new VBoxContainer();
            column.AddThemeConstantOverride("separation", 2);
            // Stop makes the box itself catch clicks, while the icon and count ignore the mouse so
            // clicks pass through to it.
            var box = new PanelContainer
            {
                CustomMinimumSize = new Vector2(TradeSlotSize, TradeSlotSize),
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            box.AddThemeStyleboxOverride("panel", MakeStyle(new Color(0, 0, 0, 0.35f), SlotBorder, 1));
            var icon = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(32, 32),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // Filling the box and aligning the text to the bottom right puts the quantity in the
            // slot's corner. The black outline keeps it readable over the icon.
            var count = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                SizeFlagsHorizontal = Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Fill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            count.AddThemeFontSizeOverride("font_size", 11);
            count.AddThemeConstantOverride("outline_size", 3);
            count.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 1));
            box.AddChild(icon);
            box.AddChild(count);
            column.AddChild(box);
            // The view keeps the box, icon and count so they can be reached later through the
            // list.
            var view = new TradeSlotView { Box = box, Icon = icon, Count = count };
            if (mine)
            {
                // A click takes an item back out of the offer.
                box.GuiInput += e =>
                {
                    // Only a left press counts, and only on a box that has an offered stack; boxes
                    // past the end of _myOffer ignore clicks.
                    if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
                        && index < _myOffer.Count)
                    {
                        // The entry's own Slot value, not the box's position, is passed, with
                        // quantity 0 to take the stack out.
                        SetOfferQuantity(_myOffer[index].Slot, 0);
                    }
                };
            }
            // Views are added in box order, so into[n] is the nth box.
            into.Add(view);
            row.AddChild(column);
        }
        return row;
    }

    private void BuildTrade(Control root)
    {
        // The three panels go under root in this order: yours, theirs, then the bar. Their
        // placement is not set here.
        _tradePanel = TradeBox(out VBoxContainer body);
        var header = new HBoxContainer();
        _tradeTitle = new Label
        {
            Text = "You offer",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
        };
        _tradeTitle.AddThemeColorOverride("font_color", UiTheme.Accent);
        header.AddChild(_tradeTitle);
        body.AddChild(header);
        // Only your row is built with mine set to true, so only your boxes respond to clicks.
        body.AddChild(TradeSlotRow(_mySlots, mine: true));
        _myState = new Label();
        _myState.AddThemeFontSizeOverride("font_size", 11);
        body.AddChild(_myState);
        root.AddChild(_tradePanel);

        _theirTradePanel = TradeBox(out VBoxContainer theirBody);
        _theirHeading = new Label { Text = "They offer", ClipText = true };
        _theirHeading.AddThemeColorOverride("font_color", UiTheme.Accent);
        theirBody.AddChild(_theirHeading);
        theirBody.AddChild(TradeSlotRow(_theirSlots, mine: false));
        _theirState = new Label();
        _theirState.AddThemeFontSizeOverride("font_size", 11);
        theirBody.AddChild(_theirState);
        root.AddChild(_theirTradePanel);

        _tradeBar = TradeBox(out VBoxContainer bar);
        // Word wrapping with a 230-pixel minimum width keeps long status text inside the bar.
        _tradeStatus = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(230f, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _tradeStatus.AddThemeFontSizeOverride("font_size", 11);
        bar.AddChild(_tradeStatus);
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        actions.AddThemeConstantOverride("separation", 6);
        _tradeAccept = new Button { Text = "Accept", FocusMode = Control.FocusModeEnum.None };
        _tradeAccept.Pressed += AcceptTrade;
        // Confirm starts disabled, so at first only Accept and Cancel can be pressed.
        _tradeConfirm = new Button { Text = "Confirm", FocusMode = Control.FocusModeEnum.None, Disabled = true };
        _tradeConfirm.Pressed += ConfirmTrade;
        var cancel = new Button { Text = "Cancel", FocusMode = Control.FocusModeEnum.None };
        cancel.Pressed += CancelTrade;
        actions.AddChild(_tradeAccept);
        actions.AddChild(_tradeConfirm);
        actions.AddChild(cancel);
        bar.AddChild(actions);
        root.AddChild(_tradeBar);

        // "So-and-so offers to trade with you", with the two answers.
        _tradeAskPanel = new PanelContainer { Visible = false };
        _tradeAskPanel.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SlotBorder, 2));
        var ask = new HBoxContainer();
        ask.AddThemeConstantOverride("separation", 8);
        _tradeAskText = new Label();
        ask.AddChild(_tradeAskText);
        // Each pair becomes a button that passes its own yes or no to AnswerTrade. The foreach
        // variable is fresh each pass, so each handler keeps its own value.
        foreach ((string label, bool yes) in new[] { ("Trade", true), ("No thanks", false) })
        {
            var button = new Button { Text = label, FocusMode = Control.FocusModeEnum.None };
            button.Pressed += () => AnswerTrade(yes);
            ask.AddChild(button);
        }
        _tradeAskPanel.AddChild(ask);
        root.AddChild(_tradeAskPanel);
        // The prompt is anchored top-centre at its minimum size with a 12-pixel margin, unlike the
        // three trade panels, which get no preset here.
        _tradeAskPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 12);
    }

}
