using System;
using Godot;
using Talvizo.Client;
using Talvizo.Core;

namespace Talvizo.Client.Presentation;

/// <summary>The snowballs projectile throw + landing burst, extracted from WorldView. Holds the swap's <c>Thrown</c> counter (the headless swap acceptance test reads it via WorldView's delegate).</summary>
public partial class SnowballsView : Node2D
{
    private AssetRegistry _assets;

    public int Thrown { get; private set; }

    public void Initialize(AssetRegistry assets) => _assets = assets;

    /// <summary>Animates one snowball from <paramref name="from"/> (the thrower) to <paramref name="to"/> (the cursor) - a sprite on a parabolic arc scaled to its screen distance - then bursts where it lands and calls <paramref name="onLand"/>.</summary>
    public void Throw(Vector2 from, Vector2 to, Action onLand = null)
    {
        Thrown++;
        var ball = new Sprite2D { Texture = _assets.GetSprite("item.snowball"), Position = from, Scale = new Vector2(1.2f / 4, 1.2f / 4), ZIndex = 3 };
        AddChild(ball);
        // Flight time is distance over 520 px/s, held to 0.18-0.42 s; for example 260 px gives
        // 0.5, clamped to 0.42 s.
        var duration = Mathf.Clamp(from.DistanceTo(to) / 520f, 0.18f, 0.42f);
        // Peak height is a quarter of the distance, held to 10-46 px; for example 100 px gives 25
        // px.
        var lift = Mathf.Clamp(from.DistanceTo(to) * 0.25f, 10f, 46f); // arc height scales with how far it flies
        var tween = ball.CreateTween();
        tween.TweenMethod(Callable.From<float>(k =>
        {
            // 4k(1-k) is 0 at both ends and 1 at k = 0.5, so the ball peaks at exactly lift
            // mid-flight and lands on the target.
            if (GodotObject.IsInstanceValid(ball)) ball.Position = from.Lerp(to, k) + new Vector2(0, -lift * 4f * k * (1f - k));
        }), 0f, 1f, duration);
        tween.TweenCallback(Callable.From(() =>
        {
            // Burst and onLand still run even if the ball was already freed.
            if (GodotObject.IsInstanceValid(ball)) ball.QueueFree();
            Burst(to);
            onLand?.Invoke();
        }));
    }

    /// <summary>Snow bursts when a throw lands: a fast spray of big white puffs plus a few lingering snow clumps on the ground, then both clean up. Above sprites, below speech.</summary>
    private void Burst(Vector2 at)
    {
        var puff = new CpuParticles2D
        {
            Position = at, Amount = 14, Lifetime = 0.45, OneShot = true, Explosiveness = 0.95f,
            Emitting = true, ZIndex = 3,
            Direction = new Vector2(0, -1), Spread = 110f,
            InitialVelocityMin = 25f, InitialVelocityMax = 70f, Gravity = new Vector2(0, 160),
            DampingMin = 30f, DampingMax = 60f,
            ScaleAmountMin = 2.5f, ScaleAmountMax = 4.5f,
            ColorRamp = new Gradient { Colors = [new Color(1, 1, 1, 0.95f), new Color(0.9f, 0.95f, 1f, 0.7f), new Color(0.85f, 0.92f, 1, 0)], Offsets = [0, 0.5f, 1] },
        };
        var clumps = new CpuParticles2D
        {
            Position = at, Amount = 5, Lifetime = 1.6, OneShot = true, Explosiveness = 1f,
            Emitting = true, ZIndex = 2,
            Direction = new Vector2(0, -1), Spread = 70f,
            InitialVelocityMin = 30f, InitialVelocityMax = 60f, Gravity = new Vector2(0, 260),
            ScaleAmountMin = 2f, ScaleAmountMax = 3f,
            ColorRamp = new Gradient { Colors = [new Color(1, 1, 1, 1), new Color(0.95f, 0.97f, 1, 1), new Color(0.9f, 0.95f, 1, 0)], Offsets = [0, 0.7f, 1] },
        };
        AddChild(puff);
        AddChild(clumps);
        // The two-second timer outlasts the longer 1.6 s lifetime, so both emitters finish before
        // being freed.
        GetTree().CreateTimer(2.0).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(puff)) puff.QueueFree();
            if (GodotObject.IsInstanceValid(clumps)) clumps.QueueFree();
        };
    }
}
