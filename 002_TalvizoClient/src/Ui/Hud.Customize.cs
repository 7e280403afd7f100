/*
 * Runs three centered dialogs on the HUD: the look customizer (skin tone, face scar and title,
 * with a live avatar preview), the display case dialog, and one amount dialog shared by dropping
 * and trade offers. Each Build method creates its controls once, and each Show or Open method
 * closes competing panels, loads state into fields and makes its panel visible. Customize picks
 * live in _pickTone, _pickScar and _pickTitle, and every change to them goes through
 * RefreshCustomize, which rebuilds all choice buttons from scratch. Results leave through events
 * such as CustomizeSaved, DisplayPutRequested and DropRequested, not by acting on the world
 * directly. The amount dialog records a slot and item id when opened, and checks both again on
 * confirm and in CloseStaleItemDialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Shared.Content;

namespace Talvizo.Client.Ui;

/// <summary>The game's interface, drawn over the world.</summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Builds a flat style box with the same border width on all four sides and anti-aliasing off,
    /// so edges stay hard; the width defaults to 2.
    /// </summary>
    private static StyleBoxFlat MakeStyle(Color fill, Color border, int width = 2) => new StyleBoxFlat
    {
        BgColor = fill,
        BorderColor = border,
        BorderWidthLeft = width,
        BorderWidthTop = width,
        BorderWidthRight = width,
        BorderWidthBottom = width,
        AntiAliasing = false,
    };

    // --- Customize (skin, face scars, title) ---

    /// <summary>The skin, face or title changed: save it.</summary>
    public event Action<string, string, string>? CustomizeSaved;
    /// <summary>A title only counts your own journal.</summary>
    public event Action? OwnTotalsRequested;
    /// <summary>Your saved look, read from the snapshot when the panel opens.</summary>
    public System.Func<(IReadOnlyList<string> Wears, string Tone, string Scar, string Title)>? OwnLook { get; set; }
    /// <summary>Which clothing slot an item belongs in, for the preview.</summary>
    public Func<string, WearSlot?>? SlotOfItem { get; set; }
    /// <summary>The aura or mark an item gives its wearer, for the preview.</summary>
    public Func<string, string?>? FlairOfItem { get; set; }
    /// <summary>Patrons wear the gold-edged skin tones.</summary>
    public bool PatronActive { get; set; } = false;

    /// <summary>
    /// Mirrors the panel's own visibility, which RefreshCustomize also uses as its gate.
    /// </summary>
    public bool CustomizeVisible => _customizePanel.Visible;
    /// <summary>The tone, face and title picked so far.</summary>
    public (string Tone, string Scar, string Title) CustomizePicked => (_pickTone, _pickScar, _pickTitle);
    /// <summary>Why each locked title is greyed out.</summary>
    public string TitleNoteShown => _titleNote.Text;
    /// <summary>The live preview.</summary>
    public PlayerAvatar? CustomizePreview => _preview;

    /// <summary>
    /// Lays out a 128 by 150 preview box on the left and a column of tone grid, scar row, title row
    /// and lock note on the right; the choice buttons themselves are added later by
    /// RefreshCustomize.
    /// </summary>
    private void BuildCustomize(Control root)
    {
        _customizePanel = MakePanel("Customize", out var body, HideCustomize);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        // ClipContents keeps the 4x-scaled avatar from drawing outside the preview box.
        _previewBox = new Control { CustomMinimumSize = new Vector2(128, 150), ClipContents = true };
        var backing = new PanelContainer();
        backing.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(0.55f, 0.72f, 0.95f), new Color(0.30f, 0.33f, 0.42f), 2, 8));
        backing.AddChild(_previewBox);
        row.AddChild(backing);

        var controls = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        controls.AddThemeConstantOverride("separation", 6);
        controls.AddChild(new Label { Text = "Skin tone" });
        _toneGrid = new GridContainer { Columns = 6 };
        _toneGrid.AddThemeConstantOverride("h_separation", 4);
        _toneGrid.AddThemeConstantOverride("v_separation", 4);
        controls.AddChild(_toneGrid);
        controls.AddChild(new Label { Text = "Face" });
        _scarRow = new HBoxContainer();
        _scarRow.AddThemeConstantOverride("separation", 4);
        controls.AddChild(_scarRow);
        controls.AddChild(new Label { Text = "Title" });
        _titleRow = new HBoxContainer();
        _titleRow.AddThemeConstantOverride("separation", 4);
        controls.AddChild(_titleRow);
        _titleNote = new Label { Modulate = new Color(1, 1, 1, 0.75f) };
        controls.AddChild(_titleNote);
        row.AddChild(controls);
        body.AddChild(row);

        _customizeNote = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(420, 0),
            Modulate = new Color(1, 1, 1, 0.75f),
        };
        body.AddChild(_customizeNote);
        var save = new Button { Text = "Save", FocusMode = FocusModeEnum.None };
        // The handler reads the three pick fields when pressed, so Save sends whatever is picked
        // at that moment; it does not close the panel.
        save.Pressed += () => CustomizeSaved?.Invoke(_pickTone, _pickScar, _pickTitle);
        body.AddChild(save);

        root.AddChild(_customizePanel);
        _customizePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// Your look as you wear it now, drawn from what your client already owns.
    /// </summary>
    public void ShowCustomizePanel()
    {
        // Closes the other panels first so this one opens alone.
        HideStore();
        HideLock();
        HideErrands();
        HidePaths();
        _playerPanel.Visible = false;
        // Asks for fresh path and journal data; when the totals come back through SetOwnTotals,
        // the panel redraws with the right locks.
        PathsRequested?.Invoke();
        // For a title to be worth picking it has to be earned, and that's the
        // journal your client is showing. The server still checks; this just
        // keeps the choice shown honest.
        OwnTotalsRequested?.Invoke();
        // With no OwnLook source, the panel opens on no clothing, the default tone, no scar and no
        // title; an empty string means none.
        var (wears, tone, scar, title) = OwnLook?.Invoke() ?? (Array.Empty<string>(), GameBuild.Looks.DefaultTone, "", "");
        _pickTone = tone;
        _pickScar = scar;
        _pickTitle = title;
        // The preview avatar is created once, on the first open that has assets, and is reused on
        // every later open.
        if (_preview is null && _assets is not null)
        {
            var scene = GD.Load<PackedScene>("res://scenes/player/PlayerAvatar.tscn").Instantiate<PlayerAvatar>();
            scene.Scale = new Vector2(4, 4);
            // At 4x scale, this places the avatar near the middle of the 128 by 150 preview box.
            scene.Position = new Vector2(64, 76);
            _previewBox.AddChild(scene);
            scene.Initialize(_assets);
            _preview = scene;
        }
        // Clothing is only applied when SlotOfItem is set; FlairOfItem may still be null here.
        if (_preview is not null && SlotOfItem is not null)
        {
            _preview.SetLook(wears, SlotOfItem, FlairOfItem);
        }
        // The panel must be visible before RefreshCustomize, which returns early while it is
        // hidden.
        _customizePanel.Visible = true;
        RefreshCustomize();
    }

    public void HideCustomize() => _customizePanel.Visible = false;

    /// <summary>
    /// Every choice button calls this with the other two current picks, so only one part changes
    /// per click; leaving out the title clears it to "".
    /// </summary>
    public void PickLook(string tone, string scar, string title = "")
    {
        _pickTone = tone;
        _pickScar = scar;
        _pickTitle = title;
        RefreshCustomize();
    }

    /// <summary>
    /// The server's answer to your pick, shown while the panel is open.
    /// </summary>
    public void ShowOwnSkin(string tone, string scar, string title = "")
    {
        // Does nothing while the panel is closed; the picks are reloaded from OwnLook the next
        // time it opens.
        if (!_customizePanel.Visible) return;
        _pickTone = tone;
        _pickScar = scar;
        _pickTitle = title;
        RefreshCustomize();
    }

    /// <summary>
    /// Stores the totals even when the panel is closed; the refresh then returns early.
    /// </summary>
    public void SetOwnTotals(IReadOnlyList<long> totals)
    {
        _ownTotals = totals;
        RefreshCustomize();
    }

    /// <summary>
    /// Indexes the list by the stat's enum value; a stat beyond the list's end counts as 0. For
    /// example, with 3 totals, a stat with value 5 reads 0, so its titles stay locked.
    /// </summary>
    private long OwnTotal(Stat stat) => (int)stat < _ownTotals!.Count ? _ownTotals[(int)stat] : 0;

    /// <summary>
    /// The face scars the player has earned: the mark is the point of following a path, so
    /// a scar only counts when its path is finished. Read from the journal your client is
    /// already showing, so this stays current as you climb.
    /// </summary>
    private IReadOnlySet<string> EarnedScars()
    {
        // Keeps only paths at rank 10 or higher that the quest rules know, and maps each to its
        // scar. A rank 9 path earns nothing, and an unknown path id is skipped. With no path data
        // the set is empty.
        var rules = GameBuild.Quests;
        return (_paths?.Paths ?? Array.Empty<WirePath>())
            .Where(p => p.Rank >= 10 && rules.Get(p.Id) is not null)
            .Select(p => rules.Get(p.Id)!.Scar)
            .ToHashSet();
    }

    /// <summary>
    /// Rebuilds every tone, scar and title button on each call, and refills CustomizeChoicesShown
    /// in that same order, marking locked entries with "(locked)".
    /// </summary>
    private void RefreshCustomize()
    {
        if (!_customizePanel.Visible) return;
        var rules = GameBuild.Looks;
        CustomizeChoicesShown.Clear();
        // QueueFree frees the old buttons at the end of the frame; the new ones are added straight
        // away.
        foreach (var child in _toneGrid.GetChildren()) child.QueueFree();
        foreach (var tone in rules.Tones)
        {
            // Patron tones are locked unless PatronActive. The chosen tone gets a white border 3
            // wide, other Patron tones a gold border, and the rest a dark grey border 2 wide.
            var locked = tone.Patron && !PatronActive;
            var chosen = tone.Id == _pickTone;
            var swatch = new Button { CustomMinimumSize = new Vector2(30, 30), FocusMode = FocusModeEnum.None };
            swatch.TooltipText = locked ? $"{tone.Name}: for Patrons" : tone.Name;
            swatch.Disabled = locked;
            // The swatch colour comes from the tone ramp's entry at index 1.
            var face = SkinPalette.ToColor(tone.Ramp[1]);
            // Locked swatches are darkened by 45% so they read as unavailable.
            var style = UiTheme.Box(locked ? face.Darkened(0.45f) : face,
                chosen ? Colors.White : tone.Patron ? new Color(1f, 0.8f, 0.3f) : new Color(0.2f, 0.2f, 0.25f),
                chosen ? 3 : 2, 6);
            // One style is used for all four button states, so a swatch keeps its colour on hover
            // and press and when disabled.
            foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
                swatch.AddThemeStyleboxOverride(state, style);
            if (locked) swatch.Text = "\U0001F512";
            var id = tone.Id;
            // Passes this tone's id with the scar and title picked at press time.
            swatch.Pressed += () => PickLook(id, _pickScar, _pickTitle);
            _toneGrid.AddChild(swatch);
            CustomizeChoicesShown.Add(locked ? $"{tone.Name} (locked)" : tone.Name);
        }
        foreach (var child in _scarRow.GetChildren()) child.QueueFree();
        var earned = EarnedScars();
        // Toggle buttons whose pressed state shows the current pick; a locked scar is disabled but
        // still listed.
        void ScarButton(string scarId, string name, bool locked, string tip)
        {
            var mark = new Button { Text = name, FocusMode = FocusModeEnum.None };
            mark.Disabled = locked;
            mark.TooltipText = tip;
            mark.ToggleMode = true;
            mark.ButtonPressed = _pickScar == scarId;
            mark.Pressed += () => PickLook(_pickTone, scarId, _pickTitle);
            _scarRow.AddChild(mark);
            CustomizeChoicesShown.Add(locked ? $"{name} (locked)" : name);
        }
        // The "None" choice has id "" and is never locked.
        ScarButton("", "None", false, "No scar");
        var quests = GameBuild.Quests;
        foreach (var scar in rules.Scars)
        {
            // The tooltip names the quest path that gives this scar; if no path gives it, the
            // tooltip is just the scar name.
            var path = quests.Paths.FirstOrDefault(p => p.Scar == scar.Id);
            ScarButton(scar.Id, scar.Name, !earned.Contains(scar.Id),
                path is null ? scar.Name : $"Master the {path.Name} path to earn it");
        }
        foreach (var child in _titleRow.GetChildren()) child.QueueFree();
        // Collects the requirement text of each locked title, shown under the title row.
        var locks = new List<string>();
        void TitleButton(string titleId, string name, bool locked, string tip)
        {
            var mark = new Button { Text = locked ? $"{name} \U0001F512" : name, FocusMode = FocusModeEnum.None };
            mark.Disabled = locked;
            mark.TooltipText = tip;
            mark.ToggleMode = true;
            mark.ButtonPressed = _pickTitle == titleId;
            mark.Pressed += () => PickLook(_pickTone, _pickScar, titleId);
            _titleRow.AddChild(mark);
            CustomizeChoicesShown.Add(locked ? $"{name} (locked)" : name);
        }
        TitleButton("", "None", false, "No title");
        foreach (var title in rules.Titles)
        {
            // A title is locked while your total for its stat is below Needs. For example, with
            // Needs 100 and a total of 40 it is locked, and its tooltip is Requirement(40).
            var total = OwnTotal(title.Stat);
            var locked = total < title.Needs;
            var requirement = title.Requirement(total);
            // An unlocked title's tooltip shows where it goes, using "Name" as a sample name.
            TitleButton(title.Id, title.Name, locked, locked ? requirement : $"Shown before your name: {title.Before("Name")}");
            if (locked) locks.Add(requirement);
        }
        // One line per locked title; the note is hidden when nothing is locked.
        _titleNote.Text = string.Join("\n", locks);
        _titleNote.Visible = locks.Count > 0;
        // The empty scar id becomes null for the avatar, meaning no scar.
        _preview?.SetSkin(_pickTone, _pickScar.Length == 0 ? null : _pickScar);
        // The note text changes with Patron status.
        _customizeNote.Text = PatronActive
            ? "Your skin, face and title aren't items: they use no bag or clothing space. Patron tones are yours while Patron lasts."
            : "Your skin, face and title aren't items: they use no bag or clothing space. Gold-edged tones are for Patrons; scars come from mastering paths.";
    }

    // ---- Displays ------------------------------------------------------------

    /// <summary>Put the held item in, or ask for it back.</summary>
    public event Action<DisplayPut>? DisplayPutRequested;
    /// <summary>
    /// Carries the tile of the open display dialog.
    /// </summary>
    public event Action<DisplayTake>? DisplayTakeRequested;
    public bool DisplayPanelVisible => _displayPanel.Visible;

    /// <summary>
    /// A tile changed under an open dialog: close the display or bell tower dialog
    /// whose tile was emptied.
    /// </summary>
    public void TileChanged(int x, int y, string? now)
    {
        // Only closes a dialog when its own tile was emptied (now is null); a tile that changed to
        // something else leaves it open. The ints are cast to ushort to compare with the stored
        // tile.
        if (_displayPanel.Visible
            && _displayTile == ((ushort)x, (ushort)y) && now is null)
        {
            _displayPanel.Visible = false;
        }
        if (_towerPanel.Visible && _towerTile == ((ushort)x, (ushort)y) && now is null)
        {
            HideBellTower();
        }
    }

    /// <summary>
    /// Closing the panel only hides it; the tile stays recorded until the next ShowDisplay.
    /// </summary>
    private void BuildDisplay(Control root)
    {
        _displayPanel = MakePanel("Display Case", out var body, () => _displayPanel.Visible = false);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _displayIcon = new TextureRect
            { CustomMinimumSize = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        _displayText = new Label();
        row.AddChild(_displayIcon);
        row.AddChild(_displayText);
        body.AddChild(row);
        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        _displayPut = new Button { Text = "Put held item in", FocusMode = FocusModeEnum.None };
        _displayPut.Pressed += PutHeldInDisplay;
        _displayTake = new Button { Text = "Take it out", FocusMode = FocusModeEnum.None };
        _displayTake.Pressed += TakeFromDisplay;
        // The Put button starts hidden, so only Take shows unless something makes Put visible.
        _displayPut.Visible = false;
        buttons.AddChild(_displayPut);
        buttons.AddChild(_displayTake);
        body.AddChild(buttons);
        root.AddChild(_displayPanel);
        _displayPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// Records the tile for later Put and Take. Put is disabled while the case holds an item and
    /// Take while it is empty; mayTake false hides Take and shortens the empty text.
    /// </summary>
    public void ShowDisplay(ushort x, ushort y, string? itemId, bool mayTake = true)
    {
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        _displayTile = (x, y);
        _displayIcon.Texture = itemId is null ? null : _assets?.GetSprite(itemId);
        _displayText.Text = itemId is null
            ? mayTake ? "Empty. Hold an item and click the box to put it in." : "Empty."
            : $"Showing: {_nameOf(itemId)}";
        _displayPut.Disabled = itemId is not null;
        _displayTake.Disabled = itemId is null;
        _displayTake.Visible = mayTake;
        _displayPanel.Visible = true;
        // ResetSize shrinks the panel to fit the new text.
        _displayPanel.ResetSize();
    }

    public void PutHeldInDisplay()
    {
        // Needs the item tool and a stack in the selected hotbar slot; the slot index is sent as a
        // byte with the recorded tile.
        if (Tool != HandTool.Item || _shown?[SelectedHotbarIndex] is null)
        {
            Flash("Click an item in your inventory first.");
            return;
        }
        DisplayPutRequested?.Invoke(new DisplayPut(_displayTile.Item1, _displayTile.Item2, (byte)SelectedHotbarIndex));
        // The panel closes as soon as the request is sent, without waiting for the server's
        // answer.
        _displayPanel.Visible = false;
    }

    public void TakeFromDisplay()
    {
        // Sends the tile recorded when the dialog opened.
        DisplayTakeRequested?.Invoke(new DisplayTake(_displayTile.Item1, _displayTile.Item2));
        _displayPanel.Visible = false;
    }

    // --- Drop / offer dialog ---

    public event Action<int, int>? DropRequested;
    /// <summary>
    /// True only when the shared amount dialog was opened for a trade offer rather than a drop.
    /// </summary>
    public bool OfferDialogVisible => _dropDialog.Visible && _amountForTrade;
    public bool DropDialogVisible => _dropDialog.Visible;
    public int DropDialogQuantity
    {
        // Reads the spin box's committed Value, not the text typed into it.
        get => (int)_dropAmount.Value;
        set => _dropAmount.Value = value;
    }
    /// <summary>
    /// Sets only the shown text; ConfirmDrop parses it when it runs.
    /// </summary>
    public string DropDialogTyped { set => _dropAmount.GetLineEdit().Text = value; }

    /// <summary>
    /// One dialog serves both drop and offer. The title label is found by the name "Title" inside
    /// the panel MakePanel builds, and pressing Enter in the amount field confirms.
    /// </summary>
    private void BuildDropDialog(Control root)
    {
        _dropDialog = MakePanel("Drop", out var body, CloseDropDialog);
        _dropTitle = (Label)_dropDialog.FindChild("Title", recursive: true, owned: false)!;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _dropIcon = new TextureRect { CustomMinimumSize = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        row.AddChild(_dropIcon);
        row.AddChild(new Label { Text = "How many?" });
        // The 200 maximum holds only until the first open, which resets MaxValue to the stack
        // size.
        _dropAmount = new SpinBox { MinValue = 1, MaxValue = 200, Step = 1, CustomMinimumSize = new Vector2(90, 0) };
        _dropAmount.GetLineEdit().TextSubmitted += _ => ConfirmDrop();
        row.AddChild(_dropAmount);
        body.AddChild(row);
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        buttons.AddThemeConstantOverride("separation", 8);
        var confirm = new Button { Text = "Drop", FocusMode = FocusModeEnum.None };
        confirm.Pressed += ConfirmDrop;
        _dropConfirmButton = confirm;
        var cancel = new Button { Text = "Cancel", FocusMode = FocusModeEnum.None };
        cancel.Pressed += CloseDropDialog;
        buttons.AddChild(confirm);
        buttons.AddChild(cancel);
        body.AddChild(buttons);
        root.AddChild(_dropDialog);
        _dropDialog.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>Drop the selected inventory slot.</summary>
    public void OpenDropDialog()
    {
        // Needs a slot from DropSlot that holds a stack; otherwise it only flashes a hint.
        if (DropSlot() is not { } slot || _shown?[slot] is not { } stack)
        {
            Flash("Click an item in your inventory first, then Drop.");
            return;
        }
        OpenAmountDialog(slot, false);
    }

    /// <summary>
    /// Records the slot and item id so a later confirm can tell if the item moved. The amount
    /// starts at the whole stack, or for an offer at the amount already offered from that slot. For
    /// example, with 3 offered from a 10-stack it opens at 3; with no offer, Find returns a default
    /// of 0 and it opens at 10.
    /// </summary>
    private void OpenAmountDialog(int slot, bool offering)
    {
        if (_shown?[slot] is not { } stack) return;
        _dropSlot = slot;
        _dropItem = stack.ItemId;
        _amountForTrade = offering;
        _dropTitle.Text = $"{(offering ? "Offer" : "Drop")} {_nameOf(stack.ItemId)}";
        _dropConfirmButton.Text = offering ? "Offer" : "Drop";
        _dropIcon.Texture = _assets?.GetSprite(stack.ItemId);
        _dropAmount.MaxValue = stack.Quantity;
        // An offer amount you set on this same slot is still yours: don't reset it to all.
        var already = offering ? _myOffer.Find(o => o.Item1 == slot).Item2 : 0;
        _dropAmount.Value = already > 0 ? already : stack.Quantity;
        // Writes the text directly so the field shows the new value straight away.
        _dropAmount.GetLineEdit().Text = ((int)_dropAmount.Value).ToString();
        _dropDialog.Visible = true;
        // Focus goes to the amount field so typing and Enter work at once.
        _dropAmount.GetLineEdit().GrabFocus();
    }

    public void ConfirmDrop()
    {
        if (!_dropDialog.Visible) return;
        // The spin box only commits Value on Enter/blur. So read the shown text too: if
        // it parses, it wins. Clamped, because a typed 999 against an 8-stack drops 8.
        if (int.TryParse(_dropAmount.GetLineEdit().Text.Trim(), out var typed))
        {
            // Assigning Value clamps it to the spin box range of 1 up to the stack size as it was
            // when the dialog opened.
            _dropAmount.Value = typed;
        }
        // Use that exact slot, and only while it still holds the same item.
        if (_dropSlot >= 0 && _shown?[_dropSlot] is { } s && s.ItemId == _dropItem)
        {
            // Clamped again against the stack's current quantity, which may have shrunk since the
            // dialog opened: a typed 999 against an 8-stack gives 8.
            var qty = Math.Clamp((int)_dropAmount.Value, 1, s.Quantity);
            // An offer goes to OfferSlot, a drop goes out through DropRequested; the dialog closes
            // in both cases.
            if (_amountForTrade) OfferSlot(_dropSlot, qty);
            else DropRequested?.Invoke(_dropSlot, qty);
        }
        else
        {
            // The slot no longer holds the recorded item, so nothing is sent.
            Flash("That item moved: try again.");
        }
        CloseDropDialog();
    }

    /// <summary>
    /// A slot-stamped dialog whose item has moved is cancelled on the next redraw rather than
    /// left to confirm against whatever is there now.
    /// </summary>
    private void CloseStaleItemDialogs()
    {
        // An offer closes as soon as its slot stops holding the stamped item. A drop is judged by
        // DropSlotStale instead.
        if (_dropDialog is { Visible: true }
            && (_amountForTrade ? !(_dropSlot >= 0 && _shown?[_dropSlot]?.ItemId == _dropItem) : DropSlotStale(_dropSlot, _dropItem)))
            CloseDropDialog();
        // The recycle dialog uses the same DropSlotStale test with its own slot and item.
        if (_recycleDialog is { Visible: true } && DropSlotStale(_recycleSlot, _recycleItem)) CloseRecycleDialog();
    }

    /// <summary>
    /// Focus is released so key presses stop going to the hidden amount field.
    /// </summary>
    public void CloseDropDialog()
    {
        _dropDialog.Visible = false;
        _dropAmount.GetLineEdit().ReleaseFocus();
    }
}
