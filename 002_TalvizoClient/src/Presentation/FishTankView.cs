using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Fish swimming in tanks. Glass is a background tile and collision lives in
/// the block. This node draws each tank's water, grass and bubbles, and
/// animates the fish the server says are inside it.
///
/// A tank is found, not declared. Glass closed around a fishport makes one,
/// and it is found by flooding the glass outward from each port.
/// </summary>
public partial class FishTankView : Node2D
{
    /// <summary>The background tile tanks are built of.</summary>
    public const string Glass = "bg.fish_tank";

    /// <summary>
    /// No flood fill reads past this many tiles.
    /// </summary>
    private const int MeasureCap = 512;

    private readonly RandomNumberGenerator _rng = new();
    private readonly Dictionary<TileCoord, IReadOnlyList<WireFish>> _ports = new();
    private readonly List<Tank> _tanks = new();
    private AssetRegistry _assets = null!;
    private ItemCatalog _items = null!;
    private FishSizes _sizes = FishSizes.None;
    private Func<TileCoord, string?> _background = _ => null;
    private Func<TileCoord, string?> _foreground = _ => null;
    private Func<TileCoord, bool> _inside = _ => false;
    private bool _dirty = true;
    private double _time;

    /// <summary>
    /// Every fishport we know of, whether or not the server has reported on
    /// it. <see cref="FindPorts"/> adds these to the reported ones.
    /// </summary>
    private readonly HashSet<TileCoord> _knownPorts = new();

    private const int Frame = 3;

    private const int SandHeight = 5;

    public int TanksFilled => _tanks.Count;

    public int FishSwimming => _tanks.Sum(t => t.Fish.Count);

    /// <summary>
    /// The tank, found and painted.
    /// </summary>
    /// <param name="Tiles">The glass tiles the tank is made of.</param>
    /// <param name="Box">Where the fish swim, in pixels from the level's origin, inset from
    /// the glass so a fish is never drawn overlapping it.</param>
    /// <param name="Fish">The fish swimming in it.</param>
    /// <param name="Water">Its painted water, grass and bubbles.</param>
    private sealed record Tank(
        List<TileCoord> Tiles,
        Rect2 Box,
        List<Swimmer> Fish,
        Water Water);

    private sealed class Swimmer
    {
        public Vector2 At;
        public Vector2 Target;
        public float Pace;
        public float Rest;
        public bool Left;
        public bool Placed;

        public Swimmer(string sprite0, string sprite1, Vector2 size, float seed, float speed)
        {
            Sprite0 = sprite0;
            Sprite1 = sprite1;
            Size = size;
            Seed = seed;
            Speed = speed;
        }

        public string Sprite0 { get; }
        public string Sprite1 { get; }
        public Vector2 Size { get; }
        public float Seed { get; }
        public float Speed { get; }
    }

    // ------------------------------------------------------------------
    // The palettes.
    // ------------------------------------------------------------------

    private static readonly Color[] Teal = Ramp(6,
        "12262c", "1e3e46", "2e5a62", "4a8088", "7cb2b8", "b4dcdc");

    private static readonly Color[] SandRamp = Ramp(4,
        "8a7448", "b8a06a", "d8c28c", "ecdcaa");

    private static readonly Color WaterTop = Color.FromHtml("58a4dc");
    private static readonly Color WaterDeep = Color.FromHtml("143462");

    private static readonly int[,] Bayer =
    {
        { 0, 8, 2, 10 },
        { 12, 4, 14, 6 },
        { 3, 11, 1, 9 },
        { 15, 7, 13, 5 },
    };

    /// <summary>Three ramps, so the bed isn't one colour.</summary>
    private static readonly Color[][] GrassShades =
    {
        new[] { Color.FromHtml("1f5a2c"), Color.FromHtml("2e7a3a"), Color.FromHtml("4a9a44"), Color.FromHtml("7ac85a") },
        new[] { Color.FromHtml("245e34"), Color.FromHtml("3a8a40"), Color.FromHtml("5aae4c"), Color.FromHtml("8ed66a") },
        new[] { Color.FromHtml("1a4e30"), Color.FromHtml("2a6e46"), Color.FromHtml("3e8e56"), Color.FromHtml("6abc78") },
    };

    /// <summary>One tank's painted water, placed in pixels from the level's origin
    /// so it drops in as one texture. The grass and bubbles are kept as
    /// structure rather than pixels, because they move every frame.</summary>
    /// <param name="Texture">The painted water.</param>
    /// <param name="Origin">Where the texture sits.</param>
    /// <param name="Bubbles">Streams of rising bubbles.</param>
    /// <param name="Wet">The pixels under water; grass and bubbles are clipped to them.</param>
    /// <param name="Grass">The blades growing from the bed.</param>
    private sealed record Water(
        ImageTexture Texture,
        Vector2 Origin,
        List<Stream> Bubbles,
        HashSet<Vector2I> Wet,
        List<Blade> Grass);

    /// <summary>An air stream: bubbles rising a column, wrapping back to the
    /// bottom once they reach the top. <see cref="Phase"/> puts some of them
    /// already mid-rise from the start, rather than all at the floor.</summary>
    private readonly record struct Stream(int X, int Bottom, int Top, float Speed, float Phase);

    private readonly record struct Blade(int X, int Floor, int Length, float Phase, int Shade);

    public IReadOnlyList<WireFish> FishAt(TileCoord port)
        => _ports.GetValueOrDefault(port) ?? Array.Empty<WireFish>();

    public void Initialize(AssetRegistry assets, ItemCatalog items, FishSizes sizes,
        Func<TileCoord, string?> background, Func<TileCoord, string?> foreground,
        Func<TileCoord, bool> inside)
    {
        _assets = assets;
        _items = items;
        _sizes = sizes;
        _background = background;
        _foreground = foreground;
        _inside = inside;
        _dirty = true;
    }

    /// <summary>
    /// <c>TankShown</c> says which fish a port holds. An empty list clears the
    /// port, so removing the last fish from a port unpaints its tank.
    /// </summary>
    public void Show(TankShown shown)
    {
        // The report's coordinates are truncated to whole tiles before use as the key.
        var port = new TileCoord((int)shown.X, (int)shown.Y);
        if (shown.Fish.Count == 0) _ports.Remove(port);
        else _ports[port] = shown.Fish;   // replaces the whole list, never extends it
        _dirty = true;
    }

    public void TilesChanged() => _dirty = true;

    /// <summary>
    /// Every report belongs to one world, so a second connection without this
    /// would keep the first one's fish swimming.
    /// </summary>
    public void Clear()
    {
        _ports.Clear();
        _tanks.Clear();
        _dirty = true;
        QueueRedraw();
    }

    private bool IsGlass(TileCoord t) => _inside(t) && _background(t) == Glass;

    private bool IsPort(TileCoord t)
    {
        var def = _items?.Get(_foreground(t));
        return def is { Fishport: true };
    }

    // ------------------------------------------------------------------
    // Which tiles make the tank, and which fish swim in it.
    // ------------------------------------------------------------------

    private void Measure()
    {
        _dirty = false;
        _tanks.Clear();
        var seen = new HashSet<TileCoord>();
        foreach (var seed in FindPorts())
        {
            if (seen.Contains(seed)) continue;
            if (!IsGlass(seed)) continue;   // a port not in glass isn't anything

            // Flood fill by glass, capped. The cap is not a limit on tank size —
            // it's a limit on how long this can take.
            var tiles = new List<TileCoord> { seed };
            var visited = new HashSet<TileCoord> { seed };
            var queue = new Queue<TileCoord>();
            queue.Enqueue(seed);
            // The cap is checked both here and per neighbour, so visited never exceeds MeasureCap;
            // a tank bigger than that is measured from its first 512 tiles only.
            while (queue.Count > 0 && visited.Count < MeasureCap)
            {
                var t = queue.Dequeue();
                foreach (var n in new[]
                    {
                        new TileCoord(t.X + 1, t.Y), new TileCoord(t.X - 1, t.Y),
                        new TileCoord(t.X, t.Y + 1), new TileCoord(t.X, t.Y - 1),
                    })
                {
                    if (visited.Count >= MeasureCap) break;
                    if (visited.Contains(n) || !IsGlass(n)) continue;
                    visited.Add(n);
                    tiles.Add(n);
                    queue.Enqueue(n);
                }
            }
            // Every tile of this fill is marked seen, so a second port in the same glass joins
            // this tank instead of building another.
            seen.UnionWith(visited);

            // The fill always holds at least the seed tile, so a rectangle is assumed to exist;
            // the box is in tiles, and each tile is 32 pixels.
            var (bx, by, bw, bh) = TankShape.LargestRectangle(tiles)!.Value;
            var first = bx;
            var last = bx + bw - 1;
            var lastY = by + bh - 1;
            // The swim area insets from the glass so nothing is drawn half-over it.
            var box = new Rect2(first * 32 + 3 + 1, by * 32 + 3 + 7,
                (last - first + 1) * 32 - 8,
                (lastY - by + 1) * 32 - 10 - 9);   // nothing swims in the sand

            // Ports in a stable order, so each fish keeps its seed between measures.
            var fish = new List<Swimmer>();
            // Only ports inside this fill's glass give fish to this tank; a reported port with no
            // glass around it adds none anywhere.
            foreach (var t in visited.Where(_ports.ContainsKey)
                                     .OrderBy(p => p.Y).ThenBy(p => p.X))
            {
                var list = _ports[t];
                for (var i = 0; i < list.Count; i++)
                {
                    var f = list[i];
                    var bucket = _sizes.Bucket(f.ItemId, (int)f.Weight);
                    // The "fish." prefix is stripped so sprite names read "swim.<id>.<bucket>.0",
                    // and the two frames share one bucket.
                    var id = f.ItemId.StartsWith("fish.") ? f.ItemId[5..] : f.ItemId;
                    // the size this fish is at; an unknown one is drawn as a small fish.
                    var fsize = _sizes.Of(f.ItemId, (int)f.Weight);
                    var size = fsize is null
                        ? new Vector2(16, 8)
                        : new Vector2(fsize.Length, fsize.Height);
                    // stroke length per second, set by size: big fish are slow.
                    var speed = Mathf.Clamp(14f / Mathf.Sqrt(size.X), 0.25f, 2.2f);
                    fish.Add(new Swimmer(
                        $"swim.{id}.{bucket}.0", $"swim.{id}.{bucket}.1",
                        size, Hash(t, i), speed));
                }
            }
            _tanks.Add(new Tank(tiles, box, fish, PaintWater(tiles)));
        }
        QueueRedraw();
    }

    /// <summary>Every tile that holds a fishport: those the server reported on,
    /// and those we know of otherwise.</summary>
    private IEnumerable<TileCoord> FindPorts()
    {
        // A reported port only counts while the foreground still holds a fishport item there, so a
        // broken port stops seeding a tank.
        var found = new HashSet<TileCoord>(_ports.Keys.Where(IsPort));
        foreach (var port in _knownPorts)
            if (IsPort(port)) found.Add(port);
        return found;
    }

    /// <summary>Remember where a fishport is — or forget it, when one is broken.</summary>
    public void PortTile(TileCoord tile, bool present)
    {
        // Add and Remove report whether the set changed, so a repeat notice does not trigger a
        // fresh measure.
        if (present ? _knownPorts.Add(tile) : _knownPorts.Remove(tile)) _dirty = true;
    }

    /// <summary>A stable 0..1 from a tile and an index, so a fish keeps its
    /// stroke and its lean while the tank stays the same tank.</summary>
    private static float Hash(TileCoord p, int i)
    {
        // Seeds depend only on the port tile and the fish's index in its list, so re-measuring
        // without changes gives each fish the same seed.
        var h = p.X * 73856093 ^ p.Y * 19349663 ^ i * 83492791;
        h ^= h >>> 13;
        h *= 0x5bd1e995;
        // The cast to uint keeps the remainder non-negative after the multiply overflows, so the
        // result stays in 0..0.9999.
        return ((uint)h % 10000) / 10000f;
    }

    public override void _Process(double delta)
    {
        // Measuring runs here rather than in Show or PortTile, so many changes in one frame cost
        // one measure.
        if (_dirty) Measure();
        _time += delta;
        // The server moves no fish; each one wanders on its own here.
        foreach (var tank in _tanks)
            foreach (var f in tank.Fish)
                Swim(f, tank.Box, (float)delta);
        // Redraw every frame while any tank exists, since fish, grass and bubbles all move with
        // time.
        if (_tanks.Count > 0) QueueRedraw();
    }

    private Vector2 SpotIn(Rect2 box, Vector2 size)
    {
        // Half the fish is clamped to half the box, so a fish larger than its box is placed at the
        // centre instead of getting an inverted range.
        var half = new Vector2(Mathf.Min(size.X / 2, box.Size.X / 2), Mathf.Min(size.Y / 2, box.Size.Y / 2));
        return new Vector2(
            _rng.RandfRange(box.Position.X + half.X, box.End.X - half.X),
            _rng.RandfRange(box.Position.Y + half.Y, box.End.Y - half.Y));
    }

    /// <summary>
    /// One fish's wander: stroke, sometimes pause, stroke on. The step never
    /// overshoots because it ends on the target.
    /// </summary>
    private void Swim(Swimmer f, Rect2 box, float delta)
    {
        // Placement waits for the first Swim because the box is only known here; fresh Swimmers
        // come from each measure, so fish are placed anew after every measure.
        if (!f.Placed)
        {
            // Random from the first frame, so no two fish start as copies.
            f.At = SpotIn(box, f.Size);
            f.Target = SpotIn(box, f.Size);
            f.Pace = f.Speed * _rng.RandfRange(7f, 13f);
            f.Placed = true;
        }

        if (f.Rest > 0f)
        {
            f.Rest -= delta;
            return;
        }

        var to = f.Target - f.At;
        var step = f.Pace * delta;
        // Landing exactly on the target when the step would pass it keeps the fish inside the box.
        if (to.Length() <= step)
        {
            f.At = f.Target;
            // The pause is a chance once a target is reached.
            if (_rng.Randf() < 0.35f)
                f.Rest = _rng.RandfRange(0.6f, 3f);
            f.Target = SpotIn(box, f.Size);
            f.Pace = f.Speed * _rng.RandfRange(7f, 13f);
            // Returning here leaves Left unchanged on the arrival frame; the next frame faces the
            // fish toward the new target.
            return;
        }
        else
        {
            f.At += to / to.Length() * step;
        }
        // Below half a pixel of horizontal travel the facing is kept, so a fish moving mostly up
        // or down doesn't flicker its direction.
        if (Mathf.Abs(to.X) > 0.5f) f.Left = to.X < 0;
    }

    public override void _Draw()
    {
        var t = (float)_time;
        // Tanks whose painted water lies outside the visible world rectangle are skipped, fish
        // included.
        var view = GetCanvasTransform().AffineInverse() * GetViewportRect();
        foreach (var tank in _tanks)
        {
            if (!view.Intersects(new Rect2(tank.Water.Origin, tank.Water.Texture.GetSize()))) continue;
            DrawTexture(tank.Water.Texture, tank.Water.Origin);
            DrawGrass(tank.Water, t);
            DrawBubbles(tank.Water, t);
            foreach (var f in tank.Fish)
            {
                var x = f.At.X;
                var y = f.At.Y + Mathf.Sin(t * 1.3f + f.Seed * Mathf.Tau) * 0.6f;
                var left = f.Left;

                // Slow beats at rest, faster the quicker the fish. Offset by this
                // fish's seed, or every fish in the tank beats in step.
                var rate = f.Rest > 0 ? 0.6f : 1.2f + f.Speed;
                // Adding Seed*2 shifts each fish up to two beats out of phase; the integer part
                // picks frame 0 or 1.
                var frame = ((int)(t * rate + f.Seed * 2)) % 2 == 0 ? f.Sprite0 : f.Sprite1;
                var sprite = _assets.GetSprite(frame);

                var size = sprite.GetSize();
                var pos = new Vector2(Mathf.Round(x - size.X / 2), Mathf.Round(y - size.Y / 2));
                // flipped in place: the origin moves to the right edge, or facing
                // left would shift the fish back by its whole width.
                DrawSetTransform(left ? new Vector2(pos.X + size.X, pos.Y) : pos, 0,
                    left ? new Vector2(-1, 1) : Vector2.One);
                DrawTexture(sprite, Vector2.Zero);
                // The transform is reset so the next fish and the following tank draw in
                // untransformed space.
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
    }

    // ------------------------------------------------------------------
    // Painting helpers.
    // ------------------------------------------------------------------

    /// <summary>Build a ramp that travels from its first to its last stop.</summary>
    private static Color[] Ramp(int n, params string[] stops)
    {
        var cols = stops.Select(s => Color.FromHtml(s)).ToArray();
        var ramp = new Color[n];
        for (var i = 0; i < n; i++)
        {
            // Example: n=6 over 6 stops gives f = i, stepping exactly through each stop; seg is
            // capped so the last entry lerps from stop n-2 at factor 1.
            var f = i / (float)(n - 1) * (cols.Length - 1);
            var seg = Mathf.Min((int)f, cols.Length - 2);
            ramp[i] = cols[seg].Lerp(cols[seg + 1], f - seg);
        }
        return ramp;
    }

    /// <summary>Ordered dither: the 4×4 Bayer threshold at a pixel, between 0 and 1.</summary>
    private static float Dither(int x, int y) => (Bayer[((y % 4) + 4) % 4, ((x % 4) + 4) % 4] + 0.5f) / 16f;

    /// <summary>Value noise, smooth over continuous x and y.</summary>
    private static float Noise(float x, float y, int seed)
    {
        float H(long ix, long iy)
        {
            // Masking to 32 bits keeps the integer hash within range of long multiplication in the
            // next step.
            long k = ix * 374761393 + iy * 668265263 + seed * 2147483647L;
            k &= 0xFFFFFFFF;
            long kk = ((k ^ (k >> 13)) * 1274126177) & 0xFFFFFFFF;
            return (((kk ^ (kk >> 16)) & 65535) / 65535f);
        }
        var ix = (long)Mathf.Floor(x);
        var iy = (long)Mathf.Floor(y);
        var fx = x - ix;
        var fy = y - iy;
        // Smoothstep on the fractions makes the blend ease in and out, so the noise has no creases
        // at cell edges.
        var sx = fx * fx * (3 - 2 * fx);
        var sy = fy * fy * (3 - 2 * fy);
        var v00 = H(ix, iy);
        var v10 = H(ix + 1, iy);
        var v01 = H(ix, iy + 1);
        var v11 = H(ix + 1, iy + 1);
        var a = v00 + (v10 - v00) * sx;
        var b = v01 + (v11 - v01) * sx;
        return a + (b - a) * sy;
    }

    /// <summary>
    /// Every pixel whose centre lies within <paramref name="r"/> of a centre.
    /// </summary>
    private static IEnumerable<Vector2I> Disc(float cx, float cy, float r)
    {
        // The loop starts one pixel below the floor so pixels at the very edge are tested too; the
        // centre test decides membership.
        for (var y = (int)Mathf.Floor(cy - r) - 1; y <= (int)Mathf.Ceil(cy + r); y++)
            for (var x = (int)Mathf.Floor(cx - r) - 1; x <= (int)Mathf.Ceil(cx + r); x++)
                if ((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy) <= r * r)
                    yield return new Vector2I(x, y);
    }

    /// <summary>
    /// Paints the tank over its tiles' bounding box: the glass frame on every open side, the
    /// water darkening with depth in dithered steps, and the sand on the bottom, with grass
    /// along the sand and a stream of bubbles from every other bottom tile.
    /// </summary>
    private Water PaintWater(List<TileCoord> tiles)
    {
        var glass = tiles.ToHashSet();
        int minX = tiles.Min(t => t.X), minY = tiles.Min(t => t.Y);
        int width = (tiles.Max(t => t.X) - minX + 1) * 32, height = (tiles.Max(t => t.Y) - minY + 1) * 32;
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        var wet = new HashSet<Vector2I>();
        var bubbles = new List<Stream>();
        var grass = new List<Blade>();
        foreach (var tile in tiles)
        {
            bool Open(int dx, int dy) => !glass.Contains(new TileCoord(tile.X + dx, tile.Y + dy));
            var (left, right, top, bottom) = (Open(-1, 0), Open(1, 0), Open(0, -1), Open(0, 1));
            int ox = (tile.X - minX) * 32, oy = (tile.Y - minY) * 32;
            for (var ly = 0; ly < 32; ly++)
                for (var lx = 0; lx < 32; lx++)
                {
                    int px = ox + lx, py = oy + ly;
                    // How far the pixel is from the nearest open side: the frame is the first three.
                    var edge = Math.Min(Math.Min(left ? lx : 32, right ? 31 - lx : 32), Math.Min(top ? ly : 32, bottom ? 31 - ly : 32));
                    Color colour;
                    if (edge < Frame) colour = Teal[1 + edge * 2];
                    else if (bottom && 31 - ly < Frame + SandHeight)
                        colour = SandRamp[Mathf.Clamp((int)(Noise(px / 3f, py / 2f, 3) * 4f + Dither(px, py) - 0.5f), 0, 3)];
                    else
                    {
                        var depth = (float)py / height + (Noise(px / 12f, py / 6f, 7) - 0.5f) * 0.15f;
                        colour = WaterTop.Lerp(WaterDeep, Mathf.Clamp(Mathf.Floor(depth * 4f + Dither(px, py)), 0f, 4f) / 4f);
                        wet.Add(new Vector2I(px, py));
                    }
                    image.SetPixel(px, py, colour);
                }
            if (!bottom) continue;
            // The last row of water above the sand.
            var bed = oy + 31 - Frame - SandHeight;
            for (var x = ox + 2; x < ox + 30; x += 4)
            {
                var n = Noise(x * 0.37f, tile.Y, 11);
                grass.Add(new Blade(x + (int)(n * 3), bed, 6 + (int)(n * 14), n * Mathf.Tau, (int)(n * 3) % 3));
            }
            if ((tile.X - minX) % 2 != 0) continue;
            var up = tile.Y;
            while (glass.Contains(new TileCoord(tile.X, up - 1))) up--;
            var s = Noise(tile.X * 0.71f, tile.Y, 5);
            bubbles.Add(new Stream(ox + 8 + (int)(s * 16), bed - 1, (up - minY) * 32 + Frame, 10f + s * 8f, s));
        }
        return new Water(ImageTexture.CreateFromImage(image), new Vector2(minX * 32, minY * 32), bubbles, wet, grass);
    }

    /// <summary>
    /// The grass, a pixel at a time from the root up. The sway grows toward the
    /// tip, and a blade stops where it leaves the water.
    /// </summary>
    private void DrawGrass(Water water, float t)
    {
        foreach (var blade in water.Grass)
        {
            var shades = GrassShades[blade.Shade];
            for (var i = 0; i < blade.Length; i++)
            {
                // u runs from 0 at the root toward 1 at the tip, so the u*u sway term leaves the
                // root fixed.
                var u = i / (float)blade.Length;
                var sway = Mathf.Sin(t * 0.9f + blade.Phase + i * 0.18f) * 2.2f * u * u
                           + Mathf.Sin(i * 0.3f + blade.Phase) * 0.8f * u;
                var at = new Vector2I(blade.X + (int)Mathf.Round(sway), blade.Floor - i);
                // The blade stops at the first dry pixel rather than skipping it, so no detached
                // pieces show above the water.
                if (!water.Wet.Contains(at)) break;
                // u*3.2 reaches shade 3 only at the top fifth of the blade; the clamp guards the
                // index.
                var colour = shades[Mathf.Clamp((int)(u * 3.2f), 0, 3)];
                DrawRect(new Rect2(water.Origin + new Vector2(at.X, at.Y), Vector2.One), colour);
                // a leaf every few pixels, alternating sides
                if (i % 5 == 3 && i < blade.Length - 2)
                {
                    var leaf = new Vector2I(at.X + (i / 5 % 2 == 0 ? 1 : -1), at.Y);
                    if (water.Wet.Contains(leaf))
                        DrawRect(new Rect2(water.Origin + new Vector2(leaf.X, leaf.Y), Vector2.One), shades[3]);
                }
            }
        }
    }

    /// <summary>
    /// Three bubbles per stream, a third of a rise apart, wobbling as they go,
    /// each with a white glint.
    /// </summary>
    private void DrawBubbles(Water water, float t)
    {
        var bubble = Color.FromHtml("bfe6fa");
        foreach (var stream in water.Bubbles)
        {
            // A stream whose bottom equals its top would divide by zero below.
            float rise = stream.Bottom - stream.Top;
            for (var i = 0; i < 3; i++)
            {
                // Adding i/3 spaces the three bubbles evenly; the modulo wraps each back to the
                // bottom after it reaches the top.
                var along = (t * stream.Speed / rise + stream.Phase + i / 3f) % 1f;
                var y = stream.Bottom - along * rise;
                var x = stream.X + i % 2 + Mathf.Round(Mathf.Sin(t * 1.8f + i * 1.7f + stream.Phase * 6f) * 0.6f);
                // Odd bubbles are smaller and sit one pixel to the right, so a stream doesn't read
                // as a straight line of equal dots.
                var r = i % 2 == 1 ? 1f : 1.6f;
                foreach (var p in Disc(x, y, r))
                    if (water.Wet.Contains(p))
                        DrawRect(new Rect2(water.Origin + new Vector2(p.X, p.Y), Vector2.One), bubble);
                var glint = new Vector2I((int)x - (r > 1.2f ? 1 : 0), (int)y - 1);
                if (water.Wet.Contains(glint))
                    DrawRect(new Rect2(water.Origin + new Vector2(glint.X, glint.Y), Vector2.One), Colors.White);
            }
        }
    }
}
