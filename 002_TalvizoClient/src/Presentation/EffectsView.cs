/*
 * Spawns short-lived visual effects over the tile world: particle puffs and bursts, tweened
 * sprites, polygons and lines, and floating labels. Each effect method builds its nodes and passes
 * each one to Track, which parents it under this node, records it in a bounded queue and starts a
 * scene-tree timer that frees it; tweens then animate the node until that timer fires. Tile
 * arguments go through Centre, which maps a tile to the middle of its 32-pixel cell. Initialize
 * must supply the asset registry before any effect that reads sprites, and block colours are
 * averaged from those sprites once and then cached. Public counters and a short history of
 * floating texts record what was shown.
 */
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Animations and floating text, free-standing — just nodes added to the tree. No view
/// listens and repaints; each effect creates what it needs and a timer removes it when done.
/// CPU particles throughout, not GPU ones.
/// </summary>
public partial class EffectsView : Node2D
{
    /// <summary>
    /// These counters go up by one per call of the matching effect, even when Track's cap later
    /// frees the nodes early.
    /// </summary>
    public int BurstsShown { get; private set; }
    public int TextsShown { get; private set; }
    public int DustShown { get; private set; }
    public int RevealsShown { get; private set; }

    public void RevealBurst(Vector2 at)
    {
        // The wisps and their lifetime come from DrawnEffects.Reveal, and that lifetime plus a 0.1
        // s margin sets the removal timer.
        var (wisps, life) = Talvizo.Client.Presentation.DrawnEffects.Reveal(_assets, at);
        Track(new DrawnBurst(wisps, life) { ZIndex = 6 }, (float)life + 0.1f);
        RevealsShown++;
    }

    // The last few floating texts, oldest first.
    public string LastText { get; private set; }
    /// <summary>
    /// Holds at most ten entries; FloatText drops the oldest once an eleventh arrives.
    /// </summary>
    public IReadOnlyCollection<string> RecentTexts => _recentTexts;

    /// <summary>
    /// Cap on entries in _live: once a new node pushes the count past 48, Track frees the oldest
    /// ones until 48 remain.
    /// </summary>
    private const int MaxLive = 48;

    /// <summary>
    /// Set only by Initialize; Burst, Pop, RevealBurst and ColourOf all read it, so Initialize has
    /// to run first.
    /// </summary>
    private AssetRegistry _assets;

    public void Initialize(AssetRegistry assets)
    {
        _assets = assets;
    }

    /// <summary>
    /// Average sprite colour per block id, filled on first use by ColourOf and never cleared.
    /// </summary>
    private readonly Dictionary<string, Color> _colourOf = new();
    /// <summary>
    /// Every node passed to Track, oldest first; entries stay here after their own timer frees
    /// them, which is why Track checks IsInstanceValid before freeing.
    /// </summary>
    private readonly Queue<Node> _live = new();
    private readonly Queue<string> _recentTexts = new();

    /// <summary>Dust puff, about half a second.</summary>
    public void Dust(TileCoord tile)
    {
        // The ramp fades each particle from near-opaque white to a fully transparent warm grey
        // over its lifetime.
        var ramp = new Gradient
        {
            Colors = new[] { new Color(1, 1, 1, 0.85f), new Color(0.92f, 0.9f, 0.86f, 0) },
            Offsets = new float[] { 0f, 1f },
        };
        var puff = new CpuParticles2D
        {
            Position = Centre(tile), Emitting = true, OneShot = true,
            Amount = 6, Lifetime = 0.45, Explosiveness = 0.9f,
            Direction = Vector2.Up, Spread = 180f, Gravity = new Vector2(0, -30),
            InitialVelocityMin = 18f, InitialVelocityMax = 40f,
            ScaleAmountMin = 3f, ScaleAmountMax = 5f,
            ColorRamp = ramp,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(12, 12),
            ZIndex = 4,
        };
        // The 0.55 s timer outlasts the 0.45 s particle lifetime, so the last particles can finish
        // before the node is freed.
        Track(puff, 0.55f);
        DustShown++;
    }

    /// <summary>Freeze fog, same puff as Dust but greener, plus the time it gave back.</summary>
    public int MistsShown { get; private set; }
    public void Mist(TileCoord tile, uint seconds)
    {
        var ramp = new Gradient
        {
            Colors = new[] { new Color(0.86f, 1f, 0.8f, 0.9f), new Color(0.55f, 0.85f, 0.5f, 0) },
            Offsets = new float[] { 0f, 1f },
        };
        // The first emitter is the green fog cloud and the second is a thinner, faster stream of
        // pale yellow specks rising on top of it.
        Track(new CpuParticles2D
        {
            Position = Centre(tile), Emitting = true, OneShot = true,
            Amount = 16, Lifetime = 0.8, Explosiveness = 0.8f,
            Direction = Vector2.Up, Spread = 180f, Gravity = new Vector2(0, -20),
            InitialVelocityMin = 10f, InitialVelocityMax = 34f,
            ScaleAmountMin = 4f, ScaleAmountMax = 7f, ColorRamp = ramp, ZIndex = 4,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(14, 12),
        }, 0.9f);
        Track(new CpuParticles2D
        {
            Position = Centre(tile), Emitting = true, OneShot = true,
            Amount = 8, Lifetime = 0.9, Explosiveness = 0.5f,
            Direction = Vector2.Up, Spread = 40f, Gravity = new Vector2(0, -40),
            InitialVelocityMin = 20f, InitialVelocityMax = 50f,
            ScaleAmountMin = 1.5f, ScaleAmountMax = 2.5f,
            Color = new Color(1f, 0.97f, 0.7f), ZIndex = 5,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(12, 10),
        }, 1f);
        // Whole hours show as hours, anything else from a minute up as whole minutes, and the rest
        // as seconds: 7200 gives "2 h", 5400 gives "90 min", 90 gives "1 min" after integer
        // division, and 45 gives "45 s".
        string by = seconds >= 3600 && seconds % 3600 == 0 ? $"{seconds / 3600} h"
            : seconds >= 60 ? $"{seconds / 60} min" : $"{seconds} s";
        // The text is prefixed with a minus sign and also goes through FloatText, so it counts
        // toward TextsShown and the recent-text history.
        FloatText(Centre(tile), "-" + by, new Color(0.7f, 1f, 0.6f));
        MistsShown++;
    }

    /// <summary>A white puff and a streak upwards.</summary>
    public int WhooshesShown { get; private set; }
    public void Whoosh(Vector2 at)
    {
        var ramp = new Gradient
        {
            Colors = new[] { new Color(1, 1, 1, 0.95f), new Color(0.85f, 0.92f, 1f, 0) },
            Offsets = new float[] { 0f, 1f },
        };
        // The strong upward gravity and the orbit velocity make the puff swirl as it streaks up,
        // instead of spreading out like Dust.
        Track(new CpuParticles2D
        {
            Position = at, Emitting = true, OneShot = true,
            Amount = 18, Lifetime = 0.5, Explosiveness = 0.85f,
            Direction = Vector2.Up, Spread = 30f, Gravity = new Vector2(0, -260),
            InitialVelocityMin = 60f, InitialVelocityMax = 140f,
            OrbitVelocityMin = 1.2f, OrbitVelocityMax = 2f,
            ScaleAmountMin = 1.5f, ScaleAmountMax = 3f, ColorRamp = ramp, ZIndex = 5,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(10, 14),
        }, 0.6f);
        WhooshesShown++;
    }

    /// <summary>
    /// The popping colour comes from the sprite itself (averaged once, cached), so the burst
    /// matches whatever art is loaded.
    /// </summary>
    public void Burst(TileCoord tile, string blockId, bool broken)
    {
        // A broken block gives 14 particles living 0.55 s at 70–150 px/s, and a hit that doesn't
        // break it gives 5 particles living 0.3 s at 40–90 px/s; in both cases the 700 downward
        // gravity pulls them back after the upward launch.
        var particles = new CpuParticles2D
        {
            Position = Centre(tile),
            Emitting = true,
            OneShot = true,
            Amount = broken ? 14 : 5,
            Lifetime = broken ? 0.55 : 0.3,
            Explosiveness = 1f,
            Direction = Vector2.Up,
            Spread = 75f,
            Gravity = new Vector2(0, 700),
            InitialVelocityMin = broken ? 70f : 40f,
            InitialVelocityMax = broken ? 150f : 90f,
            ScaleAmountMin = 2f,
            ScaleAmountMax = 3f,
            Color = ColourOf(blockId),
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(10, 10),
        };
        // The timer is read from the particles' own lifetime plus 0.1 s, so a broken burst is
        // freed after 0.65 s and a plain hit after 0.4 s.
        Track(particles, (float)particles.Lifetime + 0.1f);
        BurstsShown++;
    }

    public void Pop(TileCoord tile, string blockId)
    {
        // The block's sprite starts 20% oversized on the tile centre; the two parallel tweens
        // shrink it to normal size in 0.12 s and fade it out in 0.18 s, just inside the 0.2 s
        // timer.
        var sprite = new Sprite2D { Texture = _assets.GetSprite(blockId), Position = Centre(tile), Scale = new Vector2(1.2f, 1.2f) };
        Track(sprite, 0.2f);
        var tween = sprite.CreateTween().SetParallel(true);
        tween.TweenProperty(sprite, "scale", Vector2.One, 0.12);
        tween.TweenProperty(sprite, "modulate:a", 0f, 0.18);
    }

    public void Slap(Vector2 at)
    {
        Color color = new Color(1f, 1f, 0.95f);
        var flash = new Polygon2D
        {
            Position = at, Color = color, ZIndex = 7,
            Polygon = BuildStar(),
        };
        Track(flash, 0.25f);
        // The flash grows from 0.4 to 1.6 times its size while its fade starts 0.05 s in, so it
        // spends its last 0.2 s fading.
        var t = flash.CreateTween().SetParallel();
        t.TweenProperty(flash, "scale", new Vector2(1.6f, 1.6f), 0.18).From(new Vector2(0.4f, 0.4f));
        t.TweenProperty(flash, "modulate:a", 0f, 0.2).SetDelay(0.05);
        // The ten vertices alternate between radius 6 and 3.5, giving a five-pointed star.
        static Vector2[] BuildStar()
        {
            const int points = 10;
            var polygon = new Vector2[points];
            for (int i = 0; i < points; i++)
                polygon[i] = Vector2.FromAngle(i * Mathf.Tau / points) * (i % 2 == 0 ? 6f : 3.5f);
            return polygon;
        }
        // Six short rays shooting outward.
        for (int i = 0; i < 6; i++)
        {
            // The 0.3 rad offset turns the six rays away from the star's points; each ray runs
            // from 5 to 8 pixels out along its direction.
            var dir = Vector2.FromAngle(i * Mathf.Tau / 6f + 0.3f);
            var ray = new Line2D { Width = 1.5f, DefaultColor = color, ZIndex = 7, Position = at, Points = new[] { dir * 5, dir * 8 } };
            Track(ray, 0.3f);
            var r = ray.CreateTween().SetParallel();
            // The tween moves each ray's origin 5 pixels outward along its direction, so the ray
            // slides away from the centre while it fades.
            r.TweenProperty(ray, "position", at + dir * 5, 0.22);
            r.TweenProperty(ray, "modulate:a", 0f, 0.22).SetDelay(0.06);
        }
        // The slap ends with the same yellow spark burst that Stars shows on its own.
        Stars(at);
    }

    public void Stars(Vector2 at)
    {
        var sparks = new CpuParticles2D
        {
            Position = at,
            Amount = 6,
            Lifetime = 0.45,
            OneShot = true,
            Explosiveness = 1f,
            Spread = 180f,
            Direction = Vector2.Up,
            InitialVelocityMin = 30f,
            InitialVelocityMax = 55f,
            Gravity = new Vector2(0, 60),
            ScaleAmountMin = 1.5f,
            ScaleAmountMax = 2.5f,
            Color = new Color(1f, 0.9f, 0.35f),
            ZIndex = 6,
        };
        // Emitting is set after the node is built, with the same effect as the initializer form
        // used elsewhere; the 0.6 s timer covers the 0.45 s lifetime.
        sparks.Emitting = true;
        Track(sparks, 0.6f);
    }

    public void Respawn(Vector2 at)
    {
        var sparks = new Color(0.85f, 0.95f, 1f);
        // The shower starts 14 pixels below the point and rises slowly with no gravity through a
        // narrow 12-degree cone.
        var shower = new CpuParticles2D
        {
            Position = at + new Vector2(0, 14),
            Amount = 22,
            Lifetime = 0.9,
            OneShot = true,
            Explosiveness = 0.6f,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(10, 2),
            Direction = Vector2.Up,
            Spread = 12f,
            InitialVelocityMin = 25f,
            InitialVelocityMax = 55f,
            Gravity = Vector2.Zero,
            ScaleAmountMin = 1f,
            ScaleAmountMax = 2f,
            Color = sparks, ZIndex = 6,
        };
        shower.Emitting = true;
        Track(shower, 1.2f);
        // The beam is a 20 by 40 rectangle centred on the point and reaching higher up than down.
        var beam = new ColorRect
        {
            Color = new Color(sparks, 0.45f),
            Size = new Vector2(20, 40),
            Position = at + new Vector2(-10, -26),
            ZIndex = 5,
        };
        Track(beam, 0.6f);
        var tween = beam.CreateTween().SetParallel();
        tween.TweenProperty(beam, "modulate:a", 0f, 0.5);
        // Scaling x to 0.2 leaves a 4-pixel-wide beam, and moving its left edge to at.X minus 2
        // keeps that narrower beam centred on the point.
        tween.TweenProperty(beam, "scale:x", 0.2f, 0.5);
        tween.TweenProperty(beam, "position:x", at.X - 2f, 0.5);
    }

    /// <summary>
    /// The celebration for reaching a new level: a ring that bursts outwards (the eye finds
    /// it instantly, wherever the unit is standing), a fountain of confetti with rising
    /// sparkles, and the label, which is what makes it legible rather than decorative.
    /// </summary>
    public int LevelUpsShown { get; private set; }
    public void LevelUp(Vector2 at, int level)
    {
        Color gold = new Color(1f, 0.84f, 0.25f);

        // Ring: a 32-point circle, scaled up and faded out.
        var ring = new Line2D { Width = 3f, DefaultColor = gold, Position = at, Closed = true, ZIndex = 6 };
        // Each point sits at radius 6, so the scale tween to 8 widens the ring to about 48 pixels
        // while its line thins from 3 to 0.6.
        for (int i = 0; i < 32; i++)
            ring.AddPoint(Vector2.FromAngle(i * Mathf.Tau / 32) * 6f);
        Track(ring, 0.6f);
        var r = ring.CreateTween().SetParallel();
        r.TweenProperty(ring, "scale", new Vector2(8f, 8f), 0.55).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        r.TweenProperty(ring, "modulate:a", 0f, 0.55);
        r.TweenProperty(ring, "width", 0.6f, 0.55);

        // Confetti: multi-coloured, bursting out and falling.
        var confetti_ramp = new Gradient
        {
            Colors = new[]
            {
                new Color(1f, 0.35f, 0.4f), new Color(1f, 0.84f, 0.25f), new Color(0.45f, 0.95f, 0.5f),
                new Color(0.4f, 0.75f, 1f), new Color(0.85f, 0.5f, 1f),
            },
            Offsets = new float[] { 0f, 0.25f, 0.5f, 0.75f, 1f },
        };
        // Offsets 0.6 and 1 keep particles fully opaque for the first 60% of their life and then
        // fade them out.
        var fade_ramp = new Gradient
        {
            Colors = new[] { Colors.White, new Color(1, 1, 1, 0) },
            Offsets = new float[] { 0.6f, 1f },
        };
        var confetti = new CpuParticles2D
        {
            Position = at,
            Emitting = true,
            OneShot = true,
            Amount = 40,
            Lifetime = 1.1,
            Explosiveness = 1f,
            Direction = Vector2.Up,
            Spread = 180f,
            Gravity = new Vector2(0, 160),
            InitialVelocityMin = 90f,
            InitialVelocityMax = 200f,
            AngularVelocityMin = -360f,
            AngularVelocityMax = 360f,
            ScaleAmountMin = 2.5f,
            ScaleAmountMax = 4.5f,
            ColorInitialRamp = confetti_ramp,
            ColorRamp = fade_ramp,
            ZIndex = 6,
        };
        Track(confetti, 1.3f);

        // Sparkles rise slowly from just below, lingering after the burst.
        var sparkle = new CpuParticles2D
        {
            Position = at + new Vector2(0, 10),
            Emitting = true,
            OneShot = true,
            Amount = 18,
            Lifetime = 1.4,
            Explosiveness = 0.35f,
            Direction = Vector2.Up,
            Spread = 20f,
            Gravity = new Vector2(0, -50),
            InitialVelocityMin = 20f,
            InitialVelocityMax = 55f,
            ScaleAmountMin = 1.5f,
            ScaleAmountMax = 2.5f,
            Color = new Color(1f, 0.95f, 0.6f),
            ColorRamp = fade_ramp,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(16f, 4f),
            ZIndex = 6,
        };
        Track(sparkle, 1.6f);

        // The label: dark outline, a bounce on the way in, and a slow drift up as it fades.
        var box = new Label
        {
            Text = "LEVEL UP!",
            HorizontalAlignment = HorizontalAlignment.Center,
            Size = new Vector2(160, 26),
            ZIndex = 7,
            VisibilityLayer = 2u,
        };
        // The theme overrides apply to this label only, giving it a 20-point gold font with a
        // thick dark outline.
        box.AddThemeFontSizeOverride("font_size", 20);
        box.AddThemeColorOverride("font_color", gold);
        box.AddThemeColorOverride("font_outline_color", new Color(0.35f, 0.12f, 0.02f));
        box.AddThemeConstantOverride("outline_size", 6);
        var detail = new Label
        {
            Text = $"Level {level}",
            HorizontalAlignment = HorizontalAlignment.Center,
            Size = new Vector2(160, 16),
            Position = new Vector2(0, 24),
        };
        detail.AddThemeFontSizeOverride("font_size", 12);
        detail.AddThemeColorOverride("font_color", Colors.White);
        detail.AddThemeColorOverride("font_outline_color", new Color(0.1f, 0.1f, 0.18f));
        detail.AddThemeConstantOverride("outline_size", 4);
        box.AddChild(detail);
        // The pivot is the centre of the 160 by 26 box, so the scale tweens grow it around its
        // middle, and the minus 80 offset centres it above the point.
        box.PivotOffset = new Vector2(80, 13);
        box.Position = at + new Vector2(-80, -66);
        box.Scale = new Vector2(0.3f, 0.3f);
        Track(box, 2.0f);
        var t = box.CreateTween();
        // The tween is sequential: overshoot to 1.2, then settle to 1 while Parallel runs the
        // 18-pixel rise alongside it, then the fade, which waits a further 0.9 s.
        t.TweenProperty(box, "scale", new Vector2(1.2f, 1.2f), 0.16).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        t.TweenProperty(box, "scale", Vector2.One, 0.12);
        t.Parallel().TweenProperty(box, "position:y", box.Position.Y - 18f, 1.6).SetEase(Tween.EaseType.Out);
        t.TweenProperty(box, "modulate:a", 0f, 0.4).SetDelay(0.9);
        LevelUpsShown++;
    }

    /// <summary>
    /// The achievement aura: a burst of sparks always, more of them and a beam of light
    /// upward for a legendary one.
    /// </summary>
    public int AurasShown { get; private set; }
    /// <summary>
    /// A bell rang at the tower: it alternates between its two frames for about a second,
    /// and from every given tile a small icon arcs over to it, each starting a little after
    /// the one before (capped, so a crowd doesn't all arrive at once).
    /// </summary>
    public int BellRingsShown { get; private set; }
    public void BellRing(TileCoord tower, Texture2D? ringing, Texture2D? idle, Texture2D? icon,
        IEnumerable<TileCoord> from)
    {
        // The counter goes up even when no textures are given and nothing gets drawn.
        BellRingsShown++;
        Vector2 at = Centre(tower);
        if (ringing != null)
        {
            var bell = new Sprite2D { Texture = ringing, Position = at, ZIndex = 1,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
            Track(bell, 1.3f);
            // Each of the four loops shows the ringing frame and then the idle frame 0.16 s apart,
            // about 1.28 s in all; a missing idle frame falls back to the ringing one.
            var flare = bell.CreateTween().SetLoops(4);
            flare.TweenCallback(Callable.From(() => bell.Texture = ringing)).SetDelay(0.16);
            flare.TweenCallback(Callable.From(() => bell.Texture = idle ?? ringing)).SetDelay(0.16);
        }
        // Without an icon, only the bell animation plays and the source tiles are never
        // enumerated.
        if (icon == null) return;
        int index = 0;
        foreach (TileCoord from_tile in from)
        {
            Vector2 start = Centre(from_tile);
            var flying = new Sprite2D
            {
                Texture = icon, Position = start, ZIndex = 6, Scale = new Vector2(0.75f, 0.75f),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            // Each icon starts 0.05 s after the one before, up to 0.6 s, so the thirteenth icon
            // and every later one wait the same 0.6 s.
            float wait = Mathf.Min(index++ * 0.05f, 0.6f);
            // Flight time grows with distance and is capped: 450 pixels gives 0.55 + 0.5 = 1.05 s,
            // and anything from 540 pixels on gives 1.15 s.
            float fly = 0.55f + Mathf.Min(start.DistanceTo(at) / 900f, 0.6f);
            Track(flying, wait + fly + 0.05f);
            // The icon is placed fully transparent and only fades in once its wait is over.
            flying.Modulate = new Color(1, 1, 1, 0);
            // The control point lies above the midpoint by 40 pixels plus 15% of the distance, so
            // a 200-pixel flight bends 70 pixels upward.
            Vector2 arc_top = (start + at) / 2f + new Vector2(0, -40 - start.DistanceTo(at) * 0.15f);
            var tween = flying.CreateTween();
            tween.TweenInterval(wait);
            tween.TweenProperty(flying, "modulate:a", 1f, 0.06);
            tween.TweenMethod(Callable.From((float u) =>
            {
                // Nesting the lerps traces a quadratic Bézier curve from the start through the
                // pull of arc_top to the tower.
                Vector2 a = start.Lerp(arc_top, u), b = arc_top.Lerp(at, u);
                flying.Position = a.Lerp(b, u);
                // The icon shrinks from 0.75 to 0.35 scale along the flight, so it seems to settle
                // into the bell.
                flying.Scale = Vector2.One * Mathf.Lerp(0.75f, 0.35f, u);
            }), 0f, 1f, fly).SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Sine);
            tween.TweenProperty(flying, "modulate:a", 0f, 0.05);
        }
    }

    public void AchievementAura(Vector2 at, AchievementTier tier)
    {
        AurasShown++;
        var gold = new Color(1f, 0.84f, 0.3f);
        var sparkle = new Gradient
        {
            Colors = new[] { Colors.White, new Color(1, 1, 1, 0) },
            Offsets = new float[] { 0.5f, 1f },
        };
        // Legendary achievements get 50 sparks and every other tier gets 26; the sparks rise from
        // 18 pixels above the point and whiten as they fade.
        var sparks = new CpuParticles2D
        {
            Position = at + new Vector2(0, -18), Emitting = true, OneShot = true, Amount = tier == AchievementTier.Legendary ? 50 : 26,
            Lifetime = 1.4, Explosiveness = 0.6f, Direction = Vector2.Up, Spread = 60f,
            Gravity = new Vector2(0, -30), InitialVelocityMin = 30f, InitialVelocityMax = 90f,
            ScaleAmountMin = 1.5f, ScaleAmountMax = 3f, Color = gold, ColorRamp = sparkle, ZIndex = 6,
        };
        Track(sparks, 1.6f);
        // Only the legendary tier goes on to draw the beam.
        if (tier != AchievementTier.Legendary)
        {
            return;
        }
        // One tall translucent band, fading to nothing at the top: it grows upward, holds, then fades out.
        var beam = new Polygon2D
        {
            Polygon = new[] { new Vector2(-7, 16), new Vector2(7, 16), new Vector2(4, -260), new Vector2(-4, -260) },
            VertexColors = new[] { new Color(1f, 0.95f, 0.7f, 0.85f), new Color(1f, 0.95f, 0.7f, 0.85f),
                new Color(1f, 0.9f, 0.5f, 0f), new Color(1f, 0.9f, 0.5f, 0f) },
            Position = at,
            ZIndex = 4,
            Scale = new Vector2(1f, 0f),
        };
        Track(beam, 2.8f);
        var t = beam.CreateTween();
        // Since the origin is near the bottom edge, scaling y from 0 to 1 grows the beam upward;
        // the 0.4 s growth, 1.6 s hold and 0.6 s fade total 2.6 s, inside the 2.8 s timer.
        t.TweenProperty(beam, "scale:y", 1f, 0.4).SetEase(Tween.EaseType.Out);
        t.TweenInterval(1.6);
        t.TweenProperty(beam, "modulate:a", 0f, 0.6);
    }

    /// <summary>
    /// Floating text above a point, drifting up and fading.
    /// </summary>
    public void FloatText(Vector2 at, string text, Color colour)
    {
        // TextScale scales the label as a whole rather than its font size.
        float size = PlayerAvatar.TextScale; // readable at the zoomed-out view
        var box = new Label
        {
            Text = text,
            Position = at + new Vector2(-40 * size, -36),
            Size = new Vector2(80, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            Scale = new Vector2(size, size),
            VisibilityLayer = 2u, // world layer only
        };
        // A dark shadow keeps the text readable on bright ground.
        box.AddThemeColorOverride("font_color", colour);
        box.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.8f));
        box.AddThemeConstantOverride("shadow_offset_x", 1);
        box.AddThemeConstantOverride("shadow_offset_y", 1);
        box.AddThemeFontSizeOverride("font_size", 11);
        Track(box, 1.1f);
        var tween = box.CreateTween().SetParallel();
        // The rise is 26 pixels times the scale, and the fade starts halfway through it, so the
        // text is fully gone by the end of its 1 s rise.
        tween.TweenProperty(box, "position:y", box.Position.Y - 26f * size, 1.0).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
        tween.TweenProperty(box, "modulate:a", 0f, 0.5).SetDelay(0.5);
        TextsShown++;
        LastText = text;
        _recentTexts.Enqueue(text);
        // Trimming from the front keeps the history at the ten newest texts, oldest first.
        while (_recentTexts.Count > 10)
            _recentTexts.Dequeue();
    }

    private void Track(Node node, float seconds)
    {
        // Every effect calls Track before creating its tweens, so the node is already in the tree
        // when they start.
        AddChild(node);
        _live.Enqueue(node);
        // Oldest go first, whatever they were for: a stampede can float text and burst
        // faster than the second-long timers alone clear them.
        while (_live.Count > MaxLive)
        {
            Node oldest = _live.Dequeue();
            // A null entry ends the trimming early for this call.
            if (oldest == null)
                break;
            if (GodotObject.IsInstanceValid(oldest))
                oldest.QueueFree();
        }
        // The timer callback checks validity because the cap above may already have freed this
        // node.
        GetTree().CreateTimer(seconds).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(node)) node.QueueFree();
        };
    }

    /// <summary>
    /// Tiles are 32 pixels square, so tile (3, 5) maps to (112, 176), the middle of that cell.
    /// </summary>
    private static Vector2 Centre(TileCoord tile) => new Vector2(tile.X * 32 + 16f, tile.Y * 32 + 16f);

    private Color ColourOf(string id)
    {
        if (_colourOf.TryGetValue(id, out Color colour))
            return colour;
        // This brown fallback is cached like any computed colour when the sprite has no image, an
        // empty one, or no pixels at least half opaque.
        colour = new Color(0.6f, 0.45f, 0.3f);
        Image image = _assets.GetSprite(id).GetImage();
        if (image != null && !image.IsEmpty())
        {
            // GetPixel needs uncompressed data, so compressed images are decompressed first.
            if (image.IsCompressed())
                image.Decompress();
            float red = 0f, green = 0f, blue = 0f;
            int counted = 0;
            // Every other pixel each way is plenty for an average; mostly transparent ones don't count.
            for (int y = 0; y < image.GetHeight(); y += 2)
            {
                for (int x = 0; x < image.GetWidth(); x += 2)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.A < 0.5f)
                        continue;
                    red += pixel.R;
                    green += pixel.G;
                    blue += pixel.B;
                    counted++;
                }
            }
            // The result is a plain average of the sampled opaque pixels' red, green and blue, and
            // it is always fully opaque.
            if (counted > 0)
                colour = new Color(red / counted, green / counted, blue / counted);
        }
        _colourOf[id] = colour;
        return colour;
    }
}
