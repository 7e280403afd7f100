namespace Talvizo.Client.Ui;

using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using Talvizo.Client.Presentation;

using Talvizo.Core.Items;

using Talvizo.Core.Protocol;

public partial class Hud : CanvasLayer
{
    /// <summary>The creative palette is filled the first time it is
    /// shown; the search filters the buttons rather than rebuilding
    /// them.</summary>
    public void ShowCreative(bool on)
    {
        // An empty list is the sign that the palette has not been filled; if the item rules or
        // assets are not ready yet, FillPalette adds nothing and the next show tries again.
        if (on && _paletteItems.Count == 0) FillPalette();
        _palette!.Visible = on;
        // A focused LineEdit eats the very keypress that should shut
        // the palette, so the search gives up focus when it hides.
        if (!on) _paletteSearch!.ReleaseFocus();
        // Showing and hiding can change the content size, so the panel shrinks back to fit it.
        _palette.ResetSize();
    }

    void BuildPalette(Control root)
    {
        _palette = new PanelContainer
        {
            Visible  = false,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _palette.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SlotBorder, width: 2));
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "top", "right", "bottom" })
            margin.AddThemeConstantOverride($"margin_{side}", 6);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        var head = new HBoxContainer();
        head.AddChild(new Label
        {
            Text               = "Palette",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        });
        // Folds the palette down to its head, out of the way while it
        // stays on.
        _paletteFold = new Button
        {
            Text       = "-",
            FocusMode  = Control.FocusModeEnum.None,
            TooltipText = "Fold the palette"
        };
        _paletteFold.Pressed += () =>
        {
            _paletteBody!.Visible = !_paletteBody.Visible;
            _paletteFold.Text      = _paletteBody.Visible ? "-" : "+";
            // Folding leaves the panel at its unfolded size unless it is told to shrink.
            _palette!.ResetSize();
        };
        head.AddChild(_paletteFold);
        box.AddChild(head);
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        _paletteSearch = new LineEdit
        {
            PlaceholderText    = "Search",
            CustomMinimumSize  = new Vector2(196f, 0)
        };
        _paletteSearch.TextChanged += FilterPalette;
        body.AddChild(_paletteSearch);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize    = new Vector2(196f, 250),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        _paletteGrid = new GridContainer { Columns = 6 };
        _paletteGrid.AddThemeConstantOverride("h_separation", 2);
        _paletteGrid.AddThemeConstantOverride("v_separation", 2);
        scroll.AddChild(_paletteGrid);
        body.AddChild(scroll);
        _paletteBody = body;
        box.AddChild(body);
        margin.AddChild(box);
        _palette.AddChild(margin);
        root.AddChild(_palette);
        _palette.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterLeft, margin: 8);
    }

    // One button per offered item, a trimmed sprite each — the creative
    // pick.
    void FillPalette()
    {
        var items = ItemRules;
        if (items is null || _assets is null) return;
        foreach (var def in items.Items
                     // The same test the server runs for the palette,
                     // so the client's list cannot differ from it.
                     .Where(i => CreativePalette.Offers(i, DateTimeOffset.UtcNow))
                     .OrderBy(i => i.Kind).ThenBy(i => i.Name))
        {
            var button = new Button
            {
                CustomMinimumSize = new Vector2(30f, 30f),
                TooltipText       = def.Name,
                FocusMode         = Control.FocusModeEnum.None
            };
            button.AddChild(new TextureRect
            {
                Texture           = _assets.GetTrimmedSprite(def.Id),
                ExpandMode        = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode       = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter     = CanvasItem.TextureFilterEnum.Nearest,
                AnchorRight       = 1f,
                AnchorBottom      = 1f,
                OffsetLeft        = 3f,
                OffsetTop         = 3f,
                OffsetRight       = -3f,
                OffsetBottom      = -3f,
                MouseFilter       = Control.MouseFilterEnum.Ignore
            });
            // The id is copied into a local so each button's handler keeps its own item.
            var id = def.Id;
            button.Pressed += () => CreativePickRequested?.Invoke(new(id));
            _paletteGrid!.AddChild(button);
            // The kept order is the sorted order, so the first visible entry is what
            // PickFirstInPalette presses.
            _paletteItems.Add((def.Id, def.Name, button));
        }
        // A search set before the palette was filled applies to the new buttons too.
        FilterPalette(_paletteSearch!.Text);
    }

    // Hides what does not match, never removes it: the buttons are
    // built once, and search is cheap.
    void FilterPalette(string query)
    {
        // A query of only spaces counts as empty and shows every button.
        query = query.Trim();
        foreach (var (id, name, button) in _paletteItems)
            button.Visible = query.Length == 0
                || name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || id.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Seeds the palette search from the console,
    /// <c>palette &lt;text&gt;</c>.</summary>
    public void SearchPalette(string query)
    {
        // Setting the text in code does not raise TextChanged, so the filter is run by hand.
        _paletteSearch!.Text = query;
        FilterPalette(query);
    }

    /// <summary>Picks the first of what the current search shows —
    /// roughly the player's Enter.</summary>
    public void PickFirstInPalette()
    {
        (_paletteItems.FirstOrDefault(p => p.Button.Visible).Button)
            ?.EmitSignal(BaseButton.SignalName.Pressed);
    }

    // Moving and swapping stacks between slots.
    public event Action<int, int, int>? StackMoveRequested;

    /// <summary>The clothes picker says which bag slot to wear and Main
    /// does the equipping.</summary>
    public event Action<int>? EquipRequested;

    public event Action<int, bool>? LockConvertRequested;

    public IReadOnlyCollection<string> Worn => _worn;

public string BagSearch
{
    get => _bagSearch!.Text;
    set
    {
        _bagSearch!.Text = value;
        ApplyBagSearch();
    }
}

    // A FILTER, not a second list: every stack keeps the slot the
    // server gave it, so the console's "select" and this search name
    // the same thing. Done client-side — the bag is cached slot by
    // slot anyway.
    void ApplyBagSearch()
    {
        var query = _bagSearch?.Text.Trim() ?? "";
        for (var i = 0; i < _inventorySlots.Count; i++)
        {
            // Cells past the owned slot count stay hidden whatever the search is.
            var owned = i < BagSlots;
            _inventorySlots[i].Panel!.Visible = owned
                && (query.Length == 0
                    || (_shown?[i] is { } stack
                        && _nameOf!(stack.ItemId).Contains(
                            query, StringComparison.OrdinalIgnoreCase)));
        }
        // The grid's size moves with which slots are shown, so it is
        // refitted once the layout has caught up.
        Callable.From(FitBagGrid).CallDeferred();
    }

    /// <summary>
    /// The slot the clothes currently being moved came from, matched
    /// by item id. Null when no clothes are picked.
    /// </summary>
public int? PickedClothesSlot
{
    get
    {
        if (_pickedClothes is null) return null;
        for (var i = 0; i < InventorySlots; i++)
            if (_shown?[i]?.ItemId == _pickedClothes) return i;
        return null;
    }
}

/// <summary>
/// The slot a drop takes from: the picked clothes first, else the
/// selected hotbar slot while no tool is in hand and it holds
/// something. Null when there is nothing to drop.
/// </summary>
public int? DropSlot()
{
    if (PickedClothesSlot is int picked) return picked;
    // This assumes the selected hotbar index is also a bag slot index in the shown list.
    return Tool == HandTool.Item && _shown?[SelectedHotbarIndex] is not null
        ? SelectedHotbarIndex
        : null;
}

    public int SelectedHotbarIndex { get; private set; }

    /// <summary>Takes a tool in hand; picking a tool puts down any
    /// clothes being moved.</summary>
    public void SelectTool(HandTool tool)
    {
        // Clothes are put down even when the chosen tool is Item or already in hand.
        if (_pickedClothes is not null)
        {
            _pickedClothes = null;
            RefreshSelection();
        }
        // Item never replaces the current tool; it only puts down clothes.
        if (tool == HandTool.Item || tool == Tool) return;
        Tool = tool;
        RefreshSelection();
        ShowToolName();
    }

    void ShowToolName()
    {
        _selectedItemShown = null;
        _itemName!.Text = Tool == HandTool.Fist ? "Fist" : "Wrench";
        _itemName.Visible = true;
        _itemName.Modulate = Colors.White;
        _itemNameLeft = ItemNameSeconds;
    }

    public event Action? LeaveRequested;

    public event Action? LogOutRequested;

    public event Action? RespawnRequested;

    public event Action<BugKind, string, string, string>? BugReported;

    public PauseMenu? Menu => _menu;

    public bool MenuOpen => (_menu?.IsOpen ?? false) || News is not null;

    /// <summary>Whether a visible control that stops the mouse lies
    /// under the given screen point.</summary>
    public bool PointerOverPanel(Vector2 screen) => TakesMouseAt(this, screen);

    static bool TakesMouseAt(Node node, Vector2 screen)
    {
        // A hidden node hides its whole subtree, so none of it can take the mouse.
        if (node is CanvasItem item && !item.Visible) return false;
        // A clipping control hides whatever of its children lies
        // outside it.
        if (node is Control clip && clip.ClipContents
            && !clip.GetGlobalRect().HasPoint(screen))
            return false;
        // Only Stop counts; controls that Pass or Ignore let the click through to the world.
        if (node is Control control
            && control.MouseFilter == Control.MouseFilterEnum.Stop
            && control.GetGlobalRect().HasPoint(screen))
            return true;
        // Children are searched even when the parent passes the mouse, because a stopping child
        // can sit inside a passing container.
        foreach (var child in node.GetChildren())
            if (TakesMouseAt(child, screen)) return true;
        return false;
    }

    /// <summary>Builds the pause menu once and forwards its requests.</summary>
    public void AttachMenu(ClientSettings settings)
    {
        // A second call keeps the first menu and settings, so handlers are never wired twice.
        if (_menu is not null) return;
        _settings = settings;
        _menu = new PauseMenu(settings) { Name = "PauseMenu" };
        _menu.LeaveRequested += () => LeaveRequested?.Invoke();
        _menu.LogOutRequested += () => LogOutRequested?.Invoke();
        _menu.RespawnRequested += () => RespawnRequested?.Invoke();
        _menu.BugReported += (kind, what, steps, when) =>
            BugReported?.Invoke(kind, what, steps, when);
        _root!.AddChild(_menu);
    }

    /// <summary>Escape's whole case: what is open closes, one layer per
    /// press, and the pause menu is the last port of call.</summary>
    public void PressEscape()
    {
        // The order below decides which layer a single press closes; a panel earlier in the list
        // is closed first even when several are open.
        if (News is not null)
        {
            News.Close();
            return;
        }
        if (ChatOpen)
        {
            CloseChat();
            return;
        }
        // Esc cancels picking the locking key.
        if (PickingForLock is not null)
        {
            StopPickingForLock(true);
            return;
        }

        // The surgery closes on Escape only once it has ended.
        if (SurgeryVisible && SurgeryEnded)
        {
            HideSurgery();
            return;
        }

        // Esc cancels picking for the rain.
        if (PickingForRain is not null)
        {
            StopPickingForRain();
            return;
        }
        if (ItemRainVisible)
        {
            HideItemRain();
            return;
        }
        if (PromotionVisible)
        {
            HidePromotion();
            return;
        }
        if (JournalVisible)
        {
            _journalPanel!.Visible = false;
            return;
        }
        if (HistoryVisible)
        {
            HideHistory();
            return;
        }
        if (LookupVisible)
        {
            HideLookup();
            return;
        }
        if (ChatLogVisible)
        {
            HideChatLog();
            return;
        }
        if (AchievementsPanelVisible)
        {
            _achievementsPanel!.Visible = false;
            return;
        }
        if (MyWorldsVisible)
        {
            _myWorldsPanel!.Visible = false;
            return;
        }
        if (WorldNamePromptVisible)
        {
            // An unsent draft closes without sending.
            CloseWorldNamePrompt();
            return;
        }
        if (TankPanelVisible)
        {
            _tankPanel!.Visible = false;
            return;
        }
        if (ReportsVisible)
        {
            HideReports();
            return;
        }
        if (CasePanelVisible)
        {
            HideCasePanel();
            return;
        }
        if (StaffPanelVisible)
        {
            HideStaffPanel();
            return;
        }
        if (DropDialogVisible)
        {
            CloseDropDialog();
            return;
        }
        if (RecycleDialogVisible)
        {
            CloseRecycleDialog();
            return;
        }
        if (VendingVisible)
        {
            HideVending();
            return;
        }
        if (TextEditorVisible)
        {
            CloseTextEditor();
            return;
        }
        if (BoardPanelVisible)
        {
            HideBoard();
            return;
        }
        if (DisplayPanelVisible)
        {
            _displayPanel!.Visible = false;
            return;
        }
        if (BellTowerVisible)
        {
            HideBellTower();
            return;
        }
        if (TradeVisible)
        {
            CancelTrade();
            return;
        }
        if (PathsPanelVisible)
        {
            HidePaths();
            return;
        }
        if (CustomizeVisible)
        {
            HideCustomize();
            return;
        }
        // Shop — before the bag and the menu, so one press doesn't
        // jump two layers.
        if (StoreVisible || LockPanelVisible || ErrandPanelVisible
            || EventMenuVisible || FriendsPanelVisible
            || PlayerPanelVisible)
        {
            // These panels close together, so one press clears the whole group.
            HideStore();
            HideLock();
            HideErrands();
            HideSocial();
            _eventMenu!.Visible = false;
            return;
        }
        if (_inventoryOpen)
        {
            SetInventoryOpen(false);
            return;
        }
        // Escape closes the pause menu the way every layer closes: a
        // submenu back to the menu, then the menu itself.
        if (_menu?.IsOpen == true) { _menu.Back(); return; }
        // With nothing else open, Escape opens the menu.
        _menu?.Open();
    }

    public bool InventoryVisible => _inventoryOpen;

    /// <summary>Switches the bag's icons to the season's variants and
    /// redraws the bag.</summary>
    public void SetSeason(string? season)
    {
        if (_season == season) return;
        _season = season;
        // A bag not yet shown has nothing to redraw; it picks up the season when it is first
        // shown.
        if (_shown is not null) ShowInventory(_shown);
    }

    // The season's variant of an icon where one exists, else the
    // plain one.
    string SeasonalIcon(string id)
    {
        var season = _season;
        // A null season, missing assets or a missing variant all fall back to the plain id.
        if (season is null || _assets is null || !_assets.HasSprite($"{id}_{season}"))
            return id;
        return $"{id}_{season}";
    }

    /// <summary>Whether any panel of this overlay is up.</summary>
    public bool PanelOpen =>
        News is not null
        || ItemRainVisible || PromotionVisible || JournalVisible
        || ReportsVisible || CasePanelVisible || StaffPanelVisible
        || DropDialogVisible || RecycleDialogVisible
        || VendingVisible || TextEditorVisible || BoardPanelVisible
        || DisplayPanelVisible || BellTowerVisible
        || TradeVisible || PathsPanelVisible || CustomizeVisible
        || StoreVisible || LockPanelVisible || MyWorldsVisible
        || WorldNamePromptVisible || ErrandPanelVisible
        || EventMenuVisible || FriendsPanelVisible || PlayerPanelVisible
        || AchievementsPanelVisible || TankPanelVisible || HistoryVisible
        || LookupVisible || ChatLogVisible;

    public void SetInventoryOpen(bool open)
    {
        // A tap or a toggle always forgets where a pull left the
        // drawer; a drawer left part-way by a pull is still moved.
        _drawerStop = null;
        // A pull that already moved the drawer must still settle even when the open state is
        // unchanged, so an equal state returns early only when no drag moved it.
        if (open == _inventoryOpen && !_dragMoved) return;
        // InventoryToggled fires only when the state really flips, not when a part-way drawer is
        // merely finished off.
        var opening = open != _inventoryOpen;
        _inventoryOpen = open;
        _drawerTabText!.Text = open ? "▼  Inventory  ▼" : "▲  Inventory  ▲";
        _drawerTween?.Kill();
        _drawerTween = CreateTween();
        _drawerTween.TweenProperty(_inventoryClip, "custom_minimum_size:y",
            open ? FullDrawerHeight : 0f, DrawerSeconds)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        // Once the drawer settles, the cursor is refreshed for whatever
        // is now under the pointer.
        _drawerTween.Finished += () =>
            GetViewport()?.UpdateMouseCursorState();

        if (opening) EmitSignal(SignalName.InventoryToggled, open);
    }

    /// <summary>The drawer's full height: the panel's own natural
    /// height.</summary>
    float FullDrawerHeight => _inventoryPanel!.GetCombinedMinimumSize().Y;

    /// <summary>Settles the drawer where a pull let go of it: below
    /// <see cref="DrawerSnapShut"/> it shuts, near the full height it
    /// opens fully, anywhere between it stays where it was left.</summary>
    void StopDrawer(float height)
    {

        // Below the snap line the drawer goes through SetInventoryOpen, which clears the stop and
        // tweens it fully shut.
        if (height < DrawerSnapShut)
        {
            SetInventoryOpen(false);
            return;
        }
        // Within a pixel of the full height counts as fully open; then no stop is kept, and later
        // layouts follow the panel's natural height.
        var shut = height >= FullDrawerHeight - 1f;
        var opening = !_inventoryOpen;
        // Any height at or above the snap-shut line leaves the drawer open, even a sliver of it.
        _inventoryOpen = true;
        _drawerStop = shut ? null : height;
        _drawerTabText!.Text = "▼  Inventory  ▼";
        // The height is set directly with no tween, so the drawer stays where the pull let go.
        _inventoryClip!.CustomMinimumSize = new Vector2(
            _inventoryClip.CustomMinimumSize.X,
            shut ? FullDrawerHeight : height);
        if (opening) EmitSignal(SignalName.InventoryToggled, true);
    }

    /// <summary>How many bag cells are currently shown.</summary>
    public int BagSlotsShown =>
        _inventorySlots.Count(s => s.Panel!.Visible);

    /// <summary>Whether the bag currently scrolls — the grid is taller
    /// than the space the scroll gives it.</summary>
    public bool BagScrolls => _bagGrid!.GetCombinedMinimumSize().Y
        > _bagScroll!.CustomMinimumSize.Y + 1f;

    // The bag shows at most four rows of eight; beyond that it
    // scrolls, and room for the scrollbar is kept beside the grid
    // only while it overflows.
    void FitBagGrid()
    {
        var grid = _bagGrid!.GetCombinedMinimumSize();
        // Rows are rounded up from the owned slot count: 33 bag slots give (33 + 7) / 8 = 5 rows,
        // and zero slots still count as one row so the division below never divides by zero.
        var rows = Math.Max(1, (BagSlots + InventoryColumns - 1) / InventoryColumns);
        // Each row's share of the grid counts one 4-pixel gap, so adding one gap back spreads the
        // grid height evenly over the rows.
        var rowHeight = (grid.Y + 4f) / rows;
        // Four rows' worth, less the one trailing gap: with a 30-pixel row and 4-pixel gaps that
        // is 34 * 4 - 4 = 132. A shorter grid keeps its own height.
        var height = Math.Min(grid.Y, rowHeight * BagRowsShown - 4f);
        _bagScroll!.CustomMinimumSize = new Vector2(
            grid.X + (grid.Y > height + 1f ? ScrollBarRoom : 0f), height);
        // A running drawer tween would keep animating toward a height measured before the refit,
        // so it is stopped before the drawer is laid out again.
        if (_inventoryOpen) _drawerTween?.Kill();
        LayoutDrawer();
    }

/// <summary>Brings a slot into the bag's view.</summary>
public void ScrollBagTo(int slot)
{
    if (slot >= 0 && slot < _inventorySlots.Count)
        _bagScroll!.EnsureControlVisible(_inventorySlots[slot].Panel!);
}

    /// <summary>The rect of the slot at an index.</summary>
    public Rect2 BagSlotRect(int slot) =>
        _inventorySlots[slot].Panel!.GetGlobalRect();

    public Rect2 BagScrollRect => _bagScroll!.GetGlobalRect();

    void OnHandleInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button)
        {
            if (button.ButtonIndex is not MouseButton.Left) return;
            if (button.Pressed)
            {
                _dragging = true;
                _dragMoved = false;
                _dragStartY = button.GlobalPosition.Y;
                _dragStartHeight = _inventoryClip!.CustomMinimumSize.Y;
                // A grab takes over from any running tween so the two do not fight over the
                // height.
                _drawerTween?.Kill();
            }
            else if (_dragging)
            {
                _dragging = false;
                // A release after movement settles the drawer where it was left; without movement
                // it is a tap and toggles.
                if (_dragMoved) StopDrawer(_inventoryClip!.CustomMinimumSize.Y);
                else SetInventoryOpen(!_inventoryOpen);
                // This is cleared again after a tap so the next SetInventoryOpen call is not
                // treated as following a pull.
                _dragMoved = false;
            }
        }
        else if (@event is InputEventMouseMotion motion && _dragging)
        {
            // Godot's Y points down; dragging the handle UP grows it.
            var dragged = _dragStartY - motion.GlobalPosition.Y;
            // Movement of more than 4 pixels turns the grab into a pull; smaller jitter still
            // counts as a tap on release.
            if (Mathf.Abs(dragged) > 4f) _dragMoved = true;
            // Until it becomes a pull, motion leaves the drawer alone, so a shaky tap never nudges
            // it.
            if (!_dragMoved) return;
            // The new height is measured from where the grab began, not built up step by step, and
            // is held between shut and the full height.
            _inventoryClip!.CustomMinimumSize = new Vector2(
                _inventoryClip.CustomMinimumSize.X,
                Mathf.Clamp(_dragStartHeight + dragged,
                    0f,
                    FullDrawerHeight));
        }
    }

    /// <summary>Whether a grab is on the handle right now.</summary>
    public bool DraggingHandle => _dragging;

    /// <summary>Plays a whole pull of the handle: a press, four steps of
    /// motion and a release.</summary>
    public void DragInventoryHandle(float fromY, float toY)
    {
        OnHandleInput(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left, Pressed = true,
            GlobalPosition = new(0, fromY)
        });
        // The motion is split into four even steps: from 600 to 400 it passes 550, 500, 450 and
        // 400, so any pull over 16 pixels crosses the 4-pixel threshold on its first step.
        for (var step = 1; step <= 4; step++) OnHandleInput(
            new InputEventMouseMotion
            {
                GlobalPosition = new(0, fromY + (toY - fromY) * step / 4f)
            });
        OnHandleInput(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left, Pressed = false,
            GlobalPosition = new(0, toY)
        });
    }

    /// <summary>How far open the drawer is, from 0 to 1.</summary>
    public float DrawerOpenness => FullDrawerHeight <= 0
        ? 0f
        : _inventoryClip!.CustomMinimumSize.Y / FullDrawerHeight;

    void LayoutDrawer()
    {
        var size = _inventoryPanel!.GetCombinedMinimumSize();
        // A kept stop is capped at the natural height, so a drawer left part-way never grows past
        // the panel once the bag shrinks.
        _inventoryClip!.CustomMinimumSize = new Vector2(size.X, _inventoryOpen
            ? Mathf.Min(_drawerStop ?? size.Y, size.Y) : 0);
        _inventoryClip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;

        // The panel hangs from the clip's bottom-left corner and rises
        // with it.
        _inventoryPanel.SetAnchorsPreset(Control.LayoutPreset.BottomLeft,
            keepOffsets: false);
        _inventoryPanel.OffsetLeft = 0;
        _inventoryPanel.OffsetRight = size.X;
        // The panel is always laid out at full height above the clip's bottom edge; the clip's
        // height decides how much of it shows.
        _inventoryPanel.OffsetTop = -size.Y;
        _inventoryPanel.OffsetBottom = 0;
    }

    /// <summary>Where the drawer sits now, on screen.</summary>
    public Rect2 InventoryRect => _inventoryPanel!.GetGlobalRect();

    /// <summary>Where the hotbar sits right now.</summary>
    public Rect2 HotbarRect => _hotbar!.GetGlobalRect();

    /// <summary>How much of the screen the drawer covers, in pixels.</summary>
    public float InventoryCover =>
        _inventoryClip!.CustomMinimumSize.Y;

    public Rect2 BagRect => _bag!.GetGlobalRect();

    public Rect2 ScreenRect => _inventoryPanel!.GetViewportRect();

    public string? MessageText => _message.Text;
}
