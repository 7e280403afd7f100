/*
 * Builds and runs a staff look-up panel inside the HUD, plus helpers for the store's look and what
 * the store shows. BuildStaffPanel creates the controls once and keeps them in fields, so it must
 * run before ShowStaffPanel, which fills them from a StaffPlayerInfo card. Clicking a bag cell
 * records the slot through ChooseStaffSlot, ShowStaffChoice reflects that choice, and every button
 * reaches the outside only through AskStaff's StaffCommandRequested event. On the store side, the
 * StoreTheme setter repaints through ApplyStoreLook, which recolours the labels that Ink
 * registered, while the read-only properties report the store's current state.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using Talvizo.Client.Presentation;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Lays out a bag column on the left and a gems, locks and actions column on the right, then
    /// centres the panel on root; the panel stays hidden until ShowStaffPanel fills and shows it.
    /// </summary>
    void BuildStaffPanel(Control root)
    {
        _staffPanel = MakePanel("Staff look-up", out var content, HideStaffPanel);
        _staffHeader = new Label();
        content.AddChild(_staffHeader);

        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 16);

        // The panel keeps its own shape however much the bag holds - the grid
        // scrolls inside a fixed frame.
        var bagColumn = new VBoxContainer();
        bagColumn.AddThemeConstantOverride("separation", 6);
        bagColumn.AddChild(new Label { Text = "Bag (click an item)", Modulate = new Color(1, 1, 1, 0.75f) });
        var frame = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(StaffBagColumns * 44, 220),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _staffBag = new GridContainer { Columns = StaffBagColumns };
        _staffBag.AddThemeConstantOverride("h_separation", 4);
        _staffBag.AddThemeConstantOverride("v_separation", 4);
        frame.AddChild(_staffBag);
        bagColumn.AddChild(frame);
        _staffSelected = new Label { Text = "Nothing chosen" };
        bagColumn.AddChild(_staffSelected);
        var taking = new HBoxContainer();
        taking.AddThemeConstantOverride("separation", 6);
        // The bounds of 1 to 1 are placeholders; ChooseStaffSlot resets the range to the chosen
        // stack's quantity.
        _staffTakeCount = new SpinBox
        {
            MinValue = 1, MaxValue = 1, Value = 1,
            CustomMinimumSize = new Vector2(90, 0),
        };
        _staffTake = new Button { Text = "Take", FocusMode = FocusModeEnum.None };
        _staffTake.Pressed += TakeChosen;
        taking.AddChild(new Label { Text = "How many" });
        taking.AddChild(_staffTakeCount);
        taking.AddChild(_staffTake);
        _staffTakeRow = taking;
        bagColumn.AddChild(taking);
        columns.AddChild(bagColumn);

        var side = new VBoxContainer { CustomMinimumSize = new Vector2(220, 0) };
        side.AddThemeConstantOverride("separation", 6);
        side.AddChild(new Label { Text = "Gems", Modulate = new Color(1, 1, 1, 0.75f) });
        _staffGems = new Label();
        _staffGems.AddThemeFontSizeOverride("font_size", 18);
        side.AddChild(_staffGems);
        var gemTaking = new HBoxContainer();
        gemTaking.AddThemeConstantOverride("separation", 6);
        _staffTakeGems = new SpinBox
        {
            MinValue = 1, MaxValue = 1, Value = 1,
            CustomMinimumSize = new Vector2(100, 0),
        };
        _staffTakeGemsButton = new Button { Text = "Take gems", FocusMode = FocusModeEnum.None };
        // Reads the player's name at click time, so it always targets whichever card is showing;
        // once the panel is hidden it does nothing.
        _staffTakeGemsButton.Pressed += () =>
        {
            if (_staffInfo is not null)
                AskStaff(StaffCommand.Take, _staffInfo.Name, (uint)_staffTakeGems.Value, "gems");
        };
        gemTaking.AddChild(_staffTakeGems);
        gemTaking.AddChild(_staffTakeGemsButton);
        _staffGemsRow = gemTaking;
        side.AddChild(gemTaking);
        _staffWorldLocks = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(220, 0) };
        _staffAreaLocks = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(220, 0) };
        side.AddChild(_staffWorldLocks);
        side.AddChild(_staffAreaLocks);
        var actions = new HFlowContainer();
        actions.AddThemeConstantOverride("h_separation", 6);
        (string Label, StaffCommand Command)[] reads =
        [
            ("History", StaffCommand.History),
            ("Alts", StaffCommand.Alts),
            ("Go to", StaffCommand.WarpTo),
        ];
        foreach (var (label, command) in reads)
        {
            var button = new Button { Text = label, FocusMode = FocusModeEnum.None };
            // C# gives each foreach pass its own command variable, so each button sends its own
            // command. Read commands carry no number and no text.
            button.Pressed += () =>
            {
                if (_staffInfo is not null)
                    AskStaff(command, _staffInfo.Name, 0, "");
            };
            // The Go to button is kept so ShowStaffPanel can disable it while the player is
            // offline.
            if (command == StaffCommand.WarpTo) _staffGoTo = button;
            actions.AddChild(button);
        }
        side.AddChild(actions);
        columns.AddChild(side);
        content.AddChild(columns);

        root.AddChild(_staffPanel);
        _staffPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// If nothing subscribes to StaffCommandRequested, the request is dropped silently.
    /// </summary>
    void AskStaff(StaffCommand command, string target, uint number, string text) =>
        StaffCommandRequested?.Invoke(new StaffCommandRequest(command, target, number, text));

    public void ShowStaffPanel(StaffPlayerInfo info)
    {
        // A refreshed card about the same player keeps the item chosen in its
        // bag; a card about anyone else starts with nothing chosen.
        var reopened = _staffInfo?.Name == info.Name;
        _staffInfo = info;
        _staffHeader.Text = info.Online
            ? $"{info.Name} · online{(info.World.Length > 0 ? $" in {info.World}" : "")}"
            : $"{info.Name} · offline";
        _staffGems.Text = $"{info.Gems:N0}";
        _staffWorldLocks.Text = $"World Locks ({info.WorldLocks.Count}): {(info.WorldLocks.Count > 0 ? string.Join(", ", info.WorldLocks) : "none")}";
        _staffAreaLocks.Text = $"Area locks ({info.AreaLocks}) in: {(info.AreaWorlds.Count > 0 ? string.Join(", ", info.AreaWorlds) : "none")}";

        // The check relies on StaffRole ordering: every role at or above Admin sees the take rows,
        // and lower roles see only the read-only parts.
        var admin = OwnRole >= StaffRole.Admin;
        _staffTakeRow.Visible = admin;
        _staffGemsRow.Visible = admin;
        _staffTakeGems.MaxValue = System.Math.Max(1, info.Gems);
        _staffTakeGems.Value = System.Math.Clamp(_staffTakeGems.Value, 1, _staffTakeGems.MaxValue);
        _staffTakeGemsButton.Disabled = info.Gems <= 0 || !info.Online;
        _staffGoTo.Disabled = !info.Online;

        // QueueFree removes the old cells at the end of the frame, not at once.
        foreach (var child in _staffBag.GetChildren())
            child.QueueFree();
        // Empty slots are skipped, so a cell's place in the grid need not match its slot number;
        // each cell carries its slot as metadata instead.
        foreach (var (slot, stack) in info.Bag.OrderBy(s => s.Slot))
            if (stack is { } s)
                _staffBag.AddChild(StaffSlot(slot, s.ItemId, s.Quantity));

        // The item the amount was set for must still be in the reading.
        if (!reopened || info.Bag.All(s => s.Slot != _staffSlot)) _staffSlot = -1;
        ShowStaffChoice();
        _staffPanel.Visible = true;
    }

    Control StaffSlot(int slot, string itemId, int quantity)
    {
        // Stop makes the cell itself receive the click, while its children below use Ignore so
        // clicks fall through to it.
        var cell = new PanelContainer
        {
            CustomMinimumSize = new Vector2(40, 40),
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = _nameOf(itemId),
        };
        cell.SetMeta("slot", slot);
        // A plain Control lets the sprite and the count sit at fixed offsets inside the 40 by 40
        // cell instead of being laid out by the container.
        var artwork = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        artwork.AddChild(new TextureRect
        {
            Texture = _assets?.GetSprite(itemId),
            Size = new Vector2(32, 32),
            Position = new Vector2(4, 2),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        // Right-aligned in the lower part of the cell, with a black outline so the number stays
        // readable over any sprite.
        var count = new Label
        {
            Text = quantity.ToString(),
            Position = new Vector2(2, 22),
            Size = new Vector2(36, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        count.AddThemeFontSizeOverride("font_size", 11);
        count.AddThemeConstantOverride("outline_size", 3);
        count.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 1));
        artwork.AddChild(count);
        cell.AddChild(artwork);
        cell.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                ChooseStaffSlot(slot);
                // Accepting the event keeps the click from also reaching the scroll frame and
                // other parents.
                cell.AcceptEvent();
            }
        };
        return cell;
    }

    public void ChooseStaffSlot(int slot)
    {
        // Clicking a slot that holds no stack in the current card leaves the earlier choice
        // untouched.
        if (_staffInfo?.Bag.FirstOrDefault(s => s.Slot == slot).Stack is not { } stack)
            return;
        _staffSlot = slot;
        // The take amount starts at the whole stack. For a stack of 25, the spin box runs from 1
        // to 25 and starts at 25.
        _staffTakeCount.MaxValue = stack.Quantity;
        _staffTakeCount.Value = stack.Quantity;
        ShowStaffChoice();
    }

    /// <summary>Names the chosen bag slot, lets Take act only while one is chosen, and frames its cell.</summary>
    void ShowStaffChoice()
    {
        var chosen = _staffInfo?.Bag.FirstOrDefault(IsStaffSlot).Stack;
        _staffSelected.Text = chosen is { } s ? $"{_nameOf(s.ItemId)} ×{s.Quantity}" : "Nothing chosen";
        _staffTake.Disabled = chosen is null;
        // A cell gets the selected border only when its slot matches and that slot still resolves
        // to a stack; every other cell gets the normal border.
        foreach (var cell in _staffBag.GetChildren().OfType<PanelContainer>())
            cell.AddThemeStyleboxOverride("panel", MakeStyle(SlotFill,
                cell.GetMeta("slot").AsInt32() == _staffSlot && chosen is not null ? SelectedBorder : SlotBorder));
    }

    public void TakeChosen()
    {
        // The item and the target player are read again at press time, so Take does nothing
        // without a card or a chosen stack. The amount comes from the spin box, cast to uint.
        if (_staffInfo is not { } info ||
            info.Bag.FirstOrDefault(s => s.Slot == _staffSlot).Stack is not { } stack)
            return;
        AskStaff(StaffCommand.Take, info.Name, (uint)_staffTakeCount.Value, stack.ItemId);
    }

    public void HideStaffPanel()
    {
        _staffPanel.Visible = false;
        // Clearing the card makes the gem and read buttons do nothing, and makes the next
        // ShowStaffPanel start with nothing chosen.
        _staffInfo = null;
        _staffSlot = -1;
    }

    public string StoreTheme
    {
        get => _storeTheme;
        set
        {
            // Setting the same theme again is a no-op. Before the store panel exists, only the id
            // is stored and the look is applied later.
            if (_storeTheme == value) return;
            _storeTheme = value;
            if (_storePanel is not null) ApplyStoreLook();
        }
    }

    /// <summary>Repaints the store in the current look: the frame, the well, every inked label, then the tabs and shelf.</summary>
    void ApplyStoreLook()
    {
        var look = Look;
        _storePanel.AddThemeStyleboxOverride("panel", Rounded(look.Paper, look.Accent, 2, 8));
        _storeWell.AddThemeStyleboxOverride("panel", Rounded(look.Well, look.Well.Darkened(0.1f), 1, 5));
        foreach (var (label, role) in _storeInked)
            label.AddThemeColorOverride("font_color", role == "muted" ? look.Muted : look.Text);
        RebuildStoreTabs();
    }

    /// <summary>
    /// An unknown theme id falls back to the first look in StoreLooks.
    /// </summary>
    StoreLook Look => StoreLooks.FirstOrDefault(l => l.Id == _storeTheme) ?? StoreLooks[0];

    // Which look the store opens in, by the date: Halloween through October,
    // Winter Festival while that fires, the spring panel from March to May.
    public static string StoreThemeFor(System.DateTime day, bool festival) =>
        festival ? "winter" :
        day.Month == 10 ? "halloween" :
        day.Month >= 3 && day.Month <= 5 ? "spring" : "default";

    /// <summary>
    /// Reports an empty string unless both the store panel and its laurels are actually visible.
    /// </summary>
    public string StoreLaurelsShown =>
        _storePanel.Visible && _storeLaurels.IsVisibleInTree() ? _laurelsLabel.Text : "";

    public StoreSection? StoreTab => _storeTab;

    /// <summary>
    /// True when the content's minimum height exceeds the frame's height by more than one pixel,
    /// the one pixel allowing for rounding. LINQ's First throws if the store panel is not among the
    /// fitted panels.
    /// </summary>
    public bool StoreScrollsWhole =>
        _fitted.First(f => f.panel == _storePanel).narrow.GetCombinedMinimumSize().Y >
        _fitted.First(f => f.panel == _storePanel).frame.Size.Y + 1;

    public IReadOnlyList<WireOffer> StoreCardsShown => _storeCards.Select(c => c.offer).ToList();

    public string StorePickShown => _storePick is null ? "" : _storePickName.Text;

    public bool PickStoreOffer(string offerId)
    {
        // A missing offer id yields the default tuple, whose offer is null, so the method returns
        // false without picking anything.
        if (_storeCards.FirstOrDefault(c => c.offer.OfferId == offerId).offer is not { } offer)
            return false;
        Pick(new(offer, "offer"));
        return true;
    }

    public (string label, bool enabled) StoreBuyShown => (_storeBuy.Text, !_storeBuy.Disabled);

    public void ScrollStoreTo(string offerId)
    {
        // An unknown offer id leaves the shelf where it is.
        if (_storeCards.FirstOrDefault(c => c.offer.OfferId == offerId).card is { } c)
            _storeShelf.EnsureControlVisible(c);
    }

    // Ink that follows the panel's role when a theme speaks; until one does,
    // it is the font's own colour.
    Label Ink(string text, int size, string role = "text", bool bold = false)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        if (bold)
            label.AddThemeFontOverride("font", BoldFont());
        label.AddThemeFontSizeOverride("font_size", size);
        // Registering the label lets ApplyStoreLook recolour it whenever the theme changes; labels
        // made without Ink keep their colours.
        _storeInked.Add((label, role));
        return label;
    }
}
