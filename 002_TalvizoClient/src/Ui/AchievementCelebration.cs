using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;

namespace Talvizo.Client.Ui;

/// <summary>Queues up achievements and announces each one by its tier: Bronze,
/// Silver and Gold drop in as a banner from the top of the screen, growing
/// brighter up the ladder, while Legendary owns the whole screen - the dim
/// falls, a starburst blooms, and the name is typed out letter by letter.
/// The timers keep running while the game is paused.</summary>
public partial class AchievementCelebration : Control
{
    /// <summary>How many achievements have been announced; tests count this
    /// rather than scraping the scene tree.</summary>
    public int Shown { get; private set; }
    /// <summary>The tier of the last one shown, for the same reason.</summary>
    public AchievementTier? LastTier { get; private set; }
    /// <summary>True while anything is queued or on screen - callers can hold
    /// off screenshots or further toasts behind it.</summary>
    public bool Busy => _playing || _queue.Count > 0;

    bool _playing;
    private readonly Queue<Achievement> _queue = [];

    /// <summary>The sound cue to play for an announcement, named after its
    /// tier, or the secret cue for a hidden one.</summary>
    public event Action<string>? SoundWanted;

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks pass through the full-window overlay to the game
        // underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Cover the whole window.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>Draws an achievement's medal art, or null when there is none.</summary>
    public Func<Achievement, Texture2D?>? MedalArt { get; set; }

    public void Celebrate(Achievement a)
    {
        _queue.Enqueue(a);
        // When an announcement is already playing, the new achievement only waits in the queue;
        // the running timer chain picks it up.
        if (!_playing) Next();
    }

    void Next()
    {
        // Clearing _playing here, once the queue is empty, is what lets the next Celebrate start
        // playback again. Busy reads this flag.
        if (_queue.Count == 0) { _playing = false; return; }
        _playing = true;
        var a = _queue.Dequeue();
        Shown++;
        LastTier = a.Tier;
        // Secret ones get their own cue.
        SoundWanted?.Invoke(a.Hidden ? "ach_secret" : a.Tier switch
        {
            AchievementTier.Silver => "ach_silver",
            AchievementTier.Gold => "ach_gold",
            AchievementTier.Legendary => "ach_legend",
            _ => "ach_bronze",
        });
        // Bronze, Silver and Gold share the banner; Legendary takes the
        // whole stage.
        float hold = a.Tier == AchievementTier.Legendary
            ? Legendary(a) : Banner(a);
        // The next announcement waits on this timer rather than on the tweens, so the returned
        // hold must cover the whole animation or two announcements overlap on screen.
        // processAlways keeps the queue moving while the tree is paused.
        GetTree().CreateTimer(hold, processAlways: true)
            .Timeout += Next;
    }

    static Label Text(string text, int size, Color colour, int outline = 4)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", colour);
        l.AddThemeColorOverride("font_outline_color", new Color(0.06f, 0.05f, 0.1f));
        l.AddThemeConstantOverride("outline_size", outline);
        return l;
    }

    static string Reward(Achievement a)
    {
        string laurels = a.Laurels > 0
            ? $"+{a.Laurels} Laurel{(a.Laurels == 1 ? "" : "s")}" : "";
        // An achievement with no laurels and no title gives an empty string, which shows as an
        // empty reward line.
        return laurels + (a.Title != null ? "   ·   Title: " + a.Title : "");
    }

    /// Bronze, Silver and Gold: a banner slides down from the top, hangs a
    /// while, and slides away. The card wears the medal's own colours; Gold's
    /// trim is thicker, its medal and name larger, and it hangs longest.
    /// None of them interrupts play.
    float Banner(Achievement a)
    {
        var view = GetViewportRect().Size;
        bool gold = a.Tier == AchievementTier.Gold;
        var (hi, mid, _) = MedalIcon.Colours(a.Tier);

        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var box = UiTheme.Box(new Color(0.07f, 0.07f, 0.12f, 0.94f), mid,
            gold ? 3 : 2, 14, 8);
        panel.AddThemeStyleboxOverride("panel", box);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 12);
        var medal = new MedalIcon
        {
            Tier = a.Tier, Secret = a.Hidden, Art = MedalArt?.Invoke(a),
            TextureFilter = TextureFilterEnum.Nearest,
            CustomMinimumSize = new Vector2(gold ? 80 : 60, gold ? 80 : 60),
        };
        row.AddChild(medal);

        var text = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 0);
        var head = Text(a.Hidden ? "Secret achievement!" : "Achievement unlocked!",
            12, hi, 3);
        head.HorizontalAlignment = HorizontalAlignment.Left;
        var name = Text(a.Hidden ? "???" : a.Name,
            gold ? 24 : 19, Colors.White, 5);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        var reward = Text(Reward(a), 12, new Color(0.62f, 1, 0.6f), 3);
        reward.HorizontalAlignment = HorizontalAlignment.Left;
        text.AddChild(head); text.AddChild(name); text.AddChild(reward);
        row.AddChild(text);

        panel.AddChild(row);
        AddChild(panel);
        // The panel is added and resized before it is measured, so the combined minimum size
        // reflects its laid-out children.
        panel.ResetSize();

        var size = panel.GetCombinedMinimumSize();
        float x = Mathf.Round((view.X - size.X) / 2);
        // The panel starts fully above the window (its height plus 10 px) and slides down to y =
        // 14. The pivot at its centre keeps the secret fold centred on the card.
        panel.Position = new Vector2(x, -size.Y - 10);
        panel.PivotOffset = size / 2;

        // In, hang, out.
        var t = panel.CreateTween();
        t.TweenProperty(panel, "position:y", 14f, 0.35f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        // A secret reveals itself mid-banner: the card folds shut, the real
        // name goes in, and it opens again to hang on the revealed name.
        if (a.Hidden)
        {
            t.TweenInterval(0.5);
            t.TweenProperty(panel, "scale:x", 0f, 0.14f);
            // The text and medal are swapped while the scale is at 0, so the change is never
            // visible.
            t.TweenCallback(Callable.From(() =>
            {
                name.Text = a.Name;
                head.Text = "Secret achievement unlocked!";
                medal.Secret = false;
                medal.QueueRedraw();
            }));
            t.TweenProperty(panel, "scale:x", 1f, 0.14f);
        }

        t.TweenInterval(gold ? 3.6f : 3f);
        t.TweenProperty(panel, "position:y", -size.Y - 10, 0.3f).SetEase(Tween.EaseType.In);
        t.TweenCallback(Callable.From(panel.QueueFree));

        // A sparkle behind the card for every tier, a bigger one from Silver
        // up, along with a band of light across the plate; Gold adds a ring
        // that breathes outward once and a fall of confetti.
        var center = new Vector2(view.X / 2, 14 + size.Y / 2);
        Sparkles(center, size.X * 0.45f, hi, a.Tier >= AchievementTier.Silver ? 26 : 12, 0.35f);
        if (a.Tier >= AchievementTier.Silver)
            Shine(panel, size);
        if (gold)
        {
            Ring(center, mid);
            Confetti(view);
        }

        // These holds track the banner tweens: 0.35 s in, 3 s hang (3.6 s for Gold), 0.3 s out
        // gives 3.65 s, or 4.25 s for Gold. A secret adds 0.5 + 0.14 + 0.14 = 0.78 s, giving 4.43
        // s, just past the 4.4 s returned, so its slide-out can briefly overlap the next banner.
        return a.Tier == AchievementTier.Gold ? 4.6f
            : a.Hidden ? 4.4f : 3.8f;
    }

    /// As the plate lands: a bright band sweeps along it, rests, and sweeps
    /// once more. The plate clips, so the band stays inside the card however
    /// far it travels.
    void Shine(Control panel, Vector2 size)
    {
        var band = new ColorRect
        {
            Color = new Color(1, 1, 1, 0.28f),
            Size = new Vector2(14, size.Y + 8),
            Position = new Vector2(-30, -4),
            MouseFilter = MouseFilterEnum.Ignore,
            Rotation = 0.35f,
        };
        // Without clipping, the tilted band would draw outside the card as it sweeps from -30 to
        // size.X + 30.
        panel.ClipContents = true;
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddChild(holder);
        holder.AddChild(band);
        var t = band.CreateTween();
        t.TweenInterval(0.45f);
        t.TweenProperty(band, "position:x", size.X + 30, 0.5);
        // A rest between the two sweeps.
        t.TweenInterval(1.3f);
        // A zero-length tween snaps the band back to its start for the second sweep.
        t.TweenProperty(band, "position:x", -30f, 0);
        t.TweenProperty(band, "position:x", size.X + 30, 0.5);
        t.TweenCallback(Callable.From(band.QueueFree));
    }

    /// A one-shot puff of sparkles in the tier's colour, set off after a delay.
    void Sparkles(Vector2 at, float halfWidth, Color colour, int amount,
        float delay)
    {
        var gradient = new Gradient();
        gradient.Colors = [Colors.White, new Color(1, 1, 1, 0)];
        gradient.Offsets = [0.5f, 1f];
        var p = new CpuParticles2D
        {
            Position = at, Emitting = false, OneShot = true, Amount = amount,
            Lifetime = 1.0, Explosiveness = 0.85f,
            Direction = Vector2.Up, Spread = 180,
            Gravity = new Vector2(0, 90),
            InitialVelocityMin = 40, InitialVelocityMax = 130,
            ScaleAmountMin = 2f, ScaleAmountMax = 4f,
            Color = colour, ColorRamp = gradient,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(halfWidth, 10),
        };
        AddChild(p);
        // The emitter is kept off until the delay so the burst lines up with the banner landing.
        // It is freed 1.4 s later, which covers the 1 s lifetime.
        GetTree().CreateTimer(delay, processAlways: true)
            .Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.Emitting = true; };
        GetTree().CreateTimer(delay + 1.4, processAlways: true)
            .Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
    }

    /// A ring of light that swells once, fades and lets go.
    void Ring(Vector2 at, Color colour)
    {
        var ring = new Line2D
        {
            Width = 4f, DefaultColor = colour, Position = at, Closed = true,
        };
        for (int i = 0; i < 40; i++)
            ring.AddPoint(Vector2.FromAngle(i * Mathf.Tau / 40) * 10);
        AddChild(ring);
        var t = ring.CreateTween().SetParallel();
        t.TweenProperty(ring, "scale", new Vector2(18, 18), 0.9f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(ring, "modulate:a", 0f, 0.9f);
        t.TweenProperty(ring, "width", 0.4f, 0.9f);
        // Chain waits for all three parallel tweens to finish before freeing the ring.
        t.Chain().TweenCallback(Callable.From(ring.QueueFree));
    }

    /// A fall of bright squares across the top of the screen for Gold. It
    /// falls once and goes.
    void Confetti(Vector2 view)
    {
        var gradient = new Gradient();
        gradient.Colors = [
            new Color(1, 0.35f, 0.4f), new Color(1, 0.84f, 0.25f),
            new Color(0.45f, 0.95f, 0.5f), new Color(0.4f, 0.75f, 1),
            new Color(0.85f, 0.5f, 1f),
        ];
        gradient.Offsets = [0, 0.25f, 0.5f, 0.75f, 1];
        var p = new CpuParticles2D
        {
            Position = new Vector2(view.X / 2, -10), Emitting = true, OneShot = true,
            Amount = 160, Lifetime = 2.6, Explosiveness = 0.25f,
            Direction = Vector2.Down, Spread = 25,
            Gravity = new Vector2(0, 160),
            InitialVelocityMin = 60, InitialVelocityMax = 170,
            AngularVelocityMin = -400, AngularVelocityMax = 400,
            ScaleAmountMin = 3f, ScaleAmountMax = 5f,
            ColorInitialRamp = gradient,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(view.X / 2, 4),
        };
        AddChild(p);
        // The timer frees the emitter at 3.2 s, after the 2.6 s lifetime plus spawn spread.
        GetTree().CreateTimer(3.2, processAlways: true)
            .Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
    }

    /// Legendary: the whole screen dims, the medal pops in with a bounce and
    /// a sun of light behind it, the name is typed out one letter at a time,
    /// and fireworks go up across the dark.
    float Legendary(Achievement a)
    {
        var view = GetViewportRect().Size;
        var centre = new Vector2(view.X / 2, view.Y * 0.42f);
        var (hi, mid, lo) = MedalIcon.Colours(AchievementTier.Legendary);
        var gold = new Color(1f, 0.84f, 0.3f);
        var stage = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(stage);
        // The preset is applied after AddChild so the anchors resolve against this full-rect
        // control.
        stage.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // The dim and the rays fade in over a beat; the rest doesn't wait.
        var dim = new ColorRect { Color = new Color(0.02f, 0.01f, 0.06f, 0), MouseFilter = MouseFilterEnum.Ignore };
        stage.AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        dim.CreateTween().TweenProperty(dim, "color:a", 0.6f, 0.4f);

        var rays = new Rays { Position = centre, Colour = new Color(gold, 0.35f),
            Length = view.Length() * 0.6f };
        stage.AddChild(rays);
        // The rays fade in and turn a sixth of a circle over 3.6 s, in parallel.
        rays.Modulate = new Color(1, 1, 1, 0);
        var raysTween = rays.CreateTween().SetParallel();
        raysTween.TweenProperty(rays, "modulate:a", 1f, 0.5);
        raysTween.TweenProperty(rays, "rotation", Mathf.Pi / 3, 3.6f);

        var medal = new MedalIcon
        {
            Tier = AchievementTier.Legendary, Art = MedalArt?.Invoke(a),
            TextureFilter = TextureFilterEnum.Nearest,
            Size = new Vector2(120, 120), PivotOffset = new Vector2(60, 60),
            Position = centre - new Vector2(60, 70), Scale = Vector2.Zero,
        };
        stage.AddChild(medal);
        var medalTween = medal.CreateTween();
        medalTween.TweenProperty(medal, "scale", new Vector2(1.25f, 1.25f), 0.35f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out)
            .SetDelay(0.25);
        medalTween.TweenProperty(medal, "scale", Vector2.One, 0.15f);

        var label = Text("LEGENDARY ACHIEVEMENT", 16, hi, 5);
        label.Size = new Vector2(view.X, 24);
        label.Position = new Vector2(0, centre.Y + 58);
        stage.AddChild(label);

        var name = Text("", 34, gold, 7);
        name.Size = new Vector2(view.X, 44);
        name.Position = new Vector2(0, centre.Y + 80);
        stage.AddChild(name);
        for (int i = 1; i <= a.Name.Length; i++)
        {
            string shown = a.Name[..i];
            // Each timer captures its own prefix of the name, so letter i lands at 0.75 + i*0.05
            // s; a 20-letter name is complete at 1.75 s. The validity check covers timers that
            // outlive the stage, which is freed after 5.0 s.
            GetTree().CreateTimer(0.75 + i * 0.05, processAlways: true).Timeout += () =>
            { if (GodotObject.IsInstanceValid(name)) name.Text = shown; };
        }

        var reward = Text(Reward(a), 14, new Color(0.7f, 1, 0.68f), 4);
        reward.Size = new Vector2(view.X, 22);
        reward.Position = new Vector2(0, centre.Y + 126);
        reward.Modulate = new Color(1, 1, 1, 0);
        stage.AddChild(reward);
        reward.CreateTween().TweenProperty(reward, "modulate:a", 1f, 0.4f).SetDelay(1.4f);

        // The fireworks go up one after another, each somewhere else on the
        // screen, in a pattern seeded by the achievement.
        var rng = new RandomNumberGenerator { Seed = (ulong)a.Id.GetHashCode() & 0xFFFF };
        for (int i = 0; i < 7; i++)
        {
            var at = new Vector2(rng.RandfRange(view.X * 0.12f, view.X * 0.88f),
                                 rng.RandfRange(view.Y * 0.1f, view.Y * 0.55f));
            // The four colours cycle, so the seven fireworks use gold, mid, cyan, pink, gold, mid,
            // cyan.
            var colour = new[] { gold, mid, new Color(0.5f, 0.9f, 1), new Color(1f, 0.5f, 0.6f) }[i % 4];
            GetTree().CreateTimer(0.5 + i * 0.35, processAlways: true)
                .Timeout += () => { if (GodotObject.IsInstanceValid(stage)) Firework(stage, at, colour); };
        }
        Ring(centre, gold);

        // The stage holds a while, then fades out and goes.
        var done = stage.CreateTween();
        done.TweenInterval(4.4f);
        done.TweenProperty(stage, "modulate:a", 0f, 0.6f);
        done.TweenCallback(Callable.From(stage.QueueFree));
        // This matches the stage tween: a 4.4 s hold plus a 0.6 s fade is 5.0 s, and the extra 0.2
        // s gives a gap before the next announcement.
        return 5.2f;
    }

    static void Firework(Node parent, Vector2 at, Color colour)
    {
        var gradient = new Gradient();
        gradient.Colors = [Colors.White, colour, new Color(colour, 0)];
        gradient.Offsets = [0, 0.3f, 1];
        var p = new CpuParticles2D
        {
            Position = at, Emitting = true, OneShot = true, Amount = 48,
            Lifetime = 1.2, Explosiveness = 1f,
            Spread = 180, Gravity = new Vector2(0, 70),
            InitialVelocityMin = 70, InitialVelocityMax = 150,
            ScaleAmountMin = 2f, ScaleAmountMax = 3.5f,
            ColorRamp = gradient,
        };
        parent.AddChild(p);
        // Fireworks are freed after 1.5 s, covering their 1.2 s lifetime.
        p.GetTree().CreateTimer(1.5, processAlways: true)
            .Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
    }

    /// Beams rotated about the medal - the sun the new legend stands in.
    partial class Rays : Node2D
    {
        public Color Colour { get; set; }
        public float Length { get; set; } = 600;
        public override void _Draw()
        {
            const int n = 14;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.Tau / n;
                // Each beam fades toward its tip; rotating the whole node just
                // turns the sun.
                Vector2 tip = Vector2.FromAngle(a) * Length;
                DrawPolygon([Vector2.Zero, tip.Rotated(-0.08f), tip.Rotated(0.08f)],
                    [Colour, new Color(Colour, 0), new Color(Colour, 0)]);
            }
        }
    }
}
