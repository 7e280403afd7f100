/*
 * Builds and refreshes the in-game store window inside the HUD: a header with the laurel and gem
 * balances, a tab column, a scrolling shelf of offers and an inspector with Buy and Close buttons.
 * BuildStore has to run first, because every other method writes into the controls it creates, and
 * RebuildStoreTabs returns early until the shelf grid exists. Opening a tab or the storefront sets
 * _storeTab, clears _storePick and calls RebuildStoreTabs. That method empties and refills the tab
 * column and the shelf from _offers, resets _storeCards, and then refreshes the inspector text and
 * the balance. Clicks on tabs and tiles route back through ShowStoreTab, ShowStoreFront and Pick.
 */
using System;
using System.Linq;
using System.Text.Json;
using Godot;
using Talvizo.Core;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Ui;

public partial class Hud
{
    private void BuildStore(Control root)
    {
        // HideStore is passed as the panel's own close action, so the frame's built-in close and
        // the Close button's storefront branch both end in the same hide.
        _storePanel = MakePanel("Store", out var panelBody, HideStore);
        // No standard header; the crest above the frame names the store, the tabs save the space.
        _storePanel.FindChild("Title", true, false)!.GetParent<Control>().Visible = false;
        panelBody.AddThemeConstantOverride("separation", 6);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        _storeHeading = Ink("", 16, "text", bold: true);
        header.AddChild(_storeHeading);
        _storeSubheading = Ink("", 11, "muted");
        _storeSubheading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _storeSubheading.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(_storeSubheading);

        // The laurel chip re-hosts the HUD's existing laurel icon and label rather than making new
        // ones. _storeLaurels keeps the chip itself.
        var laurelChip = Chip();
        var laurelRow = new HBoxContainer();
        laurelRow.AddThemeConstantOverride("separation", 4);
        laurelRow.AddChild(_laurelIcon);
        laurelRow.AddChild(_laurelsLabel);
        laurelChip.AddChild(laurelRow);
        laurelChip.TooltipText = "Your Laurels";
        header.AddChild(laurelChip);
        _storeLaurels = laurelChip;

        var gemChip = Chip();
        var gemRow = new HBoxContainer();
        gemRow.AddThemeConstantOverride("separation", 4);
        // The gem icon gets no texture here. It starts empty until something else assigns one.
        _storeGemIcon = new TextureRect { CustomMinimumSize = new Vector2(14, 14), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        gemRow.AddChild(_storeGemIcon);
        _storeBalance = Ink("0", 12);
        gemRow.AddChild(_storeBalance);
        gemChip.AddChild(gemRow);
        header.AddChild(gemChip);
        panelBody.AddChild(header);

        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 8);
        // The tab column is fixed to TabsWidth. StoreTabButton sizes every tab to the same width
        // so the column does not grow with long titles.
        _storeTabList = new VBoxContainer { CustomMinimumSize = new Vector2(TabsWidth, 0) };
        _storeTabList.AddThemeConstantOverride("separation", 3);
        content.AddChild(_storeTabList);
        // Horizontal scrolling is off, so the grid's width comes from its columns, and only a long
        // list of offers scrolls, vertically.
        _storeShelf = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(152, 240) };
        _storeGrid = new GridContainer { Columns = TileColumns };
        _storeGrid.AddThemeConstantOverride("h_separation", 4);
        _storeGrid.AddThemeConstantOverride("v_separation", 4);
        _storeShelf.AddChild(_storeGrid);
        content.AddChild(_storeShelf);

        // The inspector on the right: picture on top (a store card), then a caption block and the buy row.
        var detail = new VBoxContainer { CustomMinimumSize = new Vector2(DetailWidth, 0) };
        detail.AddThemeConstantOverride("separation", 4);
        // ClipContents keeps an oversized picture or wardrobe preview from spilling outside the
        // fixed-height well.
        _storeWell = new PanelContainer { CustomMinimumSize = new Vector2(DetailWidth, StoreWellHeight), ClipContents = true };
        // A plain Control, not a container, holds both the picture and the preview box. Each child
        // is placed by its own anchors and offsets, and the two overlap in the same area.
        var well = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _storeWellPicture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1,
            AnchorBottom = 1,
            OffsetLeft = 6,
            OffsetTop = 6,
            OffsetRight = -6,
            OffsetBottom = -6,
        };
        well.AddChild(_storeWellPicture);
        // A clothing pick shows the player standing in it: a second wardrobe behind the whole panel.
        _storePreviewBox = new Control { CustomMinimumSize = new Vector2(StorePreviewWidth, StoreWellHeight), ClipContents = true, Visible = false, AnchorLeft = 0.5f, AnchorRight = 0.5f, OffsetLeft = -32f, OffsetRight = 32f, AnchorBottom = 1 };
        well.AddChild(_storePreviewBox);
        _storeWell.AddChild(well);
        detail.AddChild(_storeWell);
        _storePickName = Ink("", 14, "text", bold: true);
        _storePickName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _storePickName.CustomMinimumSize = new Vector2(DetailWidth, 0);
        detail.AddChild(_storePickName);
        var priceRow = new HBoxContainer();
        priceRow.AddThemeConstantOverride("separation", 4);
        _storePickCoin = new TextureRect { CustomMinimumSize = new Vector2(14, 14), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        priceRow.AddChild(_storePickCoin);
        _storePickPrice = Ink("", 13);
        priceRow.AddChild(_storePickPrice);
        detail.AddChild(priceRow);
        _storePickText = Ink("", 11);
        _storePickText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _storePickText.CustomMinimumSize = new Vector2(DetailWidth, 0);
        // Five lines at most, so a long description cannot push the buy row off the panel.
        _storePickText.MaxLinesVisible = 5;
        detail.AddChild(_storePickText);
        _purchaseLabel = Ink("", 10, "muted");
        _purchaseLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _purchaseLabel.CustomMinimumSize = new Vector2(DetailWidth, 0);
        // The purchase message is capped at two lines for the same reason.
        _purchaseLabel.MaxLinesVisible = 2;
        detail.AddChild(_purchaseLabel);
        // This expanding spacer takes the leftover height, which keeps the buy row pinned to the
        // bottom of the inspector.
        detail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        var buyRow = new HBoxContainer();
        buyRow.AddThemeConstantOverride("separation", 6);
        // Buy only fires BuyPicked; whether a purchase can happen is decided there, not here.
        _storeBuy = BigButton("Buy", new Color(0.3f, 0.62f, 0.26f), new Color(0.2f, 0.42f, 0.17f));
        _storeBuy.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _storeBuy.CustomMinimumSize = new Vector2(0, 30);
        _storeBuy.Pressed += BuyPicked;
        _storeClose = BigButton("Close", new Color(0.85f, 0.76f, 0.58f), new Color(0.55f, 0.44f, 0.3f));
        _storeClose.CustomMinimumSize = new Vector2(58, 30);
        // Close behaves differently by state: inside a tab it returns to the Featured front, and
        // on the front it hides the whole store.
        _storeClose.Pressed += () =>
        {
            if (_storeTab is not null) ShowStoreFront();   // from a tab Close is a polite Back
            else HideStore();
        };
        buyRow.AddChild(_storeBuy);
        buyRow.AddChild(_storeClose);
        detail.AddChild(buyRow);
        content.AddChild(detail);
        panelBody.AddChild(content);

        // The crest is added to root beside the panel rather than inside it, so it can sit above
        // the frame's top edge. As a later sibling, it draws over the panel. It stays hidden until
        // PlaceStoreCrest finds it a texture.
        _storeCrest = new TextureRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            Visible = false,
            Size = new Vector2(148, 36),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Keep,
        };
        _storeCrestName = Ink("Store", 13, "text", bold: true);
        _storeCrestName.HorizontalAlignment = HorizontalAlignment.Center;
        _storeCrestName.VerticalAlignment = VerticalAlignment.Center;
        _storeCrestName.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The name label fills the crest, and these offsets shift its centre a pixel down: 7 off
        // the top, 5 off the bottom.
        _storeCrestName.OffsetTop = 7;     // clear of the top rung's inner bend
        _storeCrestName.OffsetBottom = -5;
        _storeCrest.AddChild(_storeCrestName);
        root.AddChild(_storePanel);
        root.AddChild(_storeCrest);
        // Minsize mode centres the panel at the size its contents ask for, rather than stretching
        // it.
        _storePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center, Control.LayoutPresetMode.Minsize);
        ApplyStoreLook();
        ShowPickText();   // first open is the storefront, with nothing picked
    }

    /// <summary>The store's banner floats above its frame, centred on it like a hanging sign.</summary>
    private void PlaceStoreCrest()
    {
        // The crest shows only while the store panel is open and a crest texture has loaded.
        // Without art, there is no banner at all.
        _storeCrest.Visible = _storePanel.Visible && _storeCrest.Texture is not null;
        // 74 is half of the crest's 148-pixel width, which centres it on the panel, and -24 lifts
        // it above the frame. Example: a panel at (100, 50) that is 400 wide puts the crest at
        // (226, 26). Rounding keeps nearest-filtered pixel art on whole pixels.
        if (_storeCrest.Visible)
            _storeCrest.GlobalPosition = (_storePanel.GlobalPosition
                + new Vector2(_storePanel.Size.X / 2f - 74, -24)).Round();
    }

    /// <summary>UI art loads straight from the project; missing art gives null.</summary>
    private static Texture2D? LoadStoreArt(string path) =>
        ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;

    /// <summary>A panel with all four corners rounded to the same radius.</summary>
    private static StyleBoxFlat Rounded(Color fill, Color border, int width, int radius, int padH = 0, int padV = 0)
    {
        // UiTheme.Box supplies fill, border and padding. Only the corner radius and anti-aliasing
        // are added on top.
        var box = UiTheme.Box(fill, border, width, padH, padV);
        box.CornerRadiusTopLeft = box.CornerRadiusTopRight = box.CornerRadiusBottomLeft = box.CornerRadiusBottomRight = radius;
        box.AntiAliasing = true;
        return box;
    }

    private static PanelContainer Chip() => new();

    /// <summary>Bold labels in the store use an emboldened variant of the fallback font.</summary>
    private static Font? _boldFont;
    /// <summary>
    /// One FontVariation is created on the first call and shared by every bold label after it,
    /// since ??= only assigns while the static field is null.
    /// </summary>
    private static Font BoldFont() => _boldFont ??= new FontVariation
    {
        BaseFont = ThemeDB.FallbackFont,
        VariationEmbolden = 0.9f,
    };

    private static Label OutlinedLabel(string text, int size, int outline, bool bold = false)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        // Without bold, the label keeps the theme's font; only size and colours are overridden.
        if (bold) label.AddThemeFontOverride("font", BoldFont());
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", Colors.White);
        label.AddThemeColorOverride("font_outline_color", Outline);
        label.AddThemeConstantOverride("outline_size", outline);
        return label;
    }

    private static Button BigButton(string text, Color fill, Color edge)
    {
        // FocusMode None stops the button from taking keyboard focus when clicked, so no focus
        // outline is drawn.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.AddThemeFontSizeOverride("font_size", 14);
        button.AddThemeColorOverride("font_outline_color", Outline);
        button.AddThemeConstantOverride("outline_size", 3);
        button.AddThemeStyleboxOverride("normal", Rounded(fill, edge, 2, 6));
        // All four states come from one fill. Hover is lightened by 0.12, pressed is darkened by
        // 0.12, and disabled is darkened by 0.35 with a border darkened by 0.3.
        button.AddThemeStyleboxOverride("hover", Rounded(fill.Lightened(0.12f), edge, 2, 6));
        button.AddThemeStyleboxOverride("pressed", Rounded(fill.Darkened(0.12f), edge, 2, 6));
        button.AddThemeStyleboxOverride("disabled", Rounded(fill.Darkened(0.35f), edge.Darkened(0.3f), 2, 6));
        return button;
    }

    /// <summary>Opens straight on one store tab: a workshop counter's shortcut into the shop.</summary>
    public void ShowStoreTab(StoreSection section)
    {
        _storeTab = section;
        // Switching tabs always drops the current pick, so the inspector never shows an item from
        // another shelf.
        _storePick = null;
        RebuildStoreTabs();
    }

    /// <summary>Takes the children away now (RemoveChild before QueueFree): a queued free
    /// would still be counted in the next frame's layout, so the mouse would be tested
    /// against the cards of the tab being left and the new tabs would start one hover late.</summary>
    private static void EmptyNow(Node list)
    {
        // Each child is detached first and then queued for freeing, as the summary explains.
        foreach (var child in list.GetChildren())
        {
            list.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>The shop's own face, with nothing picked.</summary>
    public void ShowStoreFront()
    {
        _storeTab = null;
        // The same reset as ShowStoreTab, but with no tab selected, which RebuildStoreTabs reads
        // as the Featured front.
        _storePick = null;
        RebuildStoreTabs();
    }

    /// <summary>The tab list down the side and the chosen tab's shelf; a tab with nothing for
    /// sale disappears on its own.</summary>
    private void RebuildStoreTabs()
    {
        // The shelf grid is null before BuildStore has run, and then there is nothing to rebuild.
        if (_storeGrid is null)
            return;
        // A tab offer gone from the wire leaves the shelf: fall back to the front.
        if (_storeTab is { } open && _offers.All(o => o.Section != open))
            _storeTab = null;
        var look = Look;

        EmptyNow(_storeTabList);
        // Featured is always the first tab, even when there are no offers at all.
        _storeTabList.AddChild(StoreTabButton(null, "Featured", "currency.gem.10", look));
        foreach (var (section, title, _) in StoreTabs)
        {
            // The first offer in a section supplies that tab's icon. Tabs follow the order of
            // StoreTabs, not the order of _offers.
            var offer = _offers.FirstOrDefault(o => o.Section == section);
            if (offer is not null)   // empty shelves don't draw a tab
                _storeTabList.AddChild(StoreTabButton(section, title, OfferIcon(offer), look));
        }

        EmptyNow(_storeGrid);
        // _storeCards is cleared together with the grid, so it only ever lists tiles from the
        // current shelf. OfferTile adds to it again.
        _storeCards.Clear();
        if (_storeTab is { } openTab)
        {
            // The heading and blurb come from the StoreTabs entry for the open section.
            var info = StoreTabs.First(t => t.Section == openTab);
            _storeHeading.Text = info.Title;
            _storeSubheading.Text = info.Blurb;
            _storeGrid.Columns = TileColumns;
            foreach (var offer in _offers.Where(o => o.Section == openTab))
                _storeGrid.AddChild(OfferTile(offer, look));
        }
        else
        {
            _storeHeading.Text = "Featured";
            _storeSubheading.Text = "Packs and specials";
            // The front uses two columns of larger cards instead of the tab's TileColumns grid of
            // small tiles.
            _storeGrid.Columns = 2;
            foreach (var offer in _offers.Where(HasArt))   // artless rows have no product to show
                _storeGrid.AddChild(OfferCard(offer));
            // The bag card shows a price only while NextPrice is above zero. At zero or below, the
            // price is null and the subtitle reads as maxed out.
            if (Backpack is { } bag)
                _storeGrid.AddChild(Card(PatternOf("wear.backpack"), "Bigger Bag",
                    bag.NextPrice > 0 ? $"{bag.Slots} of {bag.MaxSlots} slots" : "As big as it gets",
                    bag.NextPrice > 0 ? bag.NextPrice : null, Currency.Gems,
                    () => Pick(new StorePick(null, "bag")), _storePick?.Kind == "bag", out _));
            // The Patron card appears only when a membership price above zero is on offer.
            // PatronActive only changes its subtitle.
            if (Patron is { Price: > 0 } membership)
                _storeGrid.AddChild(Card(PatternOf("player.placeholder.idle"), "Patron",
                    PatronActive ? "Add more days" : $"{membership.Days} days of Patron tones",
                    membership.Price, Currency.Gems,
                    () => Pick(new StorePick(null, "patron")), _storePick?.Kind == "patron", out _));
        }

        // The Close text is reset on every rebuild, so it reads Close whether the store is on a
        // tab or on the front.
        _storeClose.Text = "Close";
        // The inspector and balance are refreshed last, after the grid reflects the new tab and
        // the cleared or kept pick.
        ShowPickText();
        RefreshStoreBalance();
    }

    /// <summary>One tab in the column. The pressed one wears the shelf's fill so it reads as
    /// open; LMB moves on, and the Featured tab always goes back to the front.</summary>
    private Control StoreTabButton(StoreSection? section, string title, string icon, StoreLook look)
    {
        // For the Featured tab the section is null, so it counts as chosen exactly when no tab is
        // open.
        var chosen = _storeTab == section;
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(TabsWidth, 26),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        // The open tab uses the tile fill with a 2-pixel accent border. Closed tabs use the well
        // colour for both fill and border, with a width of 0, so they show no border.
        panel.AddThemeStyleboxOverride("panel", chosen
            ? Rounded(look.Tile, look.Accent, 2, 5, 4, 1)
            : Rounded(look.Well, look.Well, 0, 5, 4, 1));
        // Every child ignores the mouse, so clicks anywhere on the tab reach the panel's GuiInput
        // handler.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 5);
        row.AddChild(new TextureRect
        {
            Texture = _assets?.GetTrimmedSprite(icon),
            CustomMinimumSize = new Vector2(18, 18),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        var label = new Label
        {
            Text = title,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", look.Text);
        label.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
        row.AddChild(label);
        panel.AddChild(row);
        panel.GuiInput += e =>
        {
            // The action fires on the left button's press, not its release. Other buttons and the
            // release event are ignored.
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
            {
                if (section is { } s) ShowStoreTab(s);
                else ShowStoreFront();
            }
        };
        return panel;
    }

    /// <summary>One product in the pick: its art on the tab's tile, its name and price under it. Left
    /// click puts it up in the inspector; Buy settles it.</summary>
    private PanelContainer OfferTile(WireOffer o, StoreLook look)
    {
        // The tile counts as picked when the current pick's offer has the same OfferId, so the
        // highlight survives a rebuild that creates fresh tiles.
        var picked = _storePick?.Offer?.OfferId == o.OfferId;
        var tile = new PanelContainer
        {
            CustomMinimumSize = new Vector2(TileWidth, TileHeight),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        // The picked tile gets an accent border 2 pixels wide. Others get a 1-pixel border in a
        // slightly darker well colour.
        tile.AddThemeStyleboxOverride("panel", Rounded(look.Tile,
            picked ? look.Accent : look.Well.Darkened(0.1f), picked ? 2 : 1, 5, 2, 3));
        var body = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 1);
        var wellHolder = new PanelContainer
        {
            CustomMinimumSize = new Vector2(60, 36),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        wellHolder.AddThemeStyleboxOverride("panel", Rounded(look.Well, look.Well, 0, 3));
        wellHolder.AddChild(new TextureRect
        {
            Texture = _assets?.GetTrimmedSprite(OfferIcon(o)),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(30, 30),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        body.AddChild(wellHolder);
        var nameLabel = new Label
        {
            Text = OfferName(o),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = 2,
            CustomMinimumSize = new Vector2(62, 24),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 9);
        nameLabel.AddThemeConstantOverride("line_spacing", -2);
        nameLabel.AddThemeColorOverride("font_color", look.Text);
        nameLabel.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
        body.AddChild(nameLabel);
        var priceRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        priceRow.AddThemeConstantOverride("separation", 2);
        priceRow.AddChild(new TextureRect
        {
            Texture = _assets?.GetSprite(o.Currency == Currency.Laurels ? "currency.laurel" : "currency.gem.10"),
            CustomMinimumSize = new Vector2(10, 10),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        // N0 rounds to a whole number and adds group separators in the current culture; in en-US,
        // 12500 shows as 12,500.
        var priceLabel = new Label { Text = o.Price.ToString("N0"), MouseFilter = Control.MouseFilterEnum.Ignore };
        priceLabel.AddThemeFontSizeOverride("font_size", 10);
        priceLabel.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
        priceRow.AddChild(priceLabel);
        body.AddChild(priceRow);
        tile.AddChild(body);
        var (_, detail) = OfferContents(o);
        // The current UTC time is read once, when the tile is built, so the remaining time in the
        // tooltip does not change until the shelf is rebuilt.
        var ends = EndsInText(o.EndsAt, DateTimeOffset.UtcNow);   // how long the special lasts, up in the tooltip
        // When there is an end time, it goes on a second line. Trim drops the leading newline if
        // the detail text is empty.
        tile.TooltipText = ends is null ? detail : $"{detail}\n{ends}".Trim();
        tile.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
                Pick(new StorePick(o, "offer"));
        };
        // The tile is recorded with its offer and its price label, so other code can reach a
        // tile's price without searching the grid.
        _storeCards.Add((o, tile, priceLabel));
        return tile;
    }

    /// <summary>
    /// An offer counts as having art only if its art key is non-empty, the asset set is loaded, and
    /// it holds a sprite by that name.
    /// </summary>
    private bool HasArt(WireOffer o) => o.Art.Length > 0 && _assets is not null && _assets.HasSprite(o.Art);
}
