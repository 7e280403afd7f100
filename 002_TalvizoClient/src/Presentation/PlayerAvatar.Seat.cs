using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Assets;
using Talvizo.Core.Items;
using Talvizo.Core.World;
using Talvizo.Shared.Content;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Eye lightning, the fishing pose, sitting and lying, the skin tone, the
/// tape over the mouth and the zombie look of the avatar.
/// </summary>
public partial class PlayerAvatar
{
    // ----- Eye lightning ----------------------------------------------------

    /// <summary>
    /// Shows or hides the bolt from the eyes to <paramref name="target"/>,
    /// re-jittering its points every <see cref="BoltJitterSeconds"/>.
    /// </summary>
    private void ShowEyeLightning(bool show, Vector2 target, bool left, double delta)
    {
        if (_bolt == null || _boltCore == null || _eyeSparks == null) return;
        _bolt.Visible = _boltCore.Visible = _eyeSparks.Visible = show;
        if (!show) return;
        var eyes = _sprite!.Position + _sprite.Offset + FromMiddle(EyesInCell, left);
        _boltJitterLeft -= delta;
        // The points are built again when the jitter timer runs out or when the line has fewer
        // than two points yet, for example the first time it is shown.
        if (_boltJitterLeft <= 0d || _bolt.Points.Length < 2)
        {
            _boltJitterLeft = BoltJitterSeconds;
            // Roughly one segment per 6 pixels, and never fewer than 4: a 60-pixel bolt gets 10
            // segments.
            var segments = Mathf.Max(4, (int)(eyes.DistanceTo(target) / 6f));
            var points = new Vector2[segments + 1];
            var across = (target - eyes).Normalized().Orthogonal();
            for (var k = 0; k <= segments; k++)
            {
                var t = (float)k / segments;
                // The two end points are not jittered, so the bolt always starts at the eyes and
                // ends on the target.
                var jitter = k == 0 || k == segments ? 0f : _boltRng.RandfRange(-3f, 3f);
                points[k] = eyes.Lerp(target, t) + across * jitter;
            }
            _bolt.Points = points;
            _boltCore.Points = points;
            // The glow line is the bolt's first child and takes the same points.
            if (_bolt.GetChild(0) is Line2D glow) glow.Points = points;
            var spark = _boltRng.RandiRange(0, 2);
            if (_assets?.HasSprite($"fx.eye_sparks.{spark}") ?? false)
                _eyeSparks.Texture = _assets.GetSprite($"fx.eye_sparks.{spark}");
        }
        _eyeSparks.Position = _sprite.Position;
        _eyeSparks.FlipH = left;
    }

    // ----- Fishing ----------------------------------------------------------

    /// <summary>Whether the casting rod is held out.</summary>
    public bool FishingPoseShown => _castRod != null;

    /// <summary>
    /// Puts the held tool's casting art on the front arm, or takes it off
    /// and shows the held piece again.
    /// </summary>
    public void SetFishing(bool on)
    {
        // Nothing happens if the pose is already in the asked state.
        if (on == (_castRod != null)) return;
        if (!on)
        {
            _castPivot?.GetParent()?.RemoveChild(_castPivot);
            _castPivot?.QueueFree();
            _castPivot = null;
            _castRod = null;
            if (_heldPiece != null && IsInstanceValid(_heldPiece)) _heldPiece.Visible = true;
            PlaceArms(_sprite!.FlipH);
            return;
        }
        // The pose needs a held tool with casting art; without it the arms are left as they are.
        if (_assets == null || _heldName == null || !_assets.HasSprite("arm." + _heldName + ".cast")) return;
        var rod = _assets.GetSprite("arm." + _heldName + ".cast");
        // The tip and hand fall back to fixed art pixels when the texture has no readable image or
        // no opaque pixel.
        _castTipInArt = Pixel(rod, true) ?? new Vector2(31f, 2f);
        _handInArt = Pixel(_assets.GetSprite("player.arm.front"), false) ?? new Vector2(8f, 23f);
        _castPivot = new Node2D { UseParentMaterial = true };
        _castRod = new Sprite2D
        {
            Texture = InSkinTone(rod),
            Centered = _sprite!.Centered,
            Offset = _sprite.Offset,
            UseParentMaterial = true,
        };
        _castPivot.AddChild(_castRod);
        _frontArm!.AddChild(_castPivot);
        if (_heldPiece != null && IsInstanceValid(_heldPiece)) _heldPiece.Visible = false;
        PlaceArms(_sprite.FlipH);
    }

    /// <summary>Where the rod's tip is in the world; <c>null</c> when not fishing.</summary>
    public Vector2? RodTipGlobal => _castRod is { } rod
        ? rod.ToGlobal(ArtToLocal(_castTipInArt, rod.FlipH))
        : null;

    /// <summary>How far the front arm is raised for the cast.</summary>
    private float FishingLift => _castRod != null ? FishArmRadians : 0f;

    /// <summary>Pivots the rod around the hand at the front shoulder.</summary>
    private void PlaceCastRod(bool flip)
    {
        if (_castPivot == null || _castRod == null) return;
        // The pivot sits at the hand, and the rod is shifted back by shoulder minus hand, so the
        // rod art stays lined up with the shoulder while it turns around the hand.
        var shoulder = Snapped(-FromMiddle(FrontShoulder, flip), flip);
        var hand = shoulder + ArtToLocal(_handInArt, flip);
        _castPivot.Position = hand;
        // The rotation is mirrored when flipped, so the rod tilts the same way on screen whichever
        // way the player faces.
        _castPivot.Rotation = FishRodRadians * (flip ? -1f : 1f);
        _castRod.Position = shoulder - hand;
        _castRod.FlipH = flip;
    }

    /// <summary>A pixel of the 32-pixel art, as a position local to the sprite.</summary>
    private Vector2 ArtToLocal(Vector2 art, bool flip)
    {
        // Flipping mirrors the column within the 32-pixel art (x becomes 31 - x), and the half
        // pixel aims at the pixel's middle; with a centred sprite the 16-pixel half of the art is
        // taken off.
        var local = new Vector2((flip ? 31f - art.X : art.X) + 0.5f, art.Y + 0.5f) + _sprite!.Offset;
        return _sprite.Centered ? local - new Vector2(16f, 16f) : local;
    }

    /// <summary>
    /// The first opaque pixel of <paramref name="texture"/>, scanning rows from
    /// the top or from the bottom; <c>null</c> if there is none.
    /// </summary>
    private static Vector2? Pixel(Texture2D texture, bool top)
    {
        var image = texture.GetImage();
        if (image == null) return null;
        var height = image.GetHeight();
        var width = image.GetWidth();
        // Rows run from the top when top is true and from the bottom otherwise, so the rod tip is
        // found from the top and the hand from the bottom; a pixel counts as opaque above half
        // alpha.
        for (var i = 0; i < height; i++)
        {
            var y = top ? i : height - 1 - i;
            for (var x = 0; x < width; x++)
                if (image.GetPixel(x, y).A > 0.5f) return new Vector2(x, y);
        }
        return null;
    }

    // ----- Sitting and lying ------------------------------------------------

    /// <summary>Which sitting art drew the present seat; <c>null</c> for a standing pose.</summary>
    public SeatArt? SeatArtShown => SeatShown != SeatKind.None ? _seatArt : null;
    /// <summary>The block standing at a tile, used to look up its seat art.</summary>
    public Func<TileCoord, string?>? SeatBlockAt { get; set; }
    /// <summary>The seat art of the block under the given position, if any.</summary>
    private SeatArt? ArtFor(float x, float y)
    {
        var tile = new TileCoord(
            (int)Mathf.Floor(x / BodyPixels),
            (int)Mathf.Floor(y / BodyPixels));
        return _assets?.Catalog.SeatFor(SeatBlockAt?.Invoke(tile));
    }

    /// <summary>
    /// Which seat the player shows; <see cref="SeatKind.None"/> otherwise.
    /// </summary>
    public SeatKind SeatShown { get; private set; }
    /// <summary>The colours of the seated legs and feet, while sitting.</summary>
    public (Color Legs, Color Feet)? SeatColoursShown =>
        SeatShown == SeatKind.Sit ? _seatColours : null;
    /// <summary>
    /// How far the sprite is shifted for the seat, reading the seat art once
    /// per seat and falling back to the stock sit or lie art.
    /// </summary>
    private Vector2 SeatShift(SeatKind seat, bool flip, float x, float y)
    {
        // Leaving the seat or changing the pose forgets the art, so the next seat reads the block
        // again.
        if (seat == SeatKind.None || seat != SeatShown)
            { _seatArt = null; _seatArtKnown = false; }
        if (seat == SeatKind.None) return Vector2.Zero;
        // The art is read again every frame until a block supplies it, because _seatArtKnown stays
        // false while the stock art stands in; only art from the world is held for the rest of the
        // seat.
        if (!_seatArtKnown)
        {
            var fromWorld = ArtFor(x, y);
            var claim = fromWorld ?? (seat == SeatKind.Lie ? DefaultLie : DefaultSit);
            (_seatArt, _seatArtKnown) = (claim, fromWorld != null);
        }
        var a = _seatArt!;
        return new Vector2(
            flip ? -a.ShiftX : a.ShiftX,
            a.ShiftY);
    }

    /// <summary>
    /// Crops the body and its layers to the seat's keep rows and places the
    /// seat's legs, feet, cover and front parts.
    /// </summary>
    private void ShowSeat(SeatKind seat, bool flip)
    {
        // Colours are only kept while the pose stays the same; a new pose reads them again from
        // the clothes.
        if (seat != SeatShown) _seatColours = null;
        SeatShown = seat;
        if (seat == SeatKind.None)
        {
            HideSeatParts();
            return;
        }
        var keepRows = seat == SeatKind.Sit ? SitKeepRows : LieKeepRows;
        // Cropping happens after the frame's textures have been set, so it has to run again every
        // time the frames are swapped.
        _sprite!.Texture = Cropped(_sprite.Texture, keepRows);
        if (_face != null) _face.Texture = Cropped(_face.Texture, keepRows);
        foreach (var layer in new[] { _scar, _tape })
            if (layer is { Texture: not null }) layer.Texture = Cropped(layer.Texture, keepRows);
        foreach (var layer in _layers.Values)
            // Art taller than the body keeps as many more rows.
            if (!layer.Posed)
            {
                // Art 40 pixels tall keeps keepRows + 8 rows, so the crop falls on the same body
                // row as on 32-pixel art.
                var extra = Mathf.Max(0, (layer.Sprite.Texture?.GetHeight() ?? 32) - 32);
                layer.Sprite.Texture = Cropped(layer.Sprite.Texture, keepRows + extra);
                if (layer.Over is { } ridesOver)
                {
                    var e = Mathf.Max(0, (ridesOver.Texture?.GetHeight() ?? 32) - 32);
                    ridesOver.Texture = Cropped(ridesOver.Texture, keepRows + e);
                }
            }
        var lying = seat == SeatKind.Lie;
        _backArm!.Visible = !lying;
        // The front arm is only hidden here and never shown again in this method, because leaving
        // the lying pose goes through HideSeatParts, which shows only the back arm.
        if (lying) _frontArm!.Visible = false;
        EnsureSeatParts();
        var art = _seatArt ?? (lying ? DefaultLie : DefaultSit);
        var port = TileMiddle - new Vector2(
            flip ? -art.ShiftX : art.ShiftX,
            art.ShiftY);
        // Legs and feet follow the stock sit shift, while the cover and front follow the seat
        // art's own shift, mirrored when flipped.
        _seatLegs!.Position = _seatFeet!.Position = TileMiddle - SitShift;
        _seatCover!.Position = _seatFront!.Position = port;
        foreach (var part in new[] { _seatLegs, _seatFeet, _seatCover, _seatFront! })
            part.FlipH = flip;
        _seatLegs.Visible = _seatFeet.Visible = !lying;
        _seatCover.Visible = lying && art.Cover != null;
        if (art.Cover != null) _seatCover.Texture = _assets!.GetSprite(art.Cover);
        _seatFront.Visible = art.Front != null;
        if (art.Front != null) _seatFront.Texture = _assets!.GetSprite(art.Front);
        if (!lying)
        {
            // Read once per seat, from the worn legs or the body.
            if (_seatColours == null)
                _seatColours = WornLegColours();
            // Seated legs are drawn opaque, with each channel scaled by LegTintLift.
            _seatLegs.Modulate = Lifted(_seatColours!.Value.Legs);
            _seatFeet.Modulate = Lifted(_seatColours!.Value.Feet);
        }
    }
    /// <summary>Creates the seat's legs, feet, cover and front sprites the first time.</summary>
    private void EnsureSeatParts()
    {
        if (_seatLegs != null || _assets == null) return;
        _seatLegs = new Sprite2D { Texture = _assets.GetSprite("seat.sit_legs"), ZIndex = 1, Centered = true };
        _seatFeet = new Sprite2D { Texture = _assets.GetSprite("seat.sit_feet"), ZIndex = 1, Centered = true };
        _seatCover = new Sprite2D { Texture = _assets.GetSprite("seat.bed_cover"), ZIndex = 2, Centered = true };
        foreach (var part in new[] { _seatFeet, _seatLegs, _seatCover })
        {
            AddChild(part);
            // Each part is moved to the front arm's index, so the parts are drawn under the front
            // arm; the feet go in first and end up beneath the legs.
            MoveChild(part, _frontArm!.GetIndex());
        }
        // The front part is added last and is not moved, so it is drawn over the arm.
        _seatFront = new Sprite2D { ZIndex = 3, Centered = true, Visible = false };
        AddChild(_seatFront);
    }
    /// <summary>
    /// The seated legs' and feet's colours: the worn legs' and feet's art
    /// where worn, the body's own rows otherwise.
    /// </summary>
    private (Color Legs, Color Feet) WornLegColours()
    {
        Color? WornArt(WearSlot slot, int y)
        {
            if (!_layers.TryGetValue(slot, out var layer) || layer.Posed ||
                layer.Frames[0] is not { } worn) return null;
            // Worn art taller than the body is sampled lower by the extra rows, so it reads the
            // same body row: with 40-pixel art, row 27 is read at 35.
            var lift = Mathf.Max(0, worn.GetHeight() - 32);
            return PixelOf(worn, StackBand, y + lift);
        }
        // Row 27 gives the legs' colour and row 29 the feet's, sampled at column StackBand of the
        // first body frame; a clear pixel falls back to white or to the leg colour.
        var legColour = PixelOf(_body[0], StackBand, 27) ?? Colors.White;
        var feetColour = PixelOf(_body[0], StackBand, 29) ?? legColour;
        return (WornArt(WearSlot.Pants, 27) ?? legColour,
            WornArt(WearSlot.Feet, 29) ?? WornArt(WearSlot.Pants, 29) ?? feetColour);
    }
    private static Color Lifted(Color c) =>
        new(c.R * LegTintLift, c.G * LegTintLift, c.B * LegTintLift, 1f);
    /// <summary>Hides the seat parts and shows the back arm again.</summary>
    private void HideSeatParts()
    {
        if (_seatLegs == null) return;
        _seatLegs.Visible = _seatFeet!.Visible =
            _seatCover!.Visible = _seatFront!.Visible = false;
        _backArm!.Visible = true;
    }
    /// <summary>One pixel's colour from a sprite its own texture, or <c>null</c> past the art.</summary>
    private Color? PixelOf(Texture2D sprite, int x, int y)
    {
        if (sprite is null) return null;
        // An atlas region reads its own origin within the atlas's image.
        var image = (sprite as AtlasTexture)?.Atlas is { } atlas
            ? ImageOf(atlas) : ImageOf(sprite);
        if (x < 0 || y < 0) return null;
        var origin = sprite is AtlasTexture { Atlas: not null } cell
            ? new Vector2I((int)cell.Region.Position.X, (int)cell.Region.Position.Y)
            : Vector2I.Zero;
        if (image is null ||
            origin.X + x >= image.GetWidth() || origin.Y + y >= image.GetHeight())
            return null;
        var c = image.GetPixel(origin.X + x, origin.Y + y);
        // A pixel under half alpha counts as empty and gives null.
        return c.A >= 0.5f ? c : null;
    }
    // Per-texture image readbacks, memoised.
    private Image? ImageOf(Texture2D texture) => _images.TryGetValue(texture, out var image)
        ? image
        : _images[texture] = texture.GetImage();
    /// <summary>
    /// A duplicate of <paramref name="sprite"/> with rows at and below
    /// <paramref name="keepRows"/> made transparent.
    /// </summary>
    private Texture2D? Cropped(Texture2D? sprite, int keepRows)
    {
        if (sprite is null) return null;
        // Crops are cached by texture and row count, so the same frame is cropped only once.
        if (_cropped.TryGetValue((sprite, keepRows), out var hit)) return hit;
        var copy = sprite;
        Image? image = null;
        var rectangle = new Rect2I(0, 0, sprite.GetWidth(), sprite.GetHeight());
        if (sprite is AtlasTexture { Atlas: not null } cell)
        {
            image = ImageOf(cell.Atlas!);
            rectangle = new Rect2I(
                (int)cell.Region.Position.X, (int)cell.Region.Position.Y,
                (int)cell.Region.Size.X, (int)cell.Region.Size.Y);
        }
        else image = ImageOf(sprite);
        if (image != null)
        {
            var cut = image.GetRegion(rectangle);
            // The region is converted to Rgba8 so that clear pixels can be written whatever format
            // the atlas is in.
            cut.Convert(Image.Format.Rgba8);
            // A negative keepRows clears every row; a keepRows past the height leaves the copy
            // whole.
            for (var row = Mathf.Max(0, keepRows); row < cut.GetHeight(); row++)
                for (var px = 0; px < cut.GetWidth(); px++)
                    cut.SetPixel(px, row, new Color(0,0,0,0));
            // With no readable image, the sprite itself is cached and returned uncropped.
            copy = ImageTexture.CreateFromImage(cut);
        }
        _cropped[(sprite, keepRows)] = copy; return copy;
    }

    // ----- Skin -------------------------------------------------------------

    /// <summary>Whether a worn item hides the legs; set by the host.</summary>
    public static Func<string, bool>? HidesLegsOf { get; set; }
    /// <summary>Whether the legless body frames are shown.</summary>
    public bool LeglessShown => _legless;
    /// <summary>Whether tape is across the face.</summary>
    public bool TapeShown => _tape is { Visible: true };
    /// <summary>The item ids of what is worn.</summary>
    public IReadOnlyList<string> WornShown => _layers.Values.Select(l => l.ItemId).ToList();

    /// <summary>The body's own texture.</summary>
    public Texture2D? BodyTextureShown => _sprite!.Texture;

    /// <summary>Copies the stock frames the recolourings start from.</summary>
    private void PrepareSkin()
    {
        // Recolouring always starts from these plain copies, so changing the tone again never
        // shades art that is already shaded.
        Array.Copy(_body, _bodyPlain, _body.Length);
        for (var i = 0; i < FrameNames.Length; i++)
            _noLegsPlain[i] = _assets.HasSprite($"player.nolegs.{FrameNames[i]}")
                ? _assets.GetSprite($"player.nolegs.{FrameNames[i]}") : null;
        Array.Copy(_faces, _facesPlain, _faces.Length);
        _backArmPlain = (_backArm!.GetChild(0) as Sprite2D)?.Texture;
        _frontArmPlain = (_frontArm!.GetChild(0) as Sprite2D)?.Texture;
        _fistPlain = _fistTexture;
        _scar = new Sprite2D
        {
            Centered = _sprite!.Centered,
            Offset = _sprite.Offset,
            Visible = false,
        };
        _sprite.AddChild(_scar);
        _tape = new Sprite2D
        {
            Centered = _sprite.Centered,
            Offset = _sprite.Offset,
            Visible = false,
        };
        _sprite.AddChild(_tape);
        SkinToneShown = GameBuild.Looks.DefaultTone;
    }

    // ----- Dressing ---------------------------------------------------------

    /// <summary>
    /// Takes the skin tone, the scar, the tape, the zombie look and the title
    /// from a look line.
    /// </summary>
    public void SetSkinFromLook(IEnumerable<string> look)
    {
        (string? tone, string? face) = (null, null);
        var mouth = false;
        foreach (var stroke in look)
        {
            if (stroke.StartsWith("skin.")) tone = stroke["skin.".Length..];
            else if (stroke.StartsWith("face."))
                face = stroke["face.".Length..];
            else if (stroke == "mouth.tape")
                mouth = true;
        }
        SetSkin(tone, face);
        SetTape(mouth);
        // The zombie look and the title are read from the whole line, not only from the skin.,
        // face. and mouth.tape entries.
        SetZombie(look.Contains(ZombieLookEntry));
        SetTitle(GameBuild.Looks.TitleIn(look));
    }

    /// <summary>
    /// Recolours the body, faces, arms and fist to the tone (the default tone
    /// when unknown) and shows the scar where it has art.
    /// </summary>
    public void SetSkin(string? toneId, string? scarId)
    {
        if (_assets is null) return;
        var looks = GameBuild.Looks;
        // An unknown tone falls back to the default; if even that is missing, nothing is changed.
        var tone = looks.Tone(toneId) ?? looks.Tone(looks.DefaultTone);
        if (tone == null) return;
        for (var i = 0; i < _body.Length; i++)
        {
            // A legless frame falls back to the legged body where no legless art exists.
            _body[i] = Shade(_legless ? _noLegsPlain[i] ?? _bodyPlain[i] : _bodyPlain[i], tone, looks);
            for (var k = 0; k < ExpressionNames.Length; k++)
                _faces[k, i] = Shade(_facesPlain[k, i], tone, looks);
        }
        if (_backArm!.GetChild(0) is Sprite2D back) back.Texture = Shade(_backArmPlain, tone, looks);
        foreach (var (layer, plain) in _armWearPlain)
            layer.Texture = Shade(plain, tone, looks);
        // With _clothesOnly set, the front arm keeps its plain art and is not shaded.
        if (_frontArm!.GetChild(0) is Sprite2D front) front.Texture = _clothesOnly
            ? _frontArmPlain : Shade(_frontArmPlain, tone, looks);
        // Checked before the fist texture is replaced: the fist only takes the new shade if it was
        // showing the fist art, so any other texture on it stays.
        var fist = _fist.Texture == _fistTexture;
        _fistTexture = Shade(_fistPlain, tone, looks);
        if (fist) _fist.Texture = _fistTexture;
        // The default tone keeps the stock arm colours; other tones take ramp entry 1 for the arm,
        // and entry 3 darkened by 30% for the outline.
        _arm!.DefaultColor = tone.Id == looks.DefaultTone ? Skin : SkinPalette.ToColor(tone.Ramp[1]);
        _armOutline!.DefaultColor = tone.Id == looks.DefaultTone
            ? SkinOutline : SkinPalette.ToColor(tone.Ramp[3]).Darkened(0.3f);
        // A scar needs a known id and an idle frame; its other frames are then taken as present.
        var masked = scarId is not null && looks.Scar(scarId) is not null
            && _assets.HasSprite($"player.scar.{scarId}.idle");
        for (var i = 0; i < FrameNames.Length; i++)
            _scarFrames[i] = masked
                ? Shade(_assets.GetSprite($"player.scar.{scarId}.{FrameNames[i]}"), tone, looks)
                : null;
        _scar!.Visible = masked;
        SkinToneShown = tone.Id; ScarShown = masked ? scarId! : "";
        ShowSkinFrame(_frame);
    }

    /// <summary>
    /// Shows the tape over the mouth where the tape art exists.
    /// </summary>
    public void SetTape(bool taped)
    {
        if (_assets is null || _tape == null) return;
        // The tape is only shown when its idle art exists.
        taped &= _assets.HasSprite("player.tape.idle");
        for (var i = 0; i < FrameNames.Length; i++)
            _tapeFrames[i] = taped ? _assets.GetSprite($"player.tape.{FrameNames[i]}") : null;
        _tape.Visible = taped;
        ShowSkinFrame(_frame);
    }

    /// <summary>
    /// The art recoloured to the shown skin tone, or as given when the tone
    /// is unknown.
    /// </summary>
    private Texture2D? InSkinTone(Texture2D? plain)
    {
        var looks = GameBuild.Looks;
        var tone = looks.Tone(SkinToneShown);
        return tone is null ? plain : SkinPalette.Recolored(plain, tone, looks);
    }

    /// <summary>
    /// Switches between the legged and legless body, rebuilding the skin.
    /// </summary>
    private void ShowLegs(bool legless)
    {
        if (legless == _legless) return;
        _legless = legless;
        // An empty ScarShown means there is no scar, so it is passed on as null.
        SetSkin(SkinToneShown, ScarShown.Length == 0 ? null : ScarShown);
    }
    private void ShowSkinFrame(int frame)
    {
        _sprite!.Texture = _body[frame];
        if (_face != null) _face.Texture = _faces[(int)ExpressionShown, frame];
        if (_scar != null) { _scar.Texture = _scarFrames[frame]; _scar.FlipH = _sprite.FlipH; }
        if (_tape != null) { _tape.Texture = _tapeFrames[frame]; _tape.FlipH = _sprite.FlipH; }
    }

    // ----- Zombie -----------------------------------------------------------

    /// <summary>Whether the avatar shows the zombie look.</summary>
    public bool ZombieShown { get; private set; }
    /// <summary>Turns the zombie look on or off: the drips and the tint.</summary>
    public void SetZombie(bool infected)
    {
        // Repeating the same state does nothing, so the drips are built once and not restarted.
        if (infected == ZombieShown) return;
        ZombieShown = infected;
        if (_drips == null && infected)
        {
            _drips = new CpuParticles2D
            {
                Name = "ZombieDrips",
                Amount = 6,
                Lifetime = 0.9,
                Explosiveness = 0f,
                Randomness = 0.6f,
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                EmissionRectExtents = new Vector2(7f, 9f),
                Position = new Vector2(0f, -12f),
                Direction = Vector2.Down,
                Spread = 8f,
                Gravity = new Vector2(0f, 260f),
                InitialVelocityMin = 4f,
                InitialVelocityMax = 14f,
                ScaleAmountMin = 1.5f, ScaleAmountMax = 2.5f,
                ColorRamp = new Gradient
                {
                    Colors = [Goo, GooDark],
                    Offsets = [0.6f, 1f],
                },
                ZIndex = 2,
                LocalCoords = false,
            };
            AddChild(_drips);
        }
        // Drips are kept after the look ends and only stop emitting.
        if (_drips != null) _drips.Emitting = infected;
        TintZombie();
    }
    public override void _Process(double delta)
    {
        // Re-applied every frame while the look runs.
        if (ZombieShown) TintZombie();
    }
    /// <summary>
    /// Tints every child but the drips with the zombie hue, or back to white.
    /// </summary>
    private void TintZombie()
    {
        // Turning the look off sets every child's Modulate back to white, which also overwrites
        // any other tint on those children.
        var colour = ZombieShown ? ZombieHue : Colors.White;
        foreach (var child in GetChildren())
            if (child is Node2D item && item != _drips && item.Modulate != colour)
                item.Modulate = colour;
    }
}
