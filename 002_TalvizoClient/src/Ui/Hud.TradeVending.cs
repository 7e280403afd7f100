/*
 * Handles three Hud flows: trading with another player, the vending machine panel, and the prompt
 * for naming a world with a deed item. Button presses become events such as TradeAccepted,
 * VendBuyRequested or WorldNameItemUsed, which carry the shown trade revision or the machine's
 * coordinates. The panels are redrawn only when ShowTrade, EndTrade or ShowVending is called with
 * new state. Trading keeps a local list of offered slots and sends the whole list again after each
 * change, and TickTrade counts down the confirm delay by each delta it is given. ShowVending
 * rebuilds the vending body and keeps the spin boxes that the later handlers read, and those
 * handlers do nothing until ShowVending has set _vend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Godot;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    // ---- Trading ------------------------------------------------

    /// <summary>Give the trade's two panels the same size and pin them to the bottom corners of the panel area, with the bar
    /// holding Accept and Confirm centred between them.</summary>
    private void FitTrade()
    {
        // Layout is skipped while the trade is hidden, so ShowTrade has to make the panels visible
        // before it calls this.
        if (!_tradePanel.Visible)
        {
            return;
        }
        var area = PanelArea;
        var mine = _tradePanel.GetCombinedMinimumSize();
        var theirs = _theirTradePanel.GetCombinedMinimumSize();
        // Both panels take the larger width and the larger height, so they match: a 200×150 panel
        // and a 180×170 panel both become 200×170.
        var size = new Vector2(Math.Max(mine.X, theirs.X), Math.Max(mine.Y, theirs.Y));
        var bar = _tradeBar.GetCombinedMinimumSize();
        // Each entry gives a control, its size and its left edge: mine sits at the area's left,
        // theirs is right-aligned to the area's end, and the bar is centred, so a 120-wide bar in
        // a 1000-wide area starting at 0 goes to x 440.
        foreach (var (panel, want, x) in new[]
        {
            (_tradePanel, size, area.Position.X),
            (_theirTradePanel, size, area.End.X - size.X),
            (_tradeBar, bar, area.Position.X + (area.Size.X - bar.X) / 2f),
        })
        {
            // Size and position are written only when they differ, so an unchanged layout sets
            // nothing.
            if (panel.Size != want)
            {
                panel.Size = want;
            }
            // Every control's bottom edge meets the area's bottom edge, and the spot is rounded to
            // whole pixels.
            var spot = new Vector2(x, area.End.Y - want.Y).Round();
            if (panel.GlobalPosition != spot)
            {
                panel.GlobalPosition = spot;
            }
        }
    }

    /// <summary>The Accept button. Nothing goes out once you have already accepted.</summary>
    public void AcceptTrade()
    {
        // The revision of the shown state goes with the acceptance, which ties it to the offer on
        // screen.
        if (_trade is { YouAccepted: false } state)
        {
            TradeAccepted?.Invoke(state.Revision);
        }
    }

    /// <summary>The second button, there only once both have accepted. Pressing it too early does nothing.</summary>
    public void ConfirmTrade()
    {
        // Three things must hold: the confirm stage is on, you haven't confirmed yet, and
        // ConfirmEnabled is true, meaning the button is shown and its countdown has run out.
        if (_trade is { Confirming: true, YouConfirmed: false } state && ConfirmEnabled)
        {
            TradeConfirmed?.Invoke(state.Revision);
        }
    }

    /// <summary>True only once the wait's up, so the test can ask before pressing it.</summary>
    public bool ConfirmEnabled => _tradeConfirm.Visible && !_tradeConfirm.Disabled;

    /// <summary>Ask someone to trade, closing the social panel.</summary>
    public void AskTrade(string name)
    {
        HideSocial();
        TradeAsked?.Invoke(name);
    }

    public void ShowTradeRequest(string name)
    {
        // Only the latest asker is kept, so a second request replaces the first before it is
        // answered.
        _tradeAsker = name;
        _tradeAskText.Text = $"{name} wants to trade.";
        _tradeAskPanel.Visible = true;
        AddLine($"{name} wants to trade with you.", UiTheme.Chat.PrivateIn);
    }

    public void AnswerTrade(bool accept)
    {
        // The answer goes out only while a request is pending. The panel and the asker are cleared
        // either way, so a second answer sends nothing.
        if (_tradeAsker is { } asker)
        {
            TradeAnswered?.Invoke(asker, accept);
        }
        _tradeAskPanel.Visible = false;
        _tradeAsker = null;
    }

    /// <summary>Walk away from the trade and close its panels.</summary>
    public void CancelTrade()
    {
        // The panels close even with no trade open. _trade itself is not cleared here; EndTrade
        // clears it.
        if (_trade is not null)
        {
            TradeCancelled?.Invoke();
        }
        _tradePanel.Visible = _theirTradePanel.Visible = _tradeBar.Visible = false;
        CloseDropDialog();
    }

    /// <summary>Put a slot of my bag in the trade, the whole of it unless a quantity is given. A slot already offered just gets
    /// the new quantity, and the server decides whether anything changed.</summary>
    public void OfferSlot(int slot, int? quantity = null)
    {
        // Nothing happens without an open trade or when the bag slot shown is empty.
        if (_trade is null || _shown?[slot] is not { } stack)
        {
            return;
        }
        // With no quantity given, the whole stack is offered, and any amount is held to the stack:
        // with a stack of 10, 15 becomes 10 and -2 becomes 0.
        var amount = Math.Clamp(quantity ?? stack.Quantity, 0, stack.Quantity);
        // A slot that is already offered goes to SetOfferQuantity, where an amount of 0 withdraws
        // it.
        if (_myOffer.FindIndex(o => o.Slot == slot) is >= 0)
        {
            SetOfferQuantity(slot, amount);
            return;
        }
        // A new offer of zero adds nothing and sends nothing.
        if (amount <= 0)
        {
            return;
        }
        if (_myOffer.Count >= TradeOffer.MaxStacks)
        {
            Flash("You can offer up to 4 stacks.");
            return;
        }
        _myOffer.Add((slot, amount));
        SendOffer();
    }

    /// <summary>Offer an item: a single one of it goes straight in, and more than one asks how many.</summary>
    public void AskOfferAmount(int slot)
    {
        if (_trade is null || _shown?[slot] is not { } stack)
        {
            return;
        }
        // The stack limit is checked before the dialog opens, and only for slots not yet offered,
        // so an offered slot can still have its amount changed.
        if (_myOffer.FindIndex(o => o.Slot == slot) < 0 && _myOffer.Count >= TradeOffer.MaxStacks)
        {
            Flash("You can offer up to 4 stacks.");
            return;
        }
        // A single item skips the dialog.
        if (stack.Quantity <= 1)
        {
            OfferSlot(slot, 1);
            return;
        }
        OpenAmountDialog(slot, offering: true);
    }

    /// <summary>Set how much of a slot I mean to trade, which is also the whole of how I take an offer back. Taking back one of four
    /// leaves the other three, and taking it all back is what taking it back has always meant.</summary>
    public void SetOfferQuantity(int slot, int quantity)
    {
        // A slot that isn't in the offer is ignored, and nothing is sent.
        var index = _myOffer.FindIndex(o => o.Slot == slot);
        if (index < 0)
        {
            return;
        }
        if (quantity <= 0)
        {
            _myOffer.RemoveAt(index);
        }
        else
        {
            _myOffer[index] = (slot, quantity);
        }
        // The whole offer list is sent after every change, including a removal.
        SendOffer();
    }

    private void SendOffer()
    {
        // Each entry is sent as a byte slot and a ushort quantity clamped to 1..65535, so 70000
        // goes out as 65535.
        TradeOfferChanged?.Invoke(_myOffer
            .Select(o => new WireTradeSlot((byte)o.Slot, (ushort)Math.Clamp(o.Quantity, 1, 65535))).ToList());
    }

    /// <summary>The trade has been opened or changed, and the server has already decided it counts.</summary>
    public void ShowTrade(TradeState state)
    {
        // The first state after no trade marks the opening: the local offer is reset, the request
        // prompt and the other panels close, and the bag opens for choosing items.
        var wasClosed = _trade is null;
        _trade = state;
        if (wasClosed)
        {
            _myOffer.Clear();
            _tradeAskPanel.Visible = false;
            HideStore();
            HideLock();
            HideErrands();
            HideSocial();
            SetInventoryOpen(true);
        }

        _tradeTitle.Text = "You offer";
        _theirHeading.Text = $"{state.OtherName} offers";
        Fill(_mySlots, state.Mine, mine: true);
        Fill(_theirSlots, state.Theirs, mine: false);

        foreach (var (who, accepted, confirmed) in new[]
                 {
                     (_myState, state.YouAccepted, state.YouConfirmed),
                     (_theirState, state.TheyAccepted, state.TheyConfirmed),
                 })
        {
            // Confirmed outranks accepted in the label. Accepted sides get WornColor; the others
            // get a dimmed white.
            who.Text = confirmed ? "Confirmed" : accepted ? "Accepted" : "Not accepted yet";
            who.AddThemeColorOverride("font_color",
                accepted ? WornColor : new Color(1f, 1f, 1f, 0.6f));
        }

        // Accept stays disabled once you have accepted, which matches AcceptTrade's own check.
        _tradeAccept.Disabled = state.YouAccepted;
        _tradeAccept.Text = state.YouAccepted ? "Accepted" : "Accept";
        // The server's delay is turned into seconds, so 2500 ms becomes 2.5, and TickTrade counts
        // it down.
        _confirmWait = state.ConfirmInMs / 1000.0;
        _tradeConfirm.Visible = state.Confirming;
        // Confirm is usable only in the confirm stage, before you confirm, and after the wait.
        _tradeConfirm.Disabled = !state.Confirming || state.YouConfirmed || _confirmWait > 0;
        // The status is picked in order: the confirm stage with a summary of both sides, then your
        // own acceptance, then theirs, and otherwise the opening instructions.
        _tradeStatus.Text = state.Confirming
            ? $"Check carefully. You give: {Describe(state.Mine)}. You get: {Describe(state.Theirs)}. " +
              (state.YouConfirmed ? "Waiting for them to confirm…" : state.TheyConfirmed ? "They confirmed." : "")
            : state.YouAccepted
                ? "Waiting for them to accept…"
                : state.TheyAccepted
                    ? $"{state.OtherName} accepted. Accept to go on, or change your offer."
                    : $"Trading with {state.OtherName}. Double-click items in your bag to offer them.";
        // The panels are shown before FitTrade, because it does nothing while they are hidden.
        _tradePanel.Visible = _theirTradePanel.Visible = _tradeBar.Visible = true;
        FitTrade();
    }

    private string Describe(IReadOnlyList<WireTradeItem> items)
        => items.Count == 0 ? "nothing" : string.Join(", ", items.Select(Label));

    private string Label(WireTradeItem i)
        => i.Weight > 0 ? $"{_nameOf(i.ItemId)} ({FishWeight.Format((int)i.Weight)})" : $"{i.Quantity} × {_nameOf(i.ItemId)}";

    private void Fill(List<TradeSlotView> slots, IReadOnlyList<WireTradeItem> items, bool mine)
    {
        // The loop runs over the slot views, so views past the end of the item list are blanked.
        for (var i = 0; i < slots.Count; i++)
        {
            var view = slots[i];
            var has = i < items.Count;
            var item = has ? items[i] : default;
            view.Icon.Texture = has ? _assets?.GetSprite(item.ItemId) : null;
            // A count is shown only for unweighed stacks of more than one.
            view.Count.Text = has && item.Weight <= 0 && item.Quantity > 1 ? item.Quantity.ToString() : "";
            view.Box.TooltipText = !has ? "" : mine ? $"{Label(item)} (click to take it back)" : Label(item);
        }
    }

    /// <summary>It's over, however it ended: traded, or somebody changed their mind, left, or went quiet for too long.</summary>
    public void EndTrade(TradeEndReason reason)
    {
        // The state is cleared first, so the trade handlers treat the trade as closed from here
        // on.
        _trade = null;
        _myOffer.Clear();
        _tradePanel.Visible = _theirTradePanel.Visible = _tradeBar.Visible = false;
        CloseDropDialog();
        // The last arm covers every reason not named above.
        Flash(reason switch
        {
            TradeEndReason.Completed => "Trade complete!",
            TradeEndReason.Cancelled => "Trade cancelled.",
            TradeEndReason.TheyCancelled => "They cancelled the trade.",
            TradeEndReason.Left => "The trade ended: someone left.",
            _ => "The trade ended (nobody touched it for 2 minutes).",
        });
    }

    private void TickTrade(double delta)
    {
        // Counting runs only in the confirm stage, before you confirm, and while time remains.
        if (_trade is not { Confirming: true, YouConfirmed: false } || _confirmWait <= 0)
        {
            return;
        }
        _confirmWait -= delta;
        // The count is rounded up, so 1.2 s left shows "Confirm (2)". At zero or below, the button
        // is enabled and reads plain "Confirm".
        _tradeConfirm.Text = _confirmWait > 0 ? $"Confirm ({Math.Ceiling(_confirmWait)})" : "Confirm";
        _tradeConfirm.Disabled = _confirmWait > 0;
    }

    // ---- Vending machines ----------------------------------------------------------

    public event Action<VendStock>? VendStockRequested;
    public event Action<VendWithdraw>? VendWithdrawRequested;
    public event Action<VendSetPrice>? VendPriceRequested;
    public event Action<VendCollect>? VendCollectRequested;
    public event Action<VendBuy>? VendBuyRequested;

    public bool VendingVisible => _vendPanel.Visible;

    /// <summary>What the open panel describes, so a press can be sent back up with the machine's own coordinates.</summary>
    public VendInfo? ShownVending => _vendPanel.Visible ? _vend : null;

    private void BuildVending(Control root)
    {
        // Closing only hides the panel; _vend stays set, and ShownVending returns null because it
        // checks visibility.
        _vendPanel = MakePanel("Vending Machine", out _vendBody, () =>
        {
            _vendPanel.Visible = false;
        });
        // The title label is found by name inside the panel that MakePanel built.
        _vendTitle = (Label)_vendPanel.FindChild("Title", recursive: true, owned: false);
        root.AddChild(_vendPanel);
        _vendPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    public void HideVending() => _vendPanel.Visible = false;

    /// <summary>
    /// No price or no item reads as not for sale. Per lock, a price of 5 reads "5 for 1 Realm
    /// Lock"; otherwise 1 reads "1 Realm Lock each" and 3 reads "3 Realm Locks each".
    /// </summary>
    private string PriceText(VendInfo v) => v.Price == 0 || v.ItemId.Length == 0
        ? "not for sale"
        : v.PerLock ? $"{v.Price} for 1 Realm Lock" : $"{v.Price} Realm Lock{(v.Price == 1 ? "" : "s")} each";

    public void ShowVending(VendInfo v)
    {
        _vend = v;
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        // The old rows are queued for freeing, and the control references are nulled, so the
        // handlers and UpdateVendTotal don't read the old boxes.
        foreach (var child in _vendBody.GetChildren())
        {
            child.QueueFree();
        }
        _vendQuantity = _vendStockAmount = _vendTakeAmount = null;
        _vendPrice = null;
        _vendMode = null;
        _vendTotal = null;
        _vendTitle.Text = v.YouOwn ? "Your Vending Machine" : $"{v.OwnerName}'s Vending Machine";

        // The status row: what's in stock and at what price.
        var status = Row();
        var sprite = new TextureRect
        {
            Texture = v.ItemId.Length > 0 ? _assets?.GetSprite(v.ItemId) : null,
            CustomMinimumSize = new Vector2(32, 32),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        status.AddChild(sprite);
        var description = new Label
        {
            Text = v.ItemId.Length == 0
                ? "Empty"
                : $"{_nameOf(v.ItemId)} — {v.Stock} in stock\n{PriceText(v)}",
        };
        status.AddChild(description);

        if (v.YouOwn)
        {
            // The owner stocks, takes out, prices and collects.
            var add = Row();
            // The amount that can be placed is the quantity in the slot StockSlot picks, or 0 when
            // there is none; the spin box bounds still stay at 1 or more.
            var placeable = StockSlot() is { } slot && _shown?[slot] is { } stack ? stack.Quantity : 0;
            // The button reads the spin box when pressed and falls back to 1.
            Btn(add, "Add chosen item", () => StockVending((int)(_vendStockAmount?.Value ?? 1)));
            _vendStockAmount = AddSpinBox(add, 1, Math.Max(1, placeable), Math.Max(1, placeable));

            var take = Row();
            Btn(take, "Take out", () => TakeFromVending((int)(_vendTakeAmount?.Value ?? 1)))
                .Disabled = v.Stock == 0;
            _vendTakeAmount = AddSpinBox(take, 1, Math.Max(1, (int)v.Stock), Math.Max(1, (int)v.Stock));

            var pricing = Row();
            _vendMode = new OptionButton { FocusMode = Control.FocusModeEnum.None };
            _vendMode.AddItem("1 item for N locks", 0);
            _vendMode.AddItem("N items for 1 lock", 1);
            // Option 1 stands for the per-lock mode, and the Set price button below uses the same
            // mapping.
            _vendMode.Selected = v.PerLock ? 1 : 0;
            pricing.AddChild(_vendMode);
            pricing.AddChild(new Label { Text = "N =" });
            _vendPrice = AddSpinBox(pricing, 0, 5000, v.Price);
            Btn(pricing, "Set price", () => PriceVending(_vendMode.Selected == 1, (int)(_vendPrice?.Value ?? 0)));

            var income = Row();
            // The label's plural follows the earnings, and the button is disabled when there is
            // nothing to collect.
            Btn(income, $"Collect {v.Earnings} Realm Lock{(v.Earnings == 1 ? "" : "s")}", CollectVending)
                .Disabled = v.Earnings == 0;
            income.AddChild(new Label { Text = "Break it once it's empty to take it back.",
                Modulate = new Color(1f, 1f, 1f, 0.6f) });
        }
        else if (v.ItemId.Length > 0 && v.Price > 0 && v.Stock > 0)
        {
            // Per-lock sales come in whole lots of Price items: with Price 3 and Stock 10, the lot
            // is 3 and the most you can buy is 9. Otherwise the lot is 1 and the most is Stock.
            var each = v.PerLock ? (int)v.Price : 1;
            var max = v.PerLock ? v.Stock / v.Price * v.Price : v.Stock;
            var buy = Row();
            // With Price 3 and Stock 2, the most is 0, which is less than one lot, so no spin box
            // is offered.
            if (max < each)
            {
                buy.AddChild(new Label { Text = "Not enough left for a whole lot." });
            }
            else
            {
                buy.AddChild(new Label { Text = "How many?" });
                _vendQuantity = AddSpinBox(buy, each, max, each, each);
                _vendTotal = new Label();
                buy.AddChild(_vendTotal);
                // The total follows every change of the quantity, and it is set once right away
                // below.
                _vendQuantity.ValueChanged += _ => UpdateVendTotal();
                Btn(buy, "Buy", BuyFromVending);
                UpdateVendTotal();
            }
        }
        else
        {
            // "Sold out" needs an item with no stock. No item, or an unpriced item with stock,
            // reads as nothing for sale.
            Row().AddChild(new Label { Text = v.Stock == 0 && v.ItemId.Length > 0 ? "Sold out." : "Nothing for sale yet." });
        }
        _vendPanel.Visible = true;
        // ResetSize lets the panel shrink to the rebuilt contents.
        _vendPanel.ResetSize();

        // Rows are appended to the body in call order, which sets their order on screen.
        HBoxContainer Row()
        {
            var row = new HBoxContainer();
            _vendBody.AddChild(row);
            return row;
        }

        Button Btn(HBoxContainer row, string text, Action pressed)
        {
            var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
            button.Pressed += pressed;
            row.AddChild(button);
            return button;
        }
    }

    /// <summary>Show what the chosen quantity costs in locks, which depends on whether the price is per lock.</summary>
    private void UpdateVendTotal()
    {
        if (_vend is null || _vendQuantity is null || _vendTotal is null)
        {
            return;
        }
        var asked = (int)_vendQuantity.Value;
        // Per lock, 9 items at Price 3 cost 3 locks, and Math.Max keeps a zero price from dividing
        // by zero. Otherwise 5 items at Price 4 cost 20.
        var cost = _vend.PerLock ? asked / Math.Max(1, (int)_vend.Price) : asked * _vend.Price;
        _vendTotal.Text = $"= {cost} Realm Lock{(cost == 1 ? "" : "s")}";
    }

    /// <summary>For the test: how much the box says to buy, and a way to change it without pressing at it.</summary>
    public int VendBuyQuantity
    {
        get => (int)(_vendQuantity?.Value ?? 0);
        set
        {
            if (_vendQuantity is not null)
            {
                _vendQuantity.Value = value;
            }
        }
    }

    public void BuyFromVending()
    {
        // The request carries the item, the pricing mode and the price from the shown panel along
        // with the machine's coordinates.
        if (_vend is not null && _vendQuantity is not null)
        {
            VendBuyRequested?.Invoke(new VendBuy(
                _vend.X, _vend.Y, (ushort)_vendQuantity.Value, _vend.ItemId, _vend.PerLock, _vend.Price));
        }
    }

    /// <summary>Put this many of the item in the slot <see cref="StockSlot"/> picks into the machine.</summary>
    public void StockVending(int quantity)
    {
        // Nothing is sent without a shown machine or a slot to stock from.
        if (_vend is null || StockSlot() is not { } slot)
        {
            return;
        }
        VendStockRequested?.Invoke(new VendStock(_vend.X, _vend.Y, (byte)slot, (ushort)quantity));
    }

    /// <summary>The placeable thing to stock: the one that was clicked if there was one, otherwise the one in your hand.</summary>
    public int? StockSlot()
    {
        // The clicked item is looked up by id, and the first bag slot holding it wins.
        if (_clickedItem is not null)
        {
            for (var slot = 0; slot < InventorySlots; slot++)
            {
                if (_shown?[slot]?.ItemId == _clickedItem)
                {
                    return slot;
                }
            }
        }
        // Otherwise the selected hotbar slot is used, but only while holding an item and that slot
        // isn't empty.
        return Tool == HandTool.Item && _shown?[SelectedHotbarIndex] is not null ? SelectedHotbarIndex : null;
    }

    public void TakeFromVending(int quantity)
    {
        if (_vend is not null)
        {
            VendWithdrawRequested?.Invoke(new VendWithdraw(_vend.X, _vend.Y, (ushort)quantity));
        }
    }

    public void PriceVending(bool perLock, int price)
    {
        if (_vend is not null)
        {
            VendPriceRequested?.Invoke(new VendSetPrice(_vend.X, _vend.Y, perLock, (ushort)price));
        }
    }

    public void CollectVending()
    {
        if (_vend is not null)
        {
            VendCollectRequested?.Invoke(new VendCollect(_vend.X, _vend.Y));
        }
    }

    // ---- Naming a world with a deed item --------------------------------------------

    public event Action<WorldNameItemUse>? WorldNameItemUsed;

    public bool WorldNamePromptVisible => _worldNamePanel.Visible;

    private void BuildWorldNamePrompt(Control root)
    {
        // The panel's own close callback closes the prompt the same way Cancel does.
        _worldNamePanel = MakePanel("World", out var body, CloseWorldNamePrompt);
        _worldNameTitle = (Label)_worldNamePanel.FindChild("Title", recursive: true, owned: false);
        _worldNameHint = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 0) };
        body.AddChild(_worldNameHint);
        // Input length is capped by the protocol's world-name limit.
        _worldNameInput = new LineEdit { MaxLength = ProtocolConstants.MaxWorldNameChars, PlaceholderText = "World name" };
        // Pressing Enter in the field acts like Use.
        _worldNameInput.TextSubmitted += _ => ConfirmWorldName();
        body.AddChild(_worldNameInput);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        row.AddThemeConstantOverride("separation", 8);
        var use = new Button { Text = "Use", FocusMode = Control.FocusModeEnum.None };
        use.Pressed += ConfirmWorldName;
        var cancel = new Button { Text = "Cancel", FocusMode = Control.FocusModeEnum.None };
        cancel.Pressed += CloseWorldNamePrompt;
        row.AddChild(use);
        row.AddChild(cancel);
        body.AddChild(row);
        root.AddChild(_worldNamePanel);
    }

    /// <summary>Ask for a world name for the item in this slot: the name of a new, empty world for a Clean Slate, or the world
    /// to swap names with for a World Swap Deed.</summary>
    public void AskWorldName(int slot, bool swap)
    {
        // The slot is kept for ConfirmWorldName, which sends it as a byte.
        _worldNameSlot = slot;
        _worldNameTitle.Text = swap ? "World Swap Deed" : "Clean Slate";
        _worldNameHint.Text = swap
            ? "Which of your other worlds should this one swap names with? Both need your World Lock."
            : "Name your new, empty world. It has to be a name nobody has ever been to.";
        _worldNameInput.Text = "";
        _worldNamePanel.Visible = true;
        // Focus moves to the field so typing goes straight into it.
        _worldNameInput.GrabFocus();
    }

    public void ConfirmWorldName()
    {
        var world = _worldNameInput.Text.Trim();
        // A blank or whitespace-only name, or a negative slot, sends nothing and leaves the prompt
        // open.
        if (world.Length == 0 || _worldNameSlot < 0)
        {
            return;
        }
        WorldNameItemUsed?.Invoke(new WorldNameItemUse((byte)_worldNameSlot, world));
        CloseWorldNamePrompt();
    }

    public void CloseWorldNamePrompt()
    {
        _worldNamePanel.Visible = false;
        // Focus is released so key presses stop going to the hidden field.
        _worldNameInput.ReleaseFocus();
    }
}
