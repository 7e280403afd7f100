using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// The non-ink crumble effects - Smoke Puff, Steam, Crumble Rubble
/// and Dust. Their look is baked into the cloud and steam sprites, so
/// every particle carries a Godot texture rather than being a drawn ink line.
///
/// Every variation loop here runs for a whole number of runs, so when the caller repeats
/// the run itself every particle is back at its own opening moment in the same frame it
/// left off in. The caller repeats each produced cycle that many times before pinning to
/// the final frame, which holds the run's own length.
/// </summary>
public static class DrawnEffects
{
    /// <summary>
    /// Trickle births are spaced by this interval, and the loop is this times TrickleVariety.
    /// Changing either changes the loop the caller repeats.
    /// </summary>
    public const float TrickleInterval = 1.2f;
    public const float TrickleLife = 2.4f;
    public const int TrickleVariety = 4;
    public const float RevealPeak = 0.3f;
    public const double RevealLength = 2.2;
    public static readonly Color SmokeGrey = Color.Color8(128, 128, 140);

    /// <summary>
    /// NextDouble is in [0, 1), so the result lies in [a, b) and never reaches b itself.
    /// </summary>
    private static float U(Random rng, float a, float b) => a + (b - a) * (float)rng.NextDouble();

    private static float Lerp(float a, float b, float u) => a + (b - a) * u;

    // A value read across an eased ramp of threshold-value pairs.
    private static float Ramp((float U, float V)[] stops, float u)
    {
        // Pairs are scanned in order and the first span that holds u wins, so at a shared
        // threshold the earlier span's end value is used. Stops must be sorted by threshold.
        for (var index = 0; index + 1 < stops.Length; index++)
        {
            if (u >= stops[index].U && u <= stops[index + 1].U)
            {
                return Lerp(
                    stops[index].V,
                    stops[index + 1].V,
                    (u - stops[index].U) / Math.Max(1e-6f, stops[index + 1].U - stops[index].U));
            }
        }
        // Any u outside the first and last thresholds reads as 0. Every ramp here runs from 0 to
        // 1, and u stays in [0, 1).
        return 0f;
    }

    // A colour stands in for an opacity, keeping one pigment and settling to none.
    private static Color Tint(Color c, float opacity) =>
        new(c.R, c.G, c.B, Math.Clamp(opacity, 0f, 1f));

    // Assemble one sprite's motion from an opening moment close to the end of a run.
    // A sprite flies outward with its own drag, falls under gravity, holds its angle,
    // turns about its own centre, settles, and wraps with the run until it is instated.
    private static WispAt Part(
        Texture2D tex,
        float born,
        float life,
        Vector2 from,
        Vector2 velocity,
        Vector2 gravity,
        float drag,
        Color colour,
        (float From, float To) scale,
        Vector2 stretch,
        float angle,
        float spin,
        (float U, float V)[] alpha,
        (Vector2 Centre, float Turn)? orbit = null)
    {
        return t =>
        {
            var age = t - born;
            if (age < 0f || age >= life)
            {
                return null;
            }
            var u = age / life;
            // This is distance under exponential drag, the integral of e^(-drag·age). It levels
            // off at 1/drag. For example, at drag 2.2 and age 1 it is (1 - e^-2.2)/2.2 ≈ 0.40
            // against a limit of about 0.45. A drag of zero or less falls back to plain age,
            // meaning straight-line travel, so the division never sees zero.
            var travelled = drag > 0f ? (1 - MathF.Exp(-drag * age)) / drag : age;
            var position = from + (velocity * travelled) + (0.5f * gravity * age * age);
            // The orbit rotates the already-moved position about the centre by turn·age radians.
            // The swirl therefore grows with time on top of the outward flight.
            if (orbit is (var centre, var turn))
            {
                position = centre + (position - centre).Rotated(turn * age);
            }
            var grow = Lerp(scale.From, scale.To, u);
            return new Wisp(
                tex,
                position,
                new Vector2(grow * stretch.X, grow * stretch.Y),
                angle + (spin * age),
                Tint(colour, Ramp(alpha, u) * colour.A));
        };
    }

    // An offset on a bearing (degrees, -90 straight up), given at random from a range.
    private static Vector2 Velocity(Random rng, float speedMin, float speedMax, float spread, float direction = -90f)
    {
        var a = Mathf.DegToRad(direction + U(rng, -spread, spread));
        var speed = U(rng, speedMin, speedMax);
        return new Vector2(speed * MathF.Cos(a), speed * MathF.Sin(a));
    }
    public static (List<WispAt> Parts, double Length) LighterPuff(
        AssetRegistry assets, TileCoord tile, int seed)
    {
        // Tiles are 32 pixels. This spot is the horizontal middle of the tile and 12 pixels down
        // from its top.
        var origin = new Vector2((tile.X * 32) + 16, (tile.Y * 32) + 12);
        int[] shapes = { 1, 2, 1, 3 };
        var parts = new List<WispAt>();
        for (var slot = 0; slot < 4; slot++)
        {
            // Seeds depend only on the seed and the slot, so the same puff replays identically.
            // Slots 0–3 stay below the step of 10, so different slots of one seed never share a
            // generator.
            var rng = new Random(7300 + (seed * 10) + slot);
            var life = U(rng, 0.6f, 0.8f);
            // Four headings spread evenly across 100 degrees around straight up, so no
            // two sheets climb the same way and no column rises inside another.
            var a = Mathf.DegToRad(((slot + 0.5f) / 4 * 100f) - 50f + U(rng, -8f, 8f));
            var speed = U(rng, 28f, 46f);
            var jitter = new Vector2(U(rng, -1f, 1f) * 6f, U(rng, -1f, 1f) * 3f);
            var stretch = U(rng, 1f, 1.4f);
            var angle = U(rng, 0f, 360f);
            var spin = U(rng, -70f, 70f);
            var tex = assets.GetSprite($"fx.p.smoke.{shapes[slot]}");
            parts.Add(t =>
            {
                if (t < 0f || t >= life)
                {
                    return null;
                }
                var u = t / life;
                // Rising slows as it thins. Domain: the distance travelled under drag.
                var travelled = (1 - MathF.Exp(-2.2f * t)) / 2.2f;
                var position = origin + jitter
                    + new Vector2(speed * MathF.Sin(a) * travelled, (-speed * MathF.Cos(a) * travelled) - (20f * t * t));
                var grow = Lerp(0.65f, 1.15f, u);
                return new Wisp(
                    tex,
                    position,
                    new Vector2(grow, grow * (1f + ((stretch - 1f) * u))),
                    angle + (spin * t),
                    Tint(SmokeGrey, Ramp(new[] { (0f, 0.7f), (0.4f, 0.6f), (1f, 0f) }, u)));
            });
        }
        // 0.85 covers the longest life drawn, 0.8.
        return (parts, 0.85);
    }
    public static (List<WispAt> Parts, double Length) Steam(
        AssetRegistry assets, TileCoord tile, int seed)
    {
        var x = (float)((tile.X * 32) + 16);
        var y = (float)(tile.Y * 32);
        var parts = new List<WispAt>();
        for (var index = 0; index < 16; index++)
        {
            var rng = new Random(2000 + (seed * 31) + index);
            var launch = new Vector2(x + U(rng, -11f, 11f), y + U(rng, 14f, 28f));
            // Flanks always reach past the top edge into the transparent ring around the
            // glyph, so the crown stays open and reads as a chimney.
            var velocity = Velocity(rng, 22f, 60f, 72f);
            var delay = U(rng, 0f, 0.08f);
            var steamShape = rng.Next(1, 4);
            var life = U(rng, 0.8f, 1.1f);
            // Upright wisps lean their height so they read as chimneys rather than
            // parcels; every third one is a plain cloud.
            var isSteam = index % 3 != 0;
            // Indices 0, 3, 6, … draw a cloud, and the rest draw steam. Next's upper bound is
            // exclusive, so shapes are 1 to 3.
            var tex = assets.GetSprite(isSteam ? $"fx.p.steam.{steamShape}" : $"fx.p.cloud.{rng.Next(1, 4)}");
            var stretch = isSteam ? new Vector2(1f, U(rng, 1f, 1.6f)) : Vector2.One;
            // Negative y gravity pushes the wisps upward, faster as they age.
            parts.Add(Part(
                tex, delay, life, launch, velocity, new Vector2(0, -46),
                2.2f, Colors.White, (0.7f, 1.5f),
                stretch, U(rng, -60f, 60f), U(rng, -70f, 70f),
                new[] { (0f, 0.95f), (0.45f, 0.85f), (1f, 0f) }));
        }
        // 1.25 covers the latest delay plus the longest life, 0.08 + 1.1 = 1.18.
        return (parts, 1.25);
    }
    /// <summary>
    /// The length of one trickle loop: every tail is back at its own launch this long
    /// after it left.
    /// </summary>
    public static double TrickleLoop => TrickleInterval * TrickleVariety;

    /// <summary>
    /// The trickle of smoke held over a tile.
    /// The loop is the trickle interval times the variety, so every tail is back at its
    /// own launch in the same frame it left off in; the caller repeats it that many times
    /// before pinning to the last frame.
    /// </summary>
    public static List<WispAt> Trickle(AssetRegistry assets, TileCoord tile)
    {
        var origin = new Vector2((tile.X * 32) + 11, (tile.Y * 32) + 13);
        // The loop is 1.2 × 4 = 4.8 seconds. Each tail shows for TrickleLife (2.4 s) of it, so two
        // tails are on screen at any moment.
        var loop = (float)TrickleLoop;
        var tails = new List<WispAt>();
        for (var serial = 0; serial < TrickleVariety; serial++)
        {
            var rng = new Random(7100 + serial);
            var tex = assets.GetSprite($"fx.p.smoke.{(rng.Next(2) == 0 ? 1 : 2)}");
            var leaning = Mathf.DegToRad(U(rng, -12f, 12f));
            var speed = U(rng, 5f, 8f);
            var drift = U(rng, -1.5f, 2.5f);
            var jitter = new Vector2(U(rng, -1f, 1f) * 2f, U(rng, -1f, 1f) * 0.5f);
            var angle = U(rng, -30f, 30f);
            var spin = U(rng, -20f, 20f);
            var born = serial * TrickleInterval;
            tails.Add(t =>
            {
                // The double modulo keeps age in [0, loop) even when t is before this tail's
                // launch, because C# % keeps the sign of the dividend. For example, with loop 4.8,
                // born 3.6 and t 0: -3.6 % 4.8 is -3.6, adding 4.8 gives 1.2, and 1.2 % 4.8 is
                // 1.2, so the last tail is already mid-flight at t 0.
                var age = ((t - born) % loop + loop) % loop;
                // Ages at or past TrickleLife are the gap before this tail's next launch in the
                // loop.
                if (age >= TrickleLife)
                {
                    return null;
                }
                var u = age / TrickleLife;
                // Rising along its lean with a steady cross-drift.
                var position = origin + jitter + new Vector2(
                    (speed * MathF.Sin(leaning) + drift) * age, -speed * MathF.Cos(leaning) * age);
                var grow = Lerp(0.5f, 0.85f, u);
                return new Wisp(
                    tex,
                    position,
                    new Vector2(grow, grow * Lerp(1f, 1.3f, u)),
                    angle + (spin * age),
                    Tint(SmokeGrey, Ramp(new[] { (0f, 0f), (0.15f, 0.6f), (0.55f, 0.5f), (1f, 0f) }, u)));
            });
        }
        return tails;
    }
    // Crumble Rubble
    public static (List<WispAt> Parts, double Length) BreakClouds(
        AssetRegistry assets, Vector2 centre, Color blockColour, bool broken, int seed)
    {
        const float VortexSpin = 220f;
        // The puff lifts the colour of what it covers, so it does not read as a puff of its own.
        var stone = new Color(
            blockColour.R + ((1f - blockColour.R) * 0.42f),
            blockColour.G + ((1f - blockColour.G) * 0.42f),
            blockColour.B + ((1f - blockColour.B) * 0.42f),
            1f);
        // Seed parity picks the orbit direction. The swirls below take its sign, so clouds and
        // swirls always turn together.
        var turn = seed % 2 == 0 ? 3.2f : -3.2f;
        var parts = new List<WispAt>();
        var count = broken ? 7 : 3;
        for (var slot = 0; slot < count; slot++)
        {
            var rng = new Random(4000 + (seed * 13) + slot);
            // Headings are evenly spaced around a full circle with ±12 degrees of jitter. That is
            // about 51.4 degrees apart for 7 clouds and 120 degrees apart for 3.
            var a = Mathf.DegToRad((slot * (360f / count)) + U(rng, -12f, 12f));
            var reach = broken ? U(rng, 40f, 72f) : U(rng, 20f, 38f);
            var outward = new Vector2(MathF.Cos(a), MathF.Sin(a));
            // Next's upper bound is exclusive: broken blocks use cloud shapes 1 to 5, and others
            // use 1 to 2.
            var tex = assets.GetSprite($"fx.p.cloud.{(broken ? rng.Next(1, 6) : rng.Next(1, 3))}");
            parts.Add(Part(
                tex, 0f, broken ? U(rng, 0.6f, 0.8f) : U(rng, 0.3f, 0.4f),
                centre + outward * 5f, outward * reach, new Vector2(0, -14),
                3f, stone, broken ? (0.7f, 1.1f) : (0.5f, 0.8f),
                new Vector2(U(rng, 1f, 1.3f), 1f), U(rng, -25f, 25f), U(rng, -40f, 40f),
                new[] { (0f, 0.97f), (0.5f, 0.92f), (1f, 0f) }, (centre, turn)));
        }
        if (broken)
        {
            // Swirls turning with the clouds.
            for (var slot = 0; slot < 3; slot++)
            {
                // Seeds here start at 4500 so they differ from the cloud seeds of the same block
                // for small seeds.
                var rng = new Random(4500 + (seed * 13) + slot);
                var a = Mathf.DegToRad((slot * 120) + 40);
                var reach = new Vector2(MathF.Cos(a), MathF.Sin(a)) * U(rng, 22f, 40f);
                parts.Add(Part(
                    assets.GetSprite($"fx.p.swirl.{slot + 1}"), 0f, 0.75f,
                    centre, reach, new Vector2(0, -10),
                    3f, stone, (0.8f, 1.35f), Vector2.One,
                    U(rng, 0f, 360f), VortexSpin * Math.Sign(turn),
                    new[] { (0f, 0.97f), (0.55f, 0.9f), (1f, 0f) },
                    (centre, turn)));
            }
        }
        // The broken length covers cloud lives up to 0.8 and the 0.75 swirls. The plain length
        // covers lives up to 0.4.
        return (parts, broken ? 0.85 : 0.45);
    }
    public static (List<WispAt> Parts, double Length) Dust(
        AssetRegistry assets, Vector2 centre, int seed)
    {
        var parts = new List<WispAt>();
        for (var slot = 0; slot < 4; slot++)
        {
            var rng = new Random(3500 + (seed * 7) + slot);
            var launch = centre + new Vector2(U(rng, -10f, 10f), U(rng, -10f, 10f));
            // A spread of 180 degrees allows any heading, so dust leaves in all directions.
            parts.Add(Part(
                assets.GetSprite($"fx.p.cloud.{rng.Next(1, 3)}"), 0f, 0.45f,
                launch, Velocity(rng, 12f, 28f, 180f), new Vector2(0, -24),
                2.5f, new Color(0.96f, 0.95f, 0.93f), (0.55f, 0.85f),
                Vector2.One, U(rng, -25f, 25f), U(rng, -40f, 40f),
                new[] { (0f, 0.85f), (1f, 0f) }));
        }
        // 0.5 covers the fixed 0.45 life, since every dust part starts at zero.
        return (parts, 0.5);
    }
    // The smoke rings of the reveal, innermost first.
    private sealed record Ring(
        int Count,
        float ReachMin,
        float ReachMax,
        float ScaleMin,
        float ScaleMax,
        float LifeMin,
        float LifeMax,
        float Solid,
        (string Name, int Shapes)[] Shapes);

    private static readonly Ring[] RevealRings = {
        new(8, 8f, 40f, 3f, 3.8f, 1.15f, 1.45f, 1f, new (string, int)[] { ("cloud", 5), ("cloud", 4), ("cloud", 5), ("swirl", 3) }),
        new(26, 48f, 168f, 2.2f, 3f, 1.5f, 1.9f, 0.9f, new (string, int)[] { ("cloud", 4), ("swirl", 3), ("cloud", 5), ("cloud", 3), ("swirl", 2) }),
        new(24, 176f, 248f, 1.4f, 2f, 1.6f, 2f, 0.8f, new (string, int)[] { ("cloud", 2), ("swirl", 2), ("cloud", 3), ("cloud", 1), ("swirl", 1) }),
    };

    // The kinds of flame in the reveal.
    private sealed record FlameKind(
        string Name,
        int Count,
        float BornMin,
        float BornMax,
        float ReachMin,
        float ReachMax,
        float ScaleMin,
        float ScaleMax,
        float LifeMin,
        float LifeMax,
        float RiseMin,
        float RiseMax,
        string Layer,
        int[] Shapes);

    private static readonly FlameKind[] RevealFlames = {
        new("heart", 6, 0f, 0.03f, 0f, 14f, 3.4f, 4.8f, 0.35f, 0.5f, 10f, 30f, "over", new[] { 5, 4, 5, 3, 4, 5 }),
        new("burst", 56, 0f, 0.08f, 24f, 240f, 1.5f, 3f, 0.5f, 0.85f, 20f, 50f, "mixed", new[] { 4, 2, 5, 3, 1, 4, 2, 5, 3, 2, 4 }),
        new("licks", 40, 0.15f, 0.8f, 10f, 208f, 1.4f, 2.4f, 0.4f, 0.65f, 35f, 70f, "mixed", new[] { 2, 3, 1, 4, 2, 3, 5, 1 }),
    };

    private static readonly (int Count, float BornMin, float BornMax, float ReachMin, float ReachMax,
        float LifeMin, float LifeMax, (float A, float B) Scale)[] RevealEmbers = {
        (96, 0f, 0.1f, 30f, 250f, 0.9f, 2f, (1.2f, 2.2f)),
        (20, 0.2f, 0.6f, 10f, 144f, 0.9f, 1.4f, (1f, 1.8f)),
    };

    public static (List<WispAt> Parts, double Length) Reveal(AssetRegistry assets, Vector2 centre)
    {
        // The smoke, kept with its reach so each layer can be drawn outermost first.
        var overText = new List<(float Reach, WispAt Part)>();
        var beneathText = new List<(float Reach, WispAt Part)>();
        var index = 0;

        // The ring's position in the array is its layer. Only the innermost ring (0) is drawn
        // beneath the flames; the outer rings go over them.
        foreach (var (ring, layer) in RevealRings.Select((ring, r) => (ring, r)))
        {
            for (var slot = 0; slot < ring.Count; slot++)
            {
                // The index runs on across rings, so no two smoke sprites share a seed.
                var rng = new Random(7500 + index);
                index++;
                var life = U(rng, ring.LifeMin, ring.LifeMax);
                var delay = U(rng, 0f, 0.06f);
                var (shape, serial) = ring.Shapes[slot % ring.Shapes.Length];
                var reach = U(rng, ring.ReachMin, ring.ReachMax);
                // The index has already been advanced, so the first sprite turns one way and the
                // next the other.
                var turn = U(rng, 0.25f, 0.45f) * (index % 2 == 1 ? 1 : -1);
                // Stepping 137.5 degrees per sprite keeps successive headings from bunching. Eight
                // sprites land nowhere near each other.
                var baseAngle = Mathf.DegToRad((index * 137.5f) + U(rng, -14f, 14f));
                var scale0 = U(rng, ring.ScaleMin, ring.ScaleMax);
                var stretch = U(rng, 1f, 1.3f);
                var isCloud = shape == "cloud";
                var angle = isCloud ? U(rng, -40f, 40f) : U(rng, 0f, 360f);
                var spin = isCloud ? U(rng, -35f, 35f) : U(rng, -160f, 160f);
                var tex = assets.GetSprite($"fx.p.{shape}.{serial}");
                var solid = ring.Solid;

                var wisp = new WispAt(t =>
                {
                    var age = t - delay;
                    if (age < 0f || age >= life)
                    {
                        return null;
                    }
                    var u = age / life;
                    // The heading bends by at most turn radians, mostly in the first second, so
                    // each puff curls slightly as it slows.
                    var heading = baseAngle + (turn * (1 - MathF.Exp(-1.2f * age)));
                    var travelled = reach * (1 - MathF.Exp(-2.6f * age));
                    var position = centre + new Vector2(
                        travelled * MathF.Cos(heading),
                        (travelled * MathF.Sin(heading)) - (6f * age * age));
                    // Smoke only swells, reaching 1.25 times its start size at the end of its
                    // life.
                    var grow = scale0 * (1f + (0.25f * u));
                    var stretchNow = 1f + ((stretch - 1f) * u);
                    return new Wisp(
                        tex,
                        position,
                        new Vector2(grow * stretchNow, grow),
                        angle + (spin * age),
                        Tint(SmokeGrey, Ramp(new[] { (0f, 0f), (0.04f, 0.9f), (0.4f, 0.85f), (1f, 0f) }, u) * solid));
                });

                (layer == 0 ? beneathText : overText).Add((reach, wisp));
            }
        }

        // The fires. Each kind has its own behind-or-over order, fixed rather than drawn.
        var overFire = new List<WispAt>();
        var beneathFire = new List<WispAt>();
        // The index restarts for flames, but their seeds start at 7900. Embers carry the index on
        // from the flames.
        index = 0;
        foreach (var kind in RevealFlames)
        {
            for (var slot = 0; slot < kind.Count; slot++)
            {
                var rng = new Random(7900 + index);
                index++;
                var born = U(rng, kind.BornMin, kind.BornMax);
                var life = U(rng, kind.LifeMin, kind.LifeMax);
                var reach = U(rng, kind.ReachMin, kind.ReachMax);
                var angle = Mathf.DegToRad((index * 137.5f) + U(rng, -20f, 20f));
                var rise = U(rng, kind.RiseMin, kind.RiseMax);
                // Flames that reach farther start smaller.
                var scale0 = kind.ScaleMax - ((kind.ScaleMax - kind.ScaleMin) * Math.Min(1f, reach / 240f) * U(rng, 0.6f, 1f));
                var stretch = U(rng, 1.2f, 2f);
                var angle0 = U(rng, -35f, 35f);
                var spin = U(rng, -120f, 120f);
                var licks = kind.Name == "licks";
                var tex = assets.GetSprite($"fx.p.flame.{kind.Shapes[slot % kind.Shapes.Length]}");

                var wisp = new WispAt(t =>
                {
                    var age = t - born;
                    if (age < 0f || age >= life)
                    {
                        return null;
                    }
                    var u = age / life;
                    // Licks appear at their full reach from birth instead of flying out to it.
                    var travelled = licks ? reach : reach * (1 - MathF.Exp(-2.6f * age));
                    var sine = MathF.Sin(angle);
                    var position = centre + new Vector2(
                        travelled * MathF.Cos(angle),
                        (travelled * (sine > 0 ? sine * 0.4f : sine)) - (rise * age));
                    var grow = scale0 * (1f - (0.55f * u));
                    return new Wisp(
                        tex,
                        position,
                        new Vector2(grow, grow * stretch),
                        angle0 + (spin * age * (1f - (u * 0.5f))),
                        Tint(Colors.White, Ramp(new[] { (0f, 0f), (0.08f, 1f), (0.55f, 1f), (1f, 0f) }, u)));
                });

                (kind.Layer == "under" || (kind.Layer == "mixed" && index % 2 == 1) ? beneathFire : overFire)
                    .Add(wisp);
            }
        }

        var embers = new List<WispAt>();
        foreach (var kind in RevealEmbers)
        {
            for (var slot = 0; slot < kind.Count; slot++)
            {
                var rng = new Random(8300 + index);
                index++;
                var born = U(rng, kind.BornMin, kind.BornMax);
                var reach = U(rng, kind.ReachMin, kind.ReachMax);
                // Farther ones live longer.
                var life = kind.LifeMin + ((kind.LifeMax - kind.LifeMin) * Math.Min(1f, reach / 250f) * U(rng, 0.75f, 1f));
                var angle = Mathf.DegToRad((index * 137.5f) + U(rng, -25f, 25f));
                var scale0 = U(rng, kind.Scale.A, kind.Scale.B);
                // The second shape follows its path, the third pinwheels, the first stays level.
                var shape = 1 + (index % 3);
                var spin = U(rng, -220f, 220f);
                var angle0 = U(rng, 0f, 360f);
                var phase = U(rng, 0f, 6.28f);
                var tex = assets.GetSprite($"fx.p.ember.{shape}");

                embers.Add(new WispAt(t =>
                {
                    var age = t - born;
                    if (age < 0f || age >= life)
                    {
                        return null;
                    }
                    var u = age / life;
                    var stiffness = 2f;
                    var gravity = -22f;
                    var travelled = reach * (1 - MathF.Exp(-stiffness * age));
                    var position = centre + new Vector2(
                        travelled * MathF.Cos(angle),
                        (travelled * MathF.Sin(angle)) + (0.5f * gravity * age * age));
                    float wispAngle;
                    if (shape == 2)
                    {
                        // A spark holds the angle of its leap: along the path, dragged down late.
                        var speedX = reach * stiffness * MathF.Exp(-stiffness * age) * MathF.Cos(angle);
                        var speedY = (reach * stiffness * MathF.Exp(-stiffness * age) * MathF.Sin(angle)) + (gravity * age);
                        // Y is negated because screen y grows downward, while atan2 measures
                        // counter-clockwise.
                        wispAngle = Mathf.RadToDeg(MathF.Atan2(-speedY, speedX));
                    }
                    else
                    {
                        wispAngle = angle0 + (shape == 3 ? spin * age : 0f);
                    }
                    var grow = scale0 * (1f - (0.3f * u));
                    // Nothing dims solid tint away, so the glint is clipped back rather than lifted.
                    var glint = 1f - (0.25f * (0.5f + (0.5f * MathF.Sin((age * 19f) + phase))));
                    return new Wisp(
                        tex,
                        position,
                        new Vector2(grow, grow),
                        wispAngle,
                        Tint(Colors.White, Ramp(new[] { (0f, 1f), (0.6f, 1f), (1f, 0f) }, u) * glint));
                }));
            }
        }

        var flecks = new List<WispAt>();
        for (var index2 = 0; index2 < 60; index2++)
        {
            var rng = new Random(8700 + index2);
            // They arrive one after another over the opening of the reveal.
            var delay = 0.1f + (1.2f * (index2 + U(rng, 0f, 0.9f)) / 60f);
            var life = U(rng, 0.45f, 0.7f);
            var angle = Mathf.DegToRad((index2 * 137.5f) + U(rng, -25f, 25f));
            // The square root spreads them evenly over the disc.
            var r = 18f + (190f * MathF.Sqrt(U(rng, 0.02f, 1f)));
            // A small drift each, so they do not flutter where they formed but melt from it.
            var driftX = U(rng, -10f, 10f);
            var driftY = U(rng, -20f, -8f);
            // Alternating turn signs by parity keep neighbouring flecks turning opposite ways.
            var turn = U(rng, 120f, 300f) * (index2 % 2 == 1 ? 1 : -1);
            var angle0 = U(rng, 0f, 360f);
            var tex = assets.GetSprite($"fx.p.magic.{1 + (index2 % 5)}");

            flecks.Add(new WispAt(t =>
            {
                var age = t - delay;
                if (age < 0f || age >= life)
                {
                    return null;
                }
                var u = age / life;
                // Squashed below the centre, so most of them gather above it.
                var sine = MathF.Sin(angle);
                var position = centre + new Vector2(
                    (r * MathF.Cos(angle)) + (driftX * age), (r * (sine > 0 ? sine * 0.35f : sine)) + (driftY * age));
                var grow = Lerp(1.1f, 2f, u);
                return new Wisp(
                    tex,
                    position,
                    new Vector2(grow, grow),
                    angle0 + (turn * age * (1f - (0.25f * u))),
                    Tint(Colors.White, Ramp(new[] { (0f, 0f), (0.15f, 1f), (0.6f, 1f), (1f, 0f) }, u)));
            }));
        }

        var specks = new List<WispAt>();
        for (var slot = 0; slot < 8; slot++)
        {
            var rng = new Random(8900 + slot);
            // Births spread from 0.35 to just under 1.0. With lives up to 1, the specks are gone
            // by 2.0.
            var born = 0.35f + (0.65f * (slot + U(rng, 0f, 0.9f)) / 8f);
            var life = U(rng, 0.8f, 1f);
            var radius = U(rng, 28f, 56f);
            // The orbit sense alternates by slot, and spin takes turn's sign, so each speck turns
            // the way it circles.
            var turn = U(rng, 1.6f, 2.4f) * (slot % 2 == 1 ? 1 : -1);
            var baseAngle = Mathf.DegToRad((slot * 137.5f) + U(rng, -20f, 20f));
            var spin = U(rng, 90f, 200f) * (turn > 0 ? 1 : -1);
            var angle0 = U(rng, 0f, 360f);
            var tex = assets.GetSprite($"fx.p.magic.{1 + ((slot * 2) % 5)}");

            specks.Add(new WispAt(t =>
            {
                var age = t - born;
                if (age < 0f || age >= life)
                {
                    return null;
                }
                var u = age / life;
                var angle = baseAngle + (turn * age);
                var position = centre + new Vector2(
                    radius * MathF.Cos(angle), (radius * 0.7f * MathF.Sin(angle)) - (4f * age));
                var grow = Lerp(1.2f, 1.8f, u);
                return new Wisp(
                    tex,
                    position,
                    new Vector2(grow, grow),
                    angle0 + (spin * age),
                    Tint(Colors.White, Ramp(new[] { (0f, 0f), (0.2f, 0.9f), (0.65f, 0.9f), (1f, 0f) }, u)));
            }));
        }

        // Outer smoke first, then the under flames, the inner smoke, the over flames and the
        // sparkle; each smoke layer draws outermost first.
        var parts = overText.OrderByDescending(w => w.Reach).Select(w => w.Part)
            .Concat(beneathFire)
            .Concat(beneathText.OrderByDescending(w => w.Reach).Select(w => w.Part))
            .Concat(overFire)
            .Concat(embers)
            .Concat(flecks)
            .Concat(specks)
            .ToList();

        // 2.2 covers the longest piece, smoke at a 0.06 delay plus a 2.0 life. Ember lives reach
        // 2.0 from births near 0, and second-kind embers end by 0.6 + 1.4.
        return (parts, RevealLength);
    }
}
