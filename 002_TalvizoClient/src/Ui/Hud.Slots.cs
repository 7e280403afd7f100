/*
 * Builds and drives the HUD's slot interface: the fist and wrench tool slots, the item hotbar, and
 * a bottom drawer holding the bag grid with its search, Drop and Recycle tools. It also runs the
 * per-frame tick and the unhandled keyboard input. _Ready builds the control tree once.
 * ShowInventory then redraws every slot from a ClientInventoryMirror kept in _shown, which later
 * click, double-click and drag handlers read by slot index. Those handlers don't change the
 * inventory themselves; they raise StackMoveRequested, EquipRequested or LockConvertRequested and
 * wait for the next ShowInventory. RefreshSelection turns Tool, SelectedHotbarIndex and picked
 * clothes into slot frames, and ShimmerLegendary restyles legendary frames on top of those.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Children of a VBoxContainer stack in the order they are added. The drawer therefore reads
    /// top to bottom as flash message, item name, handle, and then the bag frame with the hotbar on
    /// top.
    /// </summary>
    public override void _Ready()
    {
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = UiTheme.Get() };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        var hotbar = new HBoxContainer();
        hotbar.AddThemeConstantOverride("separation", 4);
        // The tool slots get index -1, which names no inventory slot, so the item check MakeSlot
        // installs is cleared just below.
        _fistSlot = MakeSlot(-1);
        _fistSlot.Panel.HasItem = null;
        _fistSlot.Panel.TooltipText = "Fist: punch blocks and trees (1)";
        _fistSlot.Panel.Clicked += () => SelectTool(HandTool.Fist);
        hotbar.AddChild(_fistSlot.Panel);
        _wrenchSlot = MakeSlot(-1);
        _wrenchSlot.Panel.HasItem = null;
        _wrenchSlot.Panel.TooltipText = "Wrench: edit locks, see what something is (2)";
        _wrenchSlot.Panel.Clicked += () => SelectTool(HandTool.Wrench);
        hotbar.AddChild(_wrenchSlot.Panel);
        for (var i = 0; i < HotbarSize; i++)
        {
            var view = MakeSlot(i);
            // A C# for-loop variable is shared by every iteration, so without this copy each click
            // handler would see the final value of i.
            var index = i;
            view.Panel.Clicked += () => SelectHotbar(index);
            _hotbarSlots.Add(view);
            hotbar.AddChild(view.Panel);
        }
        // End alignment packs the drawer's children against its bottom edge, so hidden labels
        // leave no gap above the hotbar.
        _drawer = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.End, MouseFilter = Control.MouseFilterEnum.Ignore };
        _drawer.AddThemeConstantOverride("separation", 4);
        _message = new Label { HorizontalAlignment = HorizontalAlignment.Center, Visible = false };
        _drawer.AddChild(_message);
        _itemName = new Label { HorizontalAlignment = HorizontalAlignment.Center, Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _itemName.AddThemeColorOverride("font_color", UiTheme.Accent);
        _drawer.AddChild(_itemName);
        // The handle: drag it up to open; a click also toggles.
        _drawerTab = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Vsize, TooltipText = "Drag up to open the inventory (or click)",
        };
        _drawerTab.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Glass, SlotBorder, 2, 14, 1));
        _drawerTabText = new Label { Text = "▲  Inventory  ▲", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _drawerTabText.AddThemeFontSizeOverride("font_size", 10);
        _drawerTab.AddChild(_drawerTabText);
        // Drag and click on the handle both arrive through this GuiInput hookup.
        _drawerTab.GuiInput += OnHandleInput;
        _drawer.AddChild(_drawerTab);
        _bag = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        _bag.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Glass, SlotBorder, 2, 6, 6));
        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        hotbar.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _hotbar = hotbar;
        // The hotbar is the first child of the bag's column, so the inventory clip added later
        // sits beneath it inside the same frame.
        stack.AddChild(hotbar);
        _bag.AddChild(stack);
        _drawer.AddChild(_bag);
        // The bag: the first 24 slots are visible; the other 104 start hidden.
        _inventoryPanel = new PanelContainer();
        _inventoryPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        var bagGrid = new GridContainer { Columns = InventoryColumns, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        bagGrid.AddThemeConstantOverride("h_separation", 4);
        bagGrid.AddThemeConstantOverride("v_separation", 4);
        for (var i = 0; i < InventorySlots; i++)
        {
            var view = MakeSlot(i, inventory: true);
            // Hidden slots are still drawn by ShowInventory, so revealing one later shows its
            // current stack without a redraw.
            view.Panel.Visible = i < 24;
            _inventorySlots.Add(view);
            bagGrid.AddChild(view.Panel);
        }
        // The search, Drop and Recycle column sits right of the slots.
        var pad = new MarginContainer();
        pad.AddThemeConstantOverride("margin_top", 6);
        var bagRow = new HBoxContainer();
        bagRow.AddThemeConstantOverride("separation", 6);
        _bagGrid = bagGrid;
        _bagScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _bagScroll.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _bagScroll.AddChild(bagGrid);
        bagRow.AddChild(_bagScroll);
        var bagTools = new VBoxContainer();
        bagTools.AddThemeConstantOverride("separation", 4);
        _bagSearch = new LineEdit
        {
            PlaceholderText = "Search", ClearButtonEnabled = true, MaxLength = 24,
            CustomMinimumSize = new Vector2(64f, 0f),
        };
        _bagSearch.AddThemeFontSizeOverride("font_size", 11);
        // Every edit refilters the bag; Enter only gives up keyboard focus so that game keys work
        // again.
        _bagSearch.TextChanged += _ => ApplyBagSearch();
        _bagSearch.TextSubmitted += _ => _bagSearch.ReleaseFocus();
        bagTools.AddChild(_bagSearch);
        // FocusMode None stops a click on the button from taking keyboard focus away from the
        // game.
        _dropButton = new Button { Text = "Drop", FocusMode = Control.FocusModeEnum.None, TooltipText = "Drop the item you're holding (Q)" };
        _dropButton.AddThemeFontSizeOverride("font_size", 11);
        _dropButton.Pressed += OpenDropDialog;
        bagTools.AddChild(_dropButton);
        BuildRecycleButton(bagTools);
        bagRow.AddChild(bagTools);
        pad.AddChild(bagRow);
        _inventoryPanel.AddChild(pad);
        _inventoryPanel.TooltipText = "Click an item to hold it · double-click clothes to wear them · drag to move stacks";
        // ClipContents hides any part of the inventory panel that lies outside this control's
        // rectangle.
        _inventoryClip = new Control { ClipContents = true, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore, };
        _inventoryClip.AddChild(_inventoryPanel);
        stack.AddChild(_inventoryClip);
        _root.AddChild(_drawer);
        // The drawer sits at the bottom centre and grows upward.
        _drawer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom, Control.LayoutPresetMode.Minsize);
        _drawer.GrowVertical = Control.GrowDirection.Begin;
        _drawer.GrowHorizontal = Control.GrowDirection.Both;
        // These two run at the end of the frame, after the controls built here have entered the
        // tree.
        CallDeferred(nameof(LayoutDrawer));
        Callable.From(FitBagGrid).CallDeferred();
        // Children added to _root later draw above earlier ones, so the panels built here cover
        // the drawer.
        BuildPanels(_root);
        BuildChat(_root);
        BuildDropDialog(_root);
        BuildRecycleDialog(_root);
        BuildItemRain(_root);
        BuildStaffPanel(_root);
        BuildCasePanel(_root);
        BuildPromotion(_root);
        BuildReportsPanel(_root);
        BuildJournal(_root);
        BuildHistoryPanel(_root);
        BuildLookupPanel(_root);
        BuildChatLogPanel(_root);
        BuildSurgery(_root);
        BuildAchievements(_root);
        // This sets the starting frames; it must come after the tool slots exist because it marks
        // them too.
        RefreshSelection();
    }

    public void SetAssets(AssetRegistry assets)
    {
        _assets = assets;
        // Before _Ready the tool slots don't exist yet, so only the icon buttons get textures.
        // Item slots drawn without assets have no icon until the next ShowInventory.
        if (_fistSlot is not null)
        {
            _fistSlot.Icon.Texture = assets.GetSprite("tool.fist");
            _wrenchSlot.Icon.Texture = assets.GetSprite("tool.wrench");
            _gemIcon.Texture = assets.GetSprite("currency.gem.10");
            _laurelIcon.Texture = assets.GetSprite("currency.laurel");
        }
        foreach (var (button, item) in _iconButtons)
            button.TextureNormal = assets.GetSprite(item);
    }

    /// <summary>Shows the inventory in the hotbar and bag slots.</summary>
    public void ShowInventory(ClientInventoryMirror inventory)
    {
        _shown = inventory;
        for (var i = 0; i < InventorySlots; i++)
        {
            // Hotbar slot i and bag slot i show the same inventory index, so the hotbar is a
            // second view of the first HotbarSize bag slots.
            Draw(_inventorySlots[i], inventory[i]);
            if (i < HotbarSize) Draw(_hotbarSlots[i], inventory[i]);
        }
        // Without force, the fading name is shown again only if the selected slot now holds a
        // different item id, so a count change doesn't restart the fade.
        ShowSelectedName(force: false);
        if (_pickedClothes is not null) RefreshSelection();
        CloseStaleItemDialogs();
        RefreshErrand();
        RefreshStoreBalance();
        RefreshSurgeryTools();
        // The filter is reapplied to the freshly drawn stacks only while the search box holds
        // text.
        if (_bagSearch.Text.Length > 0) ApplyBagSearch();
    }

    /// <summary>What's worn; redraws the inventory.</summary>
    public void SetWorn(IEnumerable<string> worn)
    {
        // The worn set is replaced, not merged. Worn marks and tooltips come from Draw, so a
        // redraw follows once an inventory has been shown.
        _worn.Clear();
        _worn.UnionWith(worn);
        if (_shown is not null) ShowInventory(_shown);
    }

    /// <summary>Double-click on a bag slot: offer it in a trade, convert it, or wear it.</summary>
    public void RequestDoubleClick(int slot)
    {
        if (slot < 0 || slot >= InventorySlots || _shown?[slot] is not { } stack)
            return;
        // While a trade is open, a double click offers the stack instead of converting or wearing
        // it.
        if (_trade is not null)
        {
            AskOfferAmount(slot);
            return;
        }
        // Quantities are summed across every slot holding this item. For example, stacks of 60 and
        // 50 give 110, and that total decides whether a conversion is possible.
        var owned = 0;
        for (var i = 0; i < InventorySlots; i++)
            if (_shown[i] is { } held && held.ItemId == stack.ItemId)
                owned += held.Quantity;
        if (ConvertDirection(stack.ItemId, owned) is { } up)
            LockConvertRequested?.Invoke(slot, up);
        else
            RequestEquip(slot);
    }

    /// <summary>Wear or take off the stack in this bag slot.</summary>
    public void RequestEquip(int slot)
    {
        if (slot < 0 || slot >= InventorySlots || _shown?[slot] is not { } stack)
            return;
        // An item that can't be worn only flashes a message; no request is raised.
        if (!IsWearable(stack.ItemId)) { Flash(_nameOf(stack.ItemId) + " can't be worn."); return; }
        EquipRequested?.Invoke(slot);
    }

    /// <summary>True once the slot's worn mark is showing.</summary>
    public bool SlotShowsWorn(int slot) => slot is >= 0 and < InventorySlots && _inventorySlots[slot].WornMark.Visible;

    public void Flash(string text)
    {
        // Each call restarts the full MessageSeconds timer. _Process fades the message only in its
        // last 0.4 seconds.
        LastFlash = text;
        _message.Text = text;
        _message.Visible = true;
        _messageLeft = MessageSeconds;
    }

    /// <summary>The name the HUD is showing right now.</summary>
    public string SelectedItemName => _itemName.Visible ? _itemName.Text : "";

    private void ShowSelectedName(bool force)
    {
        // Only the item tool shows a name. _selectedItemShown caches the last id shown so that
        // repeated calls without force do nothing.
        if (Tool != HandTool.Item) return;
        var id = _shown?[SelectedHotbarIndex]?.ItemId;
        if (!force && id == _selectedItemShown) return;
        _selectedItemShown = id;
        if (id is null) _itemName.Visible = false;
        else ShowItemName(id, _shown?[SelectedHotbarIndex]?.Weight ?? 0);
    }

    private void ShowItemName(string id, int weight = 0)
    {
        // Fish carry a weight, which is appended after the name; for anything else the weight is 0
        // and only the name shows.
        _itemName.Text = weight > 0 ? _nameOf(id) + " · " + FishWeight.Format(weight) : _nameOf(id);
        _itemName.Visible = true;
        // The modulate is reset to opaque because _Process lowers its alpha while the timer runs
        // down.
        _itemName.Modulate = Colors.White;
        _itemNameLeft = ItemNameSeconds;
    }

    public override void _Process(double delta)
    {
        FitPanels();
        KeepChatFitted();
        ShimmerLegendary(delta);
        ProcessErrands(delta);
        if (_towerPanel.Visible) UpdateTowerWait();
        ProcessEvents(delta);
        ProcessRunClock(delta);
        ProcessFarming(delta);
        ProcessSurgery(delta);
        TickTrade(delta);
        if (_itemNameLeft > 0)
        {
            _itemNameLeft -= delta;
            // Alpha is the remaining time over 0.5, clamped to 0–1. The name stays opaque until
            // half a second remains, and at 0.25 seconds left it is half transparent.
            _itemName.Modulate = new Color(1f, 1f, 1f, (float)Mathf.Clamp(_itemNameLeft / 0.5, 0, 1));
            if (_itemNameLeft <= 0) _itemName.Visible = false;
        }
        // This early return skips only the message fade below, so any other per-frame work belongs
        // above it.
        if (_messageLeft <= 0) return;
        _messageLeft -= delta;
        _message.Modulate = new Color(1f, 1f, 1f, (float)Mathf.Clamp(_messageLeft / 0.4, 0, 1));
        if (_messageLeft <= 0) _message.Visible = false;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Escape is checked first and always consumed, so it works even while a menu is open.
        if (@event.IsActionPressed("ui_cancel"))
        {
            PressEscape();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (MenuOpen) return; // a panel is open — Escape is the only way back to the game
        // Chat sees the key before the toggle bindings; when chat handles it, none of the bindings
        // below fire.
        if (HandleChatKeys(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event.IsActionPressed("toggle_store")) { ToggleStore(); GetViewport().SetInputAsHandled(); return; }
        if (@event.IsActionPressed("toggle_friends")) { ToggleFriends(); GetViewport().SetInputAsHandled(); return; }
        if (@event.IsActionPressed("toggle_journal")) { ToggleJournal(); GetViewport().SetInputAsHandled(); return; }
        // The first two number keys choose the tools. Item slot i is bound to hotbar_{i + 3}, so
        // slot 0 answers to hotbar_3.
        if (@event.IsActionPressed("hotbar_1") || @event.IsActionPressed("hotbar_2"))
        {
            SelectTool(@event.IsActionPressed("hotbar_1") ? HandTool.Fist : HandTool.Wrench);
            GetViewport().SetInputAsHandled();
            return;
        }
        for (var i = 0; i < HotbarSize; i++)
            if (@event.IsActionPressed($"hotbar_{i + 3}")) { SelectHotbar(i); GetViewport().SetInputAsHandled(); return; }
        if (@event.IsActionPressed("toggle_inventory"))
        {
            SetInventoryOpen(!_inventoryOpen);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// The argument is a hotbar index. Choosing the already selected item slot does nothing beyond
    /// clearing picked clothes and click tracking.
    /// </summary>
    public void SelectHotbar(int index)
    {
        // Item-rain picking takes the click first, and then the selection is left alone.
        if (PickedForRain(index)) return;
        if (_pickedClothes is not null) { _pickedClothes = null; RefreshSelection(); }
        _clickedItem = null; _movedTo = null;
        if (index < 0 || index >= HotbarSize || (index == SelectedHotbarIndex && Tool == HandTool.Item)) return;
        // This is compared before the index is stored. Going from the fist back to the same item
        // slot selects it, but emits no change signal.
        var changed = index != SelectedHotbarIndex;
        Tool = HandTool.Item;
        SelectedHotbarIndex = index;
        // This moves the index to the front of the recency list. The last entry is then the least
        // recently selected slot, which ClickInventorySlot replaces when the hotbar is full.
        _recentHotbar.Remove(index);
        _recentHotbar.Insert(0, index);
        RefreshSelection();
        ShowSelectedName(force: true);
        if (changed) EmitSignal(SignalName.HotbarSelectionChanged, index);
    }

    /// <summary>Moves the selection without emitting a change signal.</summary>
    public void ConfirmHotbar(int index)
    {
        // Unlike SelectHotbar, this leaves Tool, the recency list and the item name as they are.
        if (index is < 0 or >= HotbarSize) return;
        SelectedHotbarIndex = index;
        RefreshSelection();
    }

    /// <summary><paramref name="half"/> splits the stack onto a stack of the same item instead of moving all of it.</summary>
    public void RequestMove(int from, int to, bool half)
    {
        if (to < 0 || to >= BagSlots || _shown?[from] is not { } moved || from == to) return;
        var sameKind = _shown?[to] is { } destination && destination.ItemId == moved.ItemId;
        // An amount of 0 asks for the whole stack. A half split rounds up, so a stack of 7 sends 4
        // and keeps 3. A single item, or a different item at the target, always moves whole.
        var amount = half && sameKind && moved.Quantity > 1 ? (moved.Quantity + 1) / 2 : 0;
        StackMoveRequested?.Invoke(from, to, amount);
        // When the whole selected stack moves within the hotbar, the selection follows it to the
        // new slot.
        if (amount == 0 && Tool == HandTool.Item && from == SelectedHotbarIndex && to < HotbarSize)
            SelectHotbar(to);
    }

    /// <summary>True when no bag slot is empty.</summary>
    public bool BagFull => _shown is not null && Enumerable.Range(0, BagSlots).All(i => _shown[i] is not null);

    public ItemCatalog? ItemRules { get; set; }

    private void Draw(SlotView view, ItemStack? stack)
    {
        // An empty slot is cleared and leaves the legendary set, so ShimmerLegendary stops
        // restyling its panel.
        if (stack is not { } item)
        {
            _legendaryPanels.Remove(view.Panel);
            view.Icon.Texture = null;
            view.Count.Text = "";
            view.Panel.TooltipText = "";
            view.WornMark.Visible = false;
            return;
        }
        var green = _worn.Contains(item.ItemId);
        view.Icon.Texture = _assets?.GetTrimmedSprite(SeasonalIcon(item.ItemId));
        // Seeds use their own inset. Draw sets the icon's offsets on every call because the same
        // view can show a seed one time and something else the next.
        var inset = item.ItemId.StartsWith("seed.") ? SeedIconInset : 2f;
        view.Icon.OffsetLeft = view.Icon.OffsetTop = inset;
        view.Icon.OffsetRight = view.Icon.OffsetBottom = -inset;
        // The count shows a fish's short weight first, then a quantity above 1. A single unweighed
        // item shows no count.
        view.Count.Text = item.Weight > 0 ? FishLook.Short(item.Weight) : item.Quantity > 1 ? item.Quantity.ToString() : "";
        // Top-weight fish get a highlighted count.
        if (item.Weight > 0 && FishLook.IsTopWeight(item.ItemId, item.Weight)) view.Count.AddThemeColorOverride("font_color", FishLook.TopWeightColor);
        else view.Count.RemoveThemeColorOverride("font_color");
        view.WornMark.Visible = green;
        var name = item.Quantity > 1 ? $"{_nameOf(item.ItemId)} ×{item.Quantity}" : _nameOf(item.ItemId);
        if (item.Weight > 0) name += " · " + FishWeight.Format(item.Weight);
        var legendary = IsLegendary(item.ItemId);
        if (legendary) _legendaryPanels.Add(view.Panel); else _legendaryPanels.Remove(view.Panel);
        if (legendary) name = "★ Legendary ★ " + name;
        // A worn item offers taking off, and a wearable one offers wearing. Conversion is checked
        // with this stack's own quantity and with int.MaxValue, so the hint shows whenever
        // converting is possible at some amount.
        view.Panel.TooltipText = !green
            ? IsWearable(item.ItemId) ? name + " (double-click to wear)"
            : ConvertDirection(item.ItemId, item.Quantity) is not null
                || ConvertDirection(item.ItemId, int.MaxValue) is not null ? name + " (double-click to convert)" : name
            : name + " (wearing — double-click to take off)";
    }

    /// <summary>
    /// ShimmerLegendary sets this each frame, counting only legendary panels that are visible in
    /// the tree.
    /// </summary>
    public int LegendarySlotsShown { get; private set; }

    /// <summary>
    /// One slot: the panel with its icon, count and worn mark. A double click and a drop act on
    /// <paramref name="index"/>; a click holds the stack only for a bag slot, the hotbar wires its own.
    /// </summary>
    private SlotView MakeSlot(int index, bool inventory = false)
    {
        // HasItem reads _shown when it is called, so it follows whatever inventory was shown last.
        var panel = new SlotPanel
        {
            SlotIndex = index,
            CustomMinimumSize = new Vector2(SlotPixels, SlotPixels),
            HasItem = i => _shown?[i] is not null,
        };
        panel.AddThemeStyleboxOverride("panel", MakeStyle(SlotFill, SlotBorder));
        // Draw sets the icon's insets from these full-rect anchors.
        var icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        icon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddChild(icon);
        var count = new Label { HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = Control.MouseFilterEnum.Ignore };
        count.AddThemeFontSizeOverride("font_size", 10);
        count.AddThemeConstantOverride("outline_size", 3);
        count.AddThemeColorOverride("font_outline_color", Outline);
        count.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize, 2);
        // Growing from the start keeps the count pinned to the corner as its text gets wider.
        count.GrowHorizontal = Control.GrowDirection.Begin;
        count.GrowVertical = Control.GrowDirection.Begin;
        panel.AddChild(count);
        var worn = new ColorRect
        {
            Color = WornColor,
            Size = new Vector2(5, 5),
            Position = new Vector2(3, 3),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        panel.AddChild(worn);
        // The double-clicked index goes through ClickedSlot, so a stack that a click just moved
        // into the hotbar is still the one acted on.
        panel.DoubleClicked += () => RequestDoubleClick(ClickedSlot(index));
        // The shift flag from the drop becomes RequestMove's half split.
        panel.Dropped += (from, shift) => RequestMove(from, index, shift);
        if (inventory) panel.Clicked += () => ClickInventorySlot(index);
        return new SlotView(panel, icon, count, worn);
    }

    /// <summary>
    /// Legendary stacks pulse their frame between the slot border and gold. The frame is one shared
    /// style, so a colour change restyles every legendary slot at once.
    /// </summary>
    private void ShimmerLegendary(double delta)
    {
        // A slot whose stack stopped being legendary gets its plain frame back; RefreshSelection
        // redraws every frame, the selection mark included.
        if (_shimmering.RemoveWhere(p => !_legendaryPanels.Contains(p)) > 0) RefreshSelection();
        // Bag slots that are hidden don't count, so with none visible the shimmer below is
        // skipped.
        LegendarySlotsShown = _legendaryPanels.Count(p => p.IsVisibleInTree());
        // _shimmer keeps growing as the wave's phase, while _shimmerStep holds time since the last
        // recolour.
        _shimmer += delta;
        _shimmerStep += delta;
        // The frame changes colour about twenty times a second, not on every frame.
        if (LegendarySlotsShown == 0 || _shimmerStep < 0.05) return;
        _shimmerStep = 0;
        // The frame is created once and shared by every shimmering panel, so one BorderColor
        // change restyles all of them.
        _shimmerFrame ??= MakeStyle(SlotFill, LegendaryGold);
        // The blend weight swings between 0 and 1 as 0.5 + 0.5·sin(4t), one cycle about every 1.57
        // seconds, starting halfway between border and gold.
        _shimmerFrame.BorderColor = SlotBorder.Lerp(LegendaryGold, 0.5f + 0.5f * Mathf.Sin((float)_shimmer * 4f));
        var picked = PickedClothesSlot;
        foreach (var panel in _legendaryPanels)
        {
            // Hotbar and bag panels share slot indexes, so the selected-index test below can spare
            // both views of the selected stack.
            var index = panel is SlotPanel slot ? slot.SlotIndex : -1;
            // The selected slot keeps its selection frame.
            if (picked is { } s ? index == s : Tool == HandTool.Item && index == SelectedHotbarIndex)
            {
                _shimmering.Remove(panel);
                continue;
            }
            if (!panel.IsVisibleInTree()) continue;
            panel.AddThemeStyleboxOverride("panel", _shimmerFrame);
            _shimmering.Add(panel);
        }
    }

    /// <summary>Where a slot's stack count sits on screen.</summary>
    public (Rect2 Count, Rect2 Slot, string Text) SlotCountLayout(int slot) => (_inventorySlots[slot].Count.GetGlobalRect(), _inventorySlots[slot].Panel.GetGlobalRect(), _inventorySlots[slot].Count.Text);

    public string SlotTooltip(int slot) => slot is >= 0 and < InventorySlots ? _inventorySlots[slot].Panel.TooltipText : "";

    /// <summary>
    /// Each call gives every slot a new frame, which also replaces any shared shimmer frame.
    /// Selected slots get a 3-pixel border, the others 2.
    /// </summary>
    private void RefreshSelection()
    {
        void Mark(SlotView v, bool selected) => v.Panel.AddThemeStyleboxOverride("panel",
            MakeStyle(SlotFill, selected ? SelectedBorder : SlotBorder, selected ? 3 : 2));
        var picked = PickedClothesSlot;
        // While clothes are picked, the hotbar shows no selection. Otherwise the item slot at
        // SelectedHotbarIndex is marked.
        for (var i = 0; i < _hotbarSlots.Count; i++)
            Mark(_hotbarSlots[i], picked is null && Tool == HandTool.Item && i == SelectedHotbarIndex);
        // A bag slot is marked for picked clothes at its own index. Otherwise the bag slot sharing
        // the hotbar's selected index is marked.
        for (var i = 0; i < _inventorySlots.Count; i++)
            Mark(_inventorySlots[i], picked is { } s ? i == s : Tool == HandTool.Item && i == SelectedHotbarIndex);
        if (_fistSlot is not null)
        {
            Mark(_fistSlot, picked is null && Tool == HandTool.Fist);
            Mark(_wrenchSlot, picked is null && Tool == HandTool.Wrench);
        }
        CloseStaleItemDialogs();
    }

    /// <summary>Click = hold the item, or pick up clothes.</summary>
    public void ClickInventorySlot(int slot)
    {
        // Item-rain picking takes the click first.
        if (PickedForRain(slot)) return;
        // A click on an empty or out-of-range slot clears the click tracking, so a later double
        // click there acts on that slot itself.
        if (slot < 0 || slot >= InventorySlots || _shown?[slot] is not { } stack)
        {
            _clickedItem = null;
            _movedTo = null;
            return;
        }
        _clickedItem = stack.ItemId;
        _movedTo = null;
        // During a trade, the click only records the stack, so a double click can find it.
        if (_trade is not null) return;
        // Clothes are picked instead of held, and the hand switches to the fist. Their frame comes
        // from PickedClothesSlot in RefreshSelection.
        if (IsWearable(stack.ItemId))
        {
            _pickedClothes = stack.ItemId;
            Tool = HandTool.Fist;
            RefreshSelection();
            ShowItemName(stack.ItemId);
            return;
        }
        var inHotbar = slot;
        if (slot >= HotbarSize)
        {
            // First free hotbar slot, else the least recently selected one.
            inHotbar = -1;
            // For example, with slot 2 empty and slots 0 and 1 full, the stack goes to slot 2.
            for (var i = 0; i < HotbarSize && inHotbar < 0; i++) if (_shown[i] is null) inHotbar = i;
            // The hotbar is full, so the stack goes to the slot selected least recently. The list
            // starts with every hotbar slot in order, so it is never empty.
            if (inHotbar < 0) inHotbar = _recentHotbar[^1];
            // The move is only requested; _shown still holds the old contents until the next
            // ShowInventory.
            StackMoveRequested?.Invoke(slot, inHotbar, 0);
            _movedTo = inHotbar;
        }
        SelectHotbar(inHotbar);
        // SelectHotbar clears these; restore them for the clicked stack.
        _clickedItem = stack.ItemId;
        _movedTo = inHotbar == slot ? null : inHotbar;
        ShowSelectedName(true);
    }

    private int ClickedSlot(int index)
    {
        // If nothing was clicked, or the clicked stack is still here and wasn't moved, the double
        // click acts on this index.
        if (_clickedItem is null || (_clickedItem == _shown?[index]?.ItemId && _movedTo is null)) return index;
        if (_movedTo is { } moved) return moved;
        // Otherwise the first slot holding the clicked item is used, and the original index is the
        // fallback when none does.
        for (var other = 0; other < InventorySlots; other++)
            if (_shown?[other]?.ItemId == _clickedItem) return other;
        return index;
    }
}
