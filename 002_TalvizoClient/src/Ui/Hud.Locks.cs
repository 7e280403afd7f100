using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>The on-screen interface: the status bar, the store, the lock panel and the paths panel.
/// It displays what the server reports.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>Where the corner panel sits on screen.</summary>
    public Godot.Rect2 CornerRect => _corner.GetGlobalRect();

    /// <summary>Each corner button's tooltip, whether it shows a picture, and where it sits.</summary>
    public System.Collections.Generic.IReadOnlyList<(string tooltip, bool shown, Godot.Rect2 rect)> CornerButtons =>
        _iconButtons.Select(b => (b.Item1.TooltipText, b.Item1.TextureNormal != null, b.Item1.GetGlobalRect())).ToList();

    /// <summary>An icon button showing the sprite, brightened on hover and dimmed while held.
    /// Tracked, so the corner buttons can be reported.</summary>
    private Godot.TextureButton IconButton(string sprite, string tooltip, System.Action pressed)
    {
        var button = new TextureButton
        {
            CustomMinimumSize = new Vector2(32, 32),
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.Scale,
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        // Channels above 1 brighten the texture. The same colour is reused on ButtonUp so the
        // button returns to the hover look if the pointer is still over it.
        var bright = new Godot.Color(1.25f, 1.25f, 1.35f, 1f); // over-bright: brighten on hover rather than darken
        button.Pressed += pressed;
        button.MouseEntered += () => button.SelfModulate = bright;
        button.MouseExited += () => button.SelfModulate = Colors.White;
        button.ButtonDown += () => button.SelfModulate = new Godot.Color(0.85f, 0.85f, 0.9f, 1f);
        button.ButtonUp += () => button.SelfModulate = button.IsHovered() ? bright : Colors.White;
        // Without assets the button has no texture, and CornerButtons reports it as not shown.
        if (_assets != null)
        {
            button.TextureNormal = _assets.GetSprite(sprite);
        }
        // Every button made here is tracked for the lifetime of the HUD, and the list is never
        // pruned.
        _iconButtons.Add((button, sprite));
        return button;
    }

    public (bool Visible, bool Pressed, bool Enabled) LockOnlyBlocksShown =>
        (_lockOnlyBlocks.Visible, _lockOnlyBlocks.ButtonPressed, !_lockOnlyBlocks.Disabled);
    public (bool Pressed, bool Enabled) LockPublicShown => (_lockPublic.ButtonPressed, !_lockPublic.Disabled);

    /// <summary>The lock panel: owner, size, the public and blocks-only switches, and the access list.</summary>
    public void ShowLock(LockInfo info)
    {
        ShownLock = info;
        HideStore();
        HideErrands();
        HideSocial();
        // The flag is raised while the switches are set from the server's values, so their change
        // handlers can tell these updates apart from player clicks and do not send requests back.
        _refreshingLock = true;
        _lockTitle.Text = _nameOf(info.ItemId);
        _lockOwner.Text = info.YouOwn ? "Owner: you" : "Owner: " + info.OwnerName;
        _lockSize.Text = info.Realm ? "Claims: the whole world" : $"Claims: {info.TileCount} tiles";
        _lockPublic.ButtonPressed = info.Public;
        _lockPublic.Disabled = !info.YouOwn;
        _lockOnlyBlocks.Visible = !info.Realm;
        _lockOnlyBlocks.ButtonPressed = info.OnlyBlocks;
        _lockOnlyBlocks.Disabled = !info.YouOwn;
        // QueueFree removes the old rows only at the end of the frame, so the new rows are added
        // alongside them until then. Anything reading the child list within this frame will still
        // see the old rows.
        foreach (var row in _lockAccessRows.GetChildren()) row.QueueFree();
        if (!info.YouHaveAccess)
            _lockAccessRows.AddChild(new Godot.Label { Text = "(only shown to people on the list)" });
        else if (info.AccessNames.Count == 0)
            _lockAccessRows.AddChild(new Godot.Label { Text = "(nobody yet)" });
        // When there is no access the list should arrive empty, so no rows follow the notice.
        // Names are listed whenever present, and only the owner gets Remove buttons.
        foreach (var name in info.AccessNames)
        {
            var row = new Godot.HBoxContainer();
            row.AddChild(new Godot.Label { Text = name, SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill });
            if (info.YouOwn)
            {
                var remove = new Godot.Button { Text = "Remove", FocusMode = Godot.Control.FocusModeEnum.None };
                // Each row's handler gets its own copy of the name to hold on to.
                var who = name;
                remove.Pressed += () => RequestAccess(LockAccessOp.Remove, who);
                row.AddChild(remove);
            }
            _lockAccessRows.AddChild(row);
        }
        _lockPick.Visible = info.YouOwn;
        _lockLeave.Visible = info.YouHaveAccess && !info.YouOwn;
        _refreshingLock = false;
        _lockPanel.Visible = true;
    }

    public void HideLock() => _lockPanel.Visible = false;

    public void RequestAccess(LockAccessOp op, string name)
    {
        // Requests are sent only while a lock is shown, using that lock's coordinates truncated to
        // ints; if no lock is shown they are dropped.
        if (ShownLock is LockInfo l) LockAccessRequested?.Invoke((int)l.X, (int)l.Y, op, name);
    }

    public void RequestOnlyBlocks(bool on)
    {
        if (ShownLock is LockInfo l) LockOnlyBlocksRequested?.Invoke((int)l.X, (int)l.Y, on);
    }

    public void RequestPublic(bool on)
    {
        if (ShownLock is LockInfo l) LockPublicRequested?.Invoke((int)l.X, (int)l.Y, on);
    }

    /// <summary>The lock's coordinates while the pick-a-player journey is running, or null otherwise.</summary>
    public (int X, int Y)? PickingForLock { get; private set; }

    /// <summary>Asked when the pick-a-player journey needs its lock back on screen.</summary>
    public event System.Action<int, int>? LockReopenRequested;

    public void StartPickingForLock()
    {
        // Picking needs a shown lock to return to; without one nothing happens.
        if (ShownLock is not { } l) return;
        PickingForLock = ((int)l.X, (int)l.Y);
        HideLock();
        Flash("Click a player to give them access (Esc cancels)");
    }

    /// <summary>A player was clicked while picking: grant and reopen with the name added.</summary>
    public void PickedForLock(string name)
    {
        if (PickingForLock is not (int x, int y) p) return;
        // The picking state is cleared before the events are raised, so a handler that reopens the
        // lock panel or starts picking again sees a clean state.
        PickingForLock = null;
        // The grant is sent before the reopen request, so the reopened panel can show the added
        // name once the server confirms it.
        LockAccessRequested?.Invoke(x, y, LockAccessOp.Add, name);
        LockReopenRequested?.Invoke(x, y);
    }

    /// <summary>Esc, or clicking empty ground: cancel, optionally reopening the lock panel.</summary>
    public void StopPickingForLock(bool reopen)
    {
        // Cancelling when no pick is running does nothing, so Esc and clicks on the ground can
        // call this without checking first.
        if (PickingForLock is not (int x, int y) p) return;
        PickingForLock = null;
        if (reopen) LockReopenRequested?.Invoke(x, y);
    }

    public bool IsTyping => _chatInput.HasFocus();

    /// <summary>Asked when the window buys more room (upgrade index). The caller owns the transaction.</summary>
    public event System.Action<uint>? BackpackUpgradeRequested;
    public YourBackpack? Backpack { get; private set; }
    public int BagSlots => Backpack?.Slots ?? Inventory.BaseSlots;

    /// <summary>A gem flies from `from` into the gem counter.</summary>
    public void FlyGem(Godot.Texture2D texture, Godot.Vector2 from)
    {
        // Every fly is counted, including ones that are cut short.
        GemsFlown++;
        var gem = new TextureRect
        {
            Texture = texture,
            Size = new Vector2(16f, 16f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            Position = from - new Vector2(8, 8),
        };
        _root.AddChild(gem);
        // The 8-pixel offset centres the 16-pixel gem on both the start and end points.
        var end = GemCounterPosition - new Vector2(8, 8);
        var flight = gem.CreateTween();
        flight.TweenProperty(gem, "position", end, 0.35).SetTrans(Godot.Tween.TransitionType.Quad).SetEase(Godot.Tween.EaseType.In);
        // The gem frees itself when its flight ends, so the caller holds no reference to clean up.
        flight.TweenCallback(Callable.From(gem.QueueFree));
    }

    /// <summary>The backpack the server reports: refreshes the store tabs and the bag search.</summary>
    public void SetBackpack(YourBackpack bag)
    {
        Backpack = bag;
        RebuildStoreTabs();
        ApplyBagSearch();
    }

    /// <summary>Asked when the player clicks the Patron line's buy button.</summary>
    public event System.Action<uint>? PatronBuyRequested;

    /// <summary>What the server said about the player's own patron.</summary>
    public YourPatron? Patron { get; private set; }

    /// <summary>The Patron line's text as the window shows it; "" with no patron offered.</summary>
    public string PatronShownText
    {
        get
        {
            // A price of zero means no offer is made, so the line is left empty even when the
            // patron state is known.
            if (Patron is not YourPatron p || p.Price == 0) return "";
            return $"{PatronLine} [{(PatronActive ? "+" + p.Days + " days: " : "")}{p.Price:N0} gems]";
        }
    }

    /// <summary>The Patron line: days left while active, otherwise the offer.</summary>
    private string PatronLine
    {
        get
        {
            if (Patron is not YourPatron p) return "";
            // Partial days round up, so 1 second left shows "1 day left" and 90000 seconds (just
            // over one day) shows 2 days. Zero seconds gives 0, but SetPatron then treats the
            // patron as inactive.
            var daysLeft = (int)System.Math.Ceiling(p.SecondsLeft / 86400.0);
            return PatronActive
                ? $"Patron: {daysLeft} day{(daysLeft == 1 ? "" : "s")} left. " +
                  $"The Patron skin tones are yours."
                : $"Become a Patron: the 4 Patron skin tones for {p.Days} days.";
        }
    }

    /// <summary>The server's patron state: refreshes the store and, if open, the player window.</summary>
    public void SetPatron(YourPatron patron)
    {
        Patron = patron;
        // Any nonzero remaining time counts as an active patronage; the shown text switches
        // between the days-left line and the offer line on this alone.
        PatronActive = patron.SecondsLeft != 0;
        RebuildStoreTabs();
        if (CustomizeVisible) RefreshCustomize();
    }

    /// <summary>The bar: gems and realm.</summary>
    public void SetGems(uint gems)
    {
        Gems = gems;
        _gemsLabel.Text = gems.ToString("N0");
        RefreshStoreBalance();
    }

    public void SetRealm(string? text)
    {
        _realmLabel.Visible = text is not null;
        _realmLabel.Text = text ?? "";
    }

    /// <summary>The store's offers as the server last sent them.</summary>
    public void SetStoreOffers(IReadOnlyList<WireOffer> offers)
    {
        _offers = offers;
        RebuildStoreTabs();
    }

    /// <summary>An offer's own name, or else its item's name with the quantity.</summary>
    public string OfferName(WireOffer o)
    {
        if (o.Name.Length > 0) return o.Name;
        return o.Quantity <= 1 ? _nameOf(o.ItemId) : $"{_nameOf(o.ItemId)} x{o.Quantity}";
    }

    /// <summary>What an offer holds: a one-line summary and a detailed list with the roll odds.</summary>
    public (string, string) OfferContents(WireOffer o)
    {
        var summary = new List<string>();
        var detail = new List<string>();
        // Fixed items are listed only when there is more than one of them or there are rolls as
        // well; a lone fixed item is already named by OfferName, so listing it again would repeat
        // it.
        if (o.Fixed.Count > 1 || o.Rolls.Count > 0)
        {
            foreach (var item in o.Fixed)
            {
                summary.Add(item.Value <= 1 ? _nameOf(item.ItemId) : $"{item.Value} {_nameOf(item.ItemId)}");
                detail.Add(item.Value <= 1 ? _nameOf(item.ItemId) : $"{_nameOf(item.ItemId)} x{item.Value}");
            }
        }
        foreach (var roll in o.Rolls)
        {
            var slotOf = SlotOfItem;
            // A roll is described as clothing only if every possible result maps to a slot.
            // Without a slot lookup it is simply called random.
            var clothing = slotOf != null && roll.Odds.All(odd => slotOf(odd.ItemId) != null);
            summary.Add(clothing
                ? $"{roll.Count} of {roll.Odds.Count} pieces of clothing, at random"
                : $"{roll.Count} random");
            detail.Add($"{roll.Count} random, each one of:");
            foreach (var odd in roll.Odds.OrderByDescending(entry => entry.Value))
                detail.Add($"  {_nameOf(odd.ItemId)} — {odd.Value / 10d:0.#}%");
        }
        if (o.Section == StoreSection.Showpieces) summary.Add("a show-off item");
        return (string.Join(" + ", summary), string.Join("\n", detail));
    }

    /// <summary>A finished purchase: what arrived, on the store's line and as a flash.</summary>
    public void ShowPurchase(StorePurchased bought)
    {
        var got = string.Join(", ", bought.Items.Select(i => i.Value > 1 ? $"{_nameOf(i.ItemId)} x{i.Value}" : _nameOf(i.ItemId)));
        _purchaseLabel.Text = "You got: " + got;
        _purchaseLabel.Visible = true;
        _purchaseLabel.AddThemeColorOverride("font_color", UiTheme.Accent);
        Flash("You got: " + got);
    }

    public void ToggleStore()
    {
        // The new state is read before the other panels are hidden, so opening and closing act as
        // a toggle on the store alone.
        var open = !_storePanel.Visible;
        HideLock();
        HideErrands();
        HideSocial();
        _storePanel.Visible = open;
        if (open)
        {
            SetInventoryOpen(false);
            _purchaseLabel.Text = "";
            // Each time the store opens, the purchase line is cleared and its colour reset,
            // because ShowPurchase leaves it in the accent colour.
            _purchaseLabel.AddThemeColorOverride("font_color", new Godot.Color(0.67f, 0.73f, 0.86f, 1f));
            ShowStoreFront();
        }
    }

    public void HideStore() => _storePanel.Visible = false;

    public void RequestBuy(string offerId) => StoreBuyRequested?.Invoke(offerId);

    /// <summary>XP and level readout: a XP bar plus a numeric label.</summary>
    public string XpShown => _xpLabel.Text;

    /// <summary>Shows the level report; true when the level rose since an earlier report.</summary>
    public bool SetLevel(YourLevel l)
    {
        var previousLevel = Level;
        var first = !_levelSeen;
        _levelSeen = true;
        Level = l.Level;
        // The span is clamped to at least 1 so the division below can never be by zero, and the
        // unsigned subtraction is only used once the branch has confirmed that next is above
        // start.
        var span = Math.Max(1u, l.NextLevelXp - l.LevelStartXp);
        // When the next threshold is not above the level start, the level is treated as maxed and
        // the bar is shown full; this also avoids dividing by zero. Otherwise the fill is the
        // progress within the level, e.g. start 100, next 300, XP 250 gives 150 / 200 = 0.75.
        _levelBar.Value = l.NextLevelXp <= l.LevelStartXp ? 1.0 : (double)(l.Xp - l.LevelStartXp) / span;
        _levelBar.TooltipText = $"{l.Xp - l.LevelStartXp} / {l.NextLevelXp - l.LevelStartXp} XP to level {l.Level + 1}";
        _xpLabel.Text = l.NextLevelXp <= l.LevelStartXp
            ? $"{l.Xp:N0} XP (max level)"
            : $"{l.Xp - l.LevelStartXp:N0} / {l.NextLevelXp - l.LevelStartXp:N0} XP to Lv {l.Level + 1}";
        if (OwnLevel is Godot.Label ownLevel) ownLevel.Text = $"Level {l.Level}";
        // The very first report never counts as a level-up, so logging in at an already raised
        // level gives no celebration; only a rise over an earlier report returns true.
        return l.Level > previousLevel && !first;
    }

    /// <summary>Asked by the paths panel: its state, following a path, and claiming a mastered one.</summary>
    public event System.Action? PathsRequested;
    public event System.Action<string>? PathFollowRequested;
    public event System.Action? PathClaimRequested;

    public void ShowPathsPanel()
    {
        HideStore();
        HideLock();
        HideErrands();
        _playerPanel.Visible = false;
        _pathsPanel.Visible = true;
        // The cached paths are drawn at once, and the fresh state from the server replaces them
        // when it arrives.
        PathsRequested?.Invoke();
        // On the first opening there is no cache, and the rows stay empty until the server
        // replies.
        if (_paths != null) ShowPaths(_paths);
    }

    public void HidePaths() => _pathsPanel.Visible = false;

    public bool PathsPanelVisible => _pathsPanel.Visible;
    public PathsState? PathsShown => _paths;

    /// <summary>Builds the paths panel once: title, close, an explanation and the rows, centred.</summary>
    private void BuildPaths(Godot.Control root)
    {
        _pathsPanel = MakePanel("Paths", out var vbox, HidePaths);
        vbox.AddChild(new Godot.Label
        {
            Text =
                "Choose carefully: once you follow a path you stay on it until you master all " +
                "10 ranks. Each quest is harder than the last. Master one to earn " +
                "its face scar.",
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Godot.Vector2(380, 0),
            Modulate = new Godot.Color(1f, 1f, 1f, 0.8f),
        });
        _pathRows = new Godot.VBoxContainer();
        _pathRows.AddThemeConstantOverride("separation", 6);
        vbox.AddChild(_pathRows);
        root.AddChild(_pathsPanel);
        _pathsPanel.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.Center);
    }
}
