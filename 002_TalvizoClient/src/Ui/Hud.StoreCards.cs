/*
 * Builds the store's offer cards and the details panel beside them. OfferCard picks a face texture
 * (the offer's art, a single-item tray or a repeating pattern), passes it to Card to compose the
 * panel, and records the offer, card and price label in _storeCards so RefreshStoreBalance can
 * later recolor prices against the wallet. Pick stores the selection and rebuilds the tabs;
 * ShowPickText fills the details panel and dresses the avatar through ShowStorePreview; BuyPicked
 * sends the buy button to the request that matches the pick's kind. Generated tray textures are
 * cached in _storePatterns, keyed by item ids plus the current store theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    public event Action<SurgeryTool> SurgeryToolRequested;
    public event Action SurgeryGiveUpRequested;

    /// <summary>
    /// Looks at the main item first, then the fixed items, then every rolled item, and returns the
    /// first non-empty id that has a sprite. For example, an offer with an empty ItemId whose only
    /// drawable item sits in a roll returns that rolled id. With no assets or no match, it falls
    /// back to the gem sprite id.
    /// </summary>
    private string OfferIcon(WireOffer o)
    {
        foreach (var id in new[] { o.ItemId }.Concat(o.Fixed.Select(f => f.ItemId))
            .Concat(o.Rolls.SelectMany(r => r.Odds.Select(x => x.ItemId))))
            if (id.Length > 0 && (_assets?.HasSprite(id) ?? false)) return id;
        return "currency.gem.10";
    }

    private Control OfferCard(WireOffer o)
    {
        var (what, tooltip) = OfferContents(o);
        // When the offer has an end time, the countdown replaces the contents summary on the card
        // face; the full contents still reach the player through the tooltip.
        var note = EndsInText(o.EndsAt, DateTimeOffset.UtcNow);
        var line = note ?? what;
        // Art gets the card's whole face; a single item is drawn on the tray, and
        // anything else repeats its icon across the tray as a pattern.
        Texture2D face = HasArt(o) ? _assets.GetSprite(o.Art)
            : IsSingleItem(o) ? SingleOf(o.ItemId)
            : PatternOf(OfferIcon(o));
        // A card is marked picked when the current selection's offer has the same OfferId. Art
        // faces and single-item trays count as art, so they get the light wash instead of the tray
        // tint.
        var card = Card(face, OfferName(o), line,
            o.Price, o.Currency, () => Pick(new(o, "offer")), _storePick?.Offer?.OfferId == o.OfferId,
            out var price, art: HasArt(o) || IsSingleItem(o));
        card.TooltipText = tooltip;
        // The price label is kept so RefreshStoreBalance can recolor it when the balance changes,
        // without rebuilding the card.
        _storeCards.Add((o, card, price));
        return card;
    }

    /// <summary>
    /// Stacks the face, a wash, the centered text and an optional price pill inside a clipping
    /// holder, then adds a border panel on top. Every child ignores the mouse, so clicks reach the
    /// card's own GuiInput. priceLabel comes back null when price is null.
    /// </summary>
    private PanelContainer Card(Texture2D face, string title, string line, uint? price, Currency currency,
        Action onClick, bool picked, out Label priceLabel, bool art = false)
    {
        var p = Look;
        var card = new PanelContainer { CustomMinimumSize = new Vector2(CardWidth, CardHeight), MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        card.AddThemeStyleboxOverride("panel", Rounded(p.Well, p.Well, 0, 6));
        var holder = new Control { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        // The face is scaled up by whole steps until it covers the card, centered and
        // pixel-nearest.
        var s = face.GetSize();
        // Worked example: if the card were 150×80, a 140×70 face gives max(1.07, 1.14), which
        // rounds up to 2. The face is drawn at 280×140 and offset by (-65, -30), so it stays
        // centered and the holder clips the overflow.
        int scale = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(CardWidth / s.X, CardHeight / s.Y)));
        holder.AddChild(new TextureRect
        {
            Texture = face,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Size = s * scale,
            Position = (new Vector2(CardWidth, CardHeight) - s * scale) / 2,
        });
        // Pictures get a faint dark wash; other faces take the tray's tint.
        holder.AddChild(new ColorRect
        {
            Color = art ? new Color(0.04f, 0.05f, 0.09f, 0.25f) : new Color(p.Well, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1,
            AnchorBottom = 1,
        });
        var text = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1,
            AnchorBottom = 1,
        };
        text.AddThemeConstantOverride("separation", 0);
        var name = OutlinedLabel(title, 13, 4, true);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(130, 0);
        text.AddChild(name);
        // An empty line leaves out the note row, so the name alone sits centered on the card.
        if (line.Length > 0)
        {
            var note = OutlinedLabel(line, 9, 3, false);
            note.HorizontalAlignment = HorizontalAlignment.Center;
            note.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            note.CustomMinimumSize = new Vector2(116, 0);
            text.AddChild(note);
        }
        holder.AddChild(text);

        priceLabel = null;
        // A null price means no pill is built, and the out label stays null.
        if (price is { } shown)
        {
            var pill = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            pill.AddThemeConstantOverride("separation", 3);
            pill.Alignment = BoxContainer.AlignmentMode.End;
            pill.AnchorLeft = 1; pill.AnchorTop = 1; pill.AnchorRight = 1; pill.AnchorBottom = 1;
            // The pill is anchored to the bottom-right corner; these offsets make an 85×16 strip
            // set 5px in from the right and 2px up from the bottom, with its contents packed to
            // the right end.
            pill.OffsetLeft = -90; pill.OffsetTop = -18; pill.OffsetRight = -5; pill.OffsetBottom = -2;
            priceLabel = OutlinedLabel($"{shown:N0}", 11, 3, false);
            pill.AddChild(priceLabel);
            pill.AddChild(new TextureRect
            {
                Texture = _assets?.GetSprite(currency == Currency.Laurels ? "currency.laurel" : "currency.gem.10"),
                CustomMinimumSize = new Vector2(11, 11),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            holder.AddChild(pill);
        }
        card.AddChild(holder);

        var border = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
        // A picked card gets a 3px accent outline, and the rest get a 1px darkened-well outline.
        // DrawCenter is turned off so only the outline paints over the face.
        var borderStyle = Rounded(Colors.Transparent, picked ? p.Accent : p.Well.Darkened(0.2f), picked ? 3 : 1, 6);
        borderStyle.DrawCenter = false;
        border.AddThemeStyleboxOverride("panel", borderStyle);
        card.AddChild(border);
        // Only a left-button press triggers the click; releases and other buttons are ignored.
        card.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) onClick(); };
        return card;
    }

    /// An offer that sells just one of a single item.
    private static bool IsSingleItem(WireOffer o) =>
        o.Quantity <= 1 && !string.IsNullOrEmpty(o.ItemId)
        && o.Rolls.Count == 0 && o.Fixed.All(f => f.ItemId == o.ItemId && !(f.Value > 1));

    private Texture2D SingleOf(string id)
    {
        // The key includes the theme, so a theme change redraws the tray in the new Well color
        // instead of reusing the old texture.
        var key = $"single|{id}|{_storeTheme}";
        if (_storePatterns.TryGetValue(key, out var made)) return made;
        var img = Image.CreateEmpty(140, 70, false, Image.Format.Rgba8);
        img.Fill(Look.Well);
        // Trim clear space around what's drawn, grow it by whole steps up to 48px, and
        // set it at the tray's left, centered top to bottom.
        var source = _assets?.GetSprite(id).GetImage();
        // With no assets or no image, the plain tray color is still cached and returned.
        if (source != null)
        {
            var drawn = source.GetUsedRect();
            // A fully transparent sprite has an empty used rect and adds nothing.
            if (drawn.Size.X > 0)
            {
                var part = source.GetRegion(drawn);
                part.Convert(Image.Format.Rgba8);
                // Example: a 16×12 drawn region gives min(3, 4) = 3 and becomes 48×36. A region
                // wider than 48 gives 0, which is clamped to 1, so it is left unscaled.
                int grow = Math.Max(1, Math.Min(48 / part.GetWidth(), 48 / part.GetHeight()));
                part.Resize(part.GetWidth() * grow, part.GetHeight() * grow, Image.Interpolation.Nearest);
                // Drawn 12px in from the left; a 36px-tall picture lands at y = (70 - 36) / 2 =
                // 17.
                img.BlendRect(part, new Rect2I(Vector2I.Zero, part.GetSize()),
                    new Vector2I(12, (70 - part.GetHeight()) / 2));
            }
        }
        var texture = ImageTexture.CreateFromImage(img);
        _storePatterns[key] = texture;
        return texture;
    }

    /// A card's ground: the tray's color with the given pictures laid across it in
    /// staggered rows. Pictures trim clear space around what's actually drawn before
    /// they're repeated.
    private Texture2D PatternOf(params string[] items)
    {
        // Identical item lists under the same theme share one cached texture.
        var key = string.Join("|", items) + "|" + _storeTheme;
        if (_storePatterns.TryGetValue(key, out var made)) return made;
        var img = Image.CreateEmpty(140, 70, false, Image.Format.Rgba8);
        img.Fill(Look.Well);
        var pictures = new List<Image>();
        foreach (var id in items)
        {
            var source = _assets?.GetSprite(id).GetImage();
            // Missing images and fully transparent sprites are skipped, so the pattern cycles only
            // through pictures that have visible pixels.
            if (source == null) continue;
            var drawn = source.GetUsedRect();
            if (drawn.Size.X > 0) pictures.Add(source.GetRegion(drawn));
        }
        // Staggered rows, every other one shifted along, cycling through the pictures.
        const int stepX = 50, stepY = 46;
        int next = 0;
        // Rows start at y = -10 and y = 36; the next step, 82, ends the loop. Row 0 places
        // pictures at x = -15, 35, 85 and 135; the odd row starts 23px further along, at 8, 58 and
        // 108, for seven stamps in all. With no pictures, the loop never runs and the fill is left
        // plain.
        for (int y = -10, row = 0; y < 70 && pictures.Count > 0; y += stepY, row++)
            for (int x = -15 + (row % 2 == 1 ? 23 : 0); x < 140; x += stepX)
            {
                // The counter carries on across rows, so the pictures keep cycling from where the
                // previous row stopped.
                var pic = pictures[next++ % pictures.Count];
                // Each picture is centered in a 32px cell: a 16×16 picture lands at (x + 8, y +
                // 8), and one larger than 32 gets a negative inset.
                var at = new Vector2I(x + (32 - pic.GetWidth()) / 2, y + (32 - pic.GetHeight()) / 2);
                img.BlendRect(pic, new Rect2I(Vector2I.Zero, pic.GetSize()), at);
            }
        var texture = ImageTexture.CreateFromImage(img);
        _storePatterns[key] = texture;
        return texture;
    }

    private void Pick(StorePick pick)
    {
        // The selection is stored before the rebuild, so the rebuilt cards compare against the new
        // pick when they set their highlight.
        _storePick = pick;
        RebuildStoreTabs();   // selection highlight
    }
    private void ShowStorePreview()
    {
        // For rolled offers, only the fixed items are candidates; otherwise the main item and the
        // fixed items are. The list keeps ids that have a wear slot, with duplicates removed.
        var shade = _storePick is { Kind: "offer" } pack && pack.Offer is { } o && SlotOfItem is { } slotOf
            ? (o.Rolls.Count > 0 ? o.Fixed.Select(f => f.ItemId) : new[] { o.ItemId }.Concat(o.Fixed.Select(f => f.ItemId)))
                .Where(id => slotOf(id) != null).Distinct().ToList()
            : [];
        // If none of those can be worn, the rolled odds are used instead, keeping the first item
        // for each slot in odds order.
        if (shade.Count == 0 && _storePick is { Kind: "offer" } rolledPick && rolledPick.Offer is { } rolledOffer && SlotOfItem is { } slotOfRolled)
            shade = rolledOffer.Rolls.SelectMany(r => r.Odds).Where(t => slotOfRolled(t.ItemId) != null)
                .GroupBy(t => slotOfRolled(t.ItemId)).Select(g => g.First().ItemId).ToList();
        _storePreviewBox.Visible = shade.Count > 0 && _assets != null;
        // The preview box shows only when there is something to wear and assets are loaded;
        // otherwise StorePreviewWorn is emptied.
        StorePreviewWorn = !_storePreviewBox.Visible ? [] : shade;
        if (!_storePreviewBox.Visible) return;
        if (_storePreview == null)
        {
            // The avatar is created on first use and then reused for later picks.
            _storePreview = GD.Load<PackedScene>("res://scenes/player/PlayerAvatar.tscn").Instantiate<PlayerAvatar>();
            _storePreview.Scale = new Vector2(2, 2);
            _storePreview.Position = new Vector2(32, 46);
            _storePreviewBox.AddChild(_storePreview);
            _storePreview.Initialize(_assets);
        }
        var self = OwnLook?.Invoke().Item1 ?? [];
        var set = shade.Select(id => SlotOfItem(id)).ToHashSet();
        // The player's own worn ids are kept except for slots the offer fills, and then the
        // offer's items are added. Example: wearing hat A and coat B, a pick with hat C previews B
        // and C.
        var wear = self.Where(id => !set.Contains(SlotOfItem(id))).Concat(shade).ToList();
        _storePreview.SetLook(wear, SlotOfItem, FlairOfItem);
    }
    /// What the selected card buys, on the details panel.
    private void ShowPickText()
    {
        // Updates the avatar first, because the picture choice at the end depends on whether the
        // preview box is visible.
        ShowStorePreview();
        _storePickCoin.Texture = null;
        _storePickPrice.Text = "";
        _purchaseLabel.Visible = true;
        // A message starting with "You got" is left in place, so a purchase result survives the
        // panel being redrawn.
        if (!_purchaseLabel.Text.StartsWith("You got")) _purchaseLabel.Text = _storePick != null ? "" : "Pick something to see what it is.";
        Texture2D preview = null;
        switch (_storePick)
        {
            case { Kind: "offer" } p when p.Offer is { } o:
                _storePickName.Text = OfferName(o);
                var (what, _) = OfferContents(o);
                _storePickText.Text = what.Length > 0 ? $"You get: {what}."
                    : o.Quantity <= 1 ? $"One {_nameOf(o.ItemId)}." : $"{o.Quantity} × {_nameOf(o.ItemId)}.";
                if (EndsInText(o.EndsAt, DateTimeOffset.UtcNow) is { } left) _storePickText.Text += $" {left}.";
                _storePickCoin.Texture = _assets?.GetSprite(o.Currency == Currency.Laurels
                    ? "currency.laurel" : "currency.gem.10");
                _storePickPrice.Text = $"{o.Price:N0}";
                // Art offers show their full art; other offers show the trimmed icon that
                // OfferIcon chose.
                preview = HasArt(o) ? _assets.GetSprite(o.Art) : _assets?.GetTrimmedSprite(OfferIcon(o));
                break;
            case { Kind: "bag" } p when Backpack is { } backpack:
                _storePickName.Text = "Bigger Bag";
                // A NextPrice of 0 means the bag is at its largest, so no price or coin is shown.
                _storePickText.Text = backpack.NextPrice == 0 ? $"Your bag is as big as it gets ({backpack.Slots} slots)."
                    : $"You have {backpack.Slots} slots; this adds more (up to {backpack.MaxSlots}).";
                if (backpack.NextPrice > 0)
                {
                    _storePickCoin.Texture = _assets?.GetSprite("currency.gem.10");
                    _storePickPrice.Text = $"{backpack.NextPrice:N0}";
                }
                preview = _assets?.GetTrimmedSprite("wear.backpack");
                break;
            case { Kind: "patron" } p when Patron is { } patron:
                _storePickName.Text = "Patron";
                _storePickText.Text = PatronLine;
                _storePickCoin.Texture = _assets?.GetSprite("currency.gem.10");
                _storePickPrice.Text = $"{patron.Price:N0}";
                break;
            default:
                // This case also covers a bag or patron pick whose data is null. The name and
                // blurb come from the StoreTabs entry for the open tab.
                _storePickName.Text = _storeTab is { } tab ? StoreTabs.First(t => t.Item1 == tab).Item2 : "Store";
                _storePickText.Text = _storeTab is { } open ? StoreTabs.First(t => t.Item1 == open).Item3 + "."
                    : "Packs, locks, weather and more, for your gems.";
                break;
        }
        // The still picture is cleared while the avatar preview is showing.
        _storeWellPicture.Texture = _storePreviewBox.Visible ? null : preview;
        // Pictures wider than 48px fill the well; smaller icons stay centered at their own aspect.
        _storeWellPicture.StretchMode = preview is { } picture && picture.GetWidth() > 48
            ? TextureRect.StretchModeEnum.KeepAspectCovered : TextureRect.StretchModeEnum.KeepAspectCentered;
    }
    /// The details panel's buy button: the offer, the backpack's next step, or the
    /// patron, depending on what the panel is showing.
    private void BuyPicked()
    {
        // Does nothing when no case matches, for example for a bag at its largest or a patron with
        // no price.
        switch (_storePick)
        {
            case { Kind: "offer" } p when p.Offer is { } o:
                RequestBuy(o.OfferId);
                break;
            case { Kind: "bag" } p when Backpack is { } backpack && backpack.NextPrice > 0:
                BackpackUpgradeRequested?.Invoke(backpack.NextPrice);
                break;
            case { Kind: "patron" } p when Patron is { Price: > 0 } patron:
                PatronBuyRequested?.Invoke(patron.Price);
                break;
        }
    }
    /// "Ends in 5 days" / "Last day": more than a day left rounds up to days, less than
    /// one is today's sale.
    public static string EndsInText(uint endsAt, DateTimeOffset now)
    {
        // An end time of 0 means the offer doesn't end; the null return lets callers show the
        // contents instead.
        if (endsAt == 0) return null;
        var left = DateTimeOffset.FromUnixTimeSeconds(endsAt) - now;
        // Examples: 36 hours left is 1.5 days, which rounds up to 2, giving "Ends in 2 days"; 20
        // hours rounds to 1, giving "Last day". A time already past also gives "Last day".
        int days = (int)Math.Ceiling(left.TotalDays);
        return days > 1 ? $"Ends in {days} days" : "Last day";
    }
    private void FitStore()
    {
        if (!_storePanel.Visible) return;
        // The shelf takes the height the drawer leaves, within fixed bounds.
        float shelf = Mathf.Clamp(PanelArea.Size.Y - Mathf.Max(0, FullDrawerHeight - InventoryCover) - PanelChrome - StoreChrome, 164, 268);
        // The shelf is only resized when the height changes, so an unchanged fit triggers no
        // layout work.
        if (_storeShelf.CustomMinimumSize.Y != shelf)
            _storeShelf.CustomMinimumSize = _storeShelf.CustomMinimumSize with { Y = shelf };
    }
    /// The sold-once check behind Owned: a card counts as owned for good when it's paid
    /// for with laurels, was sold to the player before, and one is in the inventory now.
    public void SetSoldOnce(Func<string, bool> soldOnce) => _soldOnce = soldOnce;
    private bool Owned(WireOffer o)
    {
        // Only laurel offers can show as owned; _soldOnce is consulted after the currency and
        // inventory checks pass.
        if (o.Currency != Currency.Laurels || _shown == null || !_soldOnce(o.ItemId)) return false;
        // Only the first InventorySlots entries of _shown are searched for the item.
        for (int i = 0; i < InventorySlots; i++)
            if (_shown[i]?.ItemId == o.ItemId) return true;
        return false;
    }
    /// The store: balance in the heading, prices shaded where the player can't pay,
    /// and the buy button set for whatever the details panel is showing.
    private void RefreshStoreBalance()
    {
        if (_storeBalance == null) return;
        if (_storeGemIcon.Texture == null) _storeGemIcon.Texture = _assets?.GetSprite("currency.gem.10");
        _storeBalance.Text = $"{Gems:N0}";
        var p = Look;
        foreach (var (o, card, price) in _storeCards)
        {
            // Laurel offers are checked against the laurel balance, and everything else against
            // gems.
            uint wallet = o.Currency == Currency.Laurels ? Laurels : Gems;
            // A card at TileHeight counts as plain and uses the theme's Text and Bad colors; cards
            // drawn over a face use white or light red so they stay legible.
            bool plain = card.CustomMinimumSize.Y == TileHeight;
            price.AddThemeColorOverride("font_color", wallet >= o.Price
                ? (plain ? p.Text : Colors.White) : (plain ? p.Bad : new Color(1f, 0.55f, 0.52f)));
        }
        // The details panel doubles as the purchase button for everything: an offer, the
        // bag's next step, or the patron.
        var (enabled, label) = _storePick switch
        {
            { Kind: "offer" } pk when pk.Offer is { } o =>
                Owned(o) ? (false, "Owned")
                : o.Currency == Currency.Laurels ? (Laurels >= o.Price, Laurels >= o.Price ? "Buy" : "Need more")
                : (Gems >= o.Price, Gems >= o.Price ? "Buy" : "Need more"),
            { Kind: "bag" } when Backpack is { NextPrice: > 0 } backpack => (Gems >= backpack.NextPrice, Gems >= backpack.NextPrice ? "Buy" : "Need more"),
            { Kind: "patron" } when Patron is { Price: > 0 } patron => (Gems >= patron.Price, Gems >= patron.Price ? "Buy" : "Need more"),
            _ => (false, "Buy"),
        };
        _storeBuy.Disabled = !enabled;
        _storeBuy.Text = label;
        // Labels longer than five characters, such as "Need more", drop to size 11 so they fit the
        // button; "Buy" and "Owned" stay at 14.
        _storeBuy.AddThemeFontSizeOverride("font_size", label.Length > 5 ? 11 : 14);
    }
}
