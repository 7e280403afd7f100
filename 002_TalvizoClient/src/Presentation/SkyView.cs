using System;
using Godot;
using Talvizo.Client;

namespace Talvizo.Client.Presentation;

/// <summary>The sky behind everything, filling the whole window. Holds the current <see cref="SkyScene"/> and crossfades when the weather changes (Old skies.md "World Skies"). The layer is below the playfield - no zoom or parallax - with its own assets and a global palette tinted by the weather's <c>sky</c> colours. WorldView feeds it the weather and the surface height.</summary>
public partial class SkyView : CanvasLayer
{
    /// <summary>
    /// Crossfade length: a new sky's alpha goes 0 to 1 over this time, and the old sky is freed
    /// only when the fade ends.
    /// </summary>
    private const float FadeSeconds = 1.4f;
    private AssetRegistry _assets;
    /// <summary>
    /// Defaults to a null camera so layout before Initialize falls back to the no-camera branch.
    /// </summary>
    private Func<Camera2D> _camera = () => null;
    private SkyScene _current;
    private double _time;

    public float SurfaceY { get; set; }

    public void Initialize(AssetRegistry assets, Func<Camera2D> camera)
    {
        // Negative layer draws behind every default canvas layer, so the sky sits under the
        // playfield.
        Layer = -100;
        // High priority runs this _Process late, after the lower-priority nodes that share the
        // frame.
        ProcessPriority = 1000;
        // Layout is set by hand each frame, so interpolation would shift the sky between ticks.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        _assets = assets;
        _camera = camera;
        // First sky appears at once, with no fade, since there is nothing to fade from.
        Show("day", false);
    }

    /// <summary>The item the item_rain weather snows (commands.md MakeItRain; items can override) - kept so switching to item_rain later snows the same item. Static skies ignore it.</summary>
    public (Texture2D icon, int fall, int spin)? RainShown { get; private set; }

    /// <summary>Snow the item at any time - now if item_rain weather is on, else the next time that weather starts (skipped if weather changed meanwhile). Static skies ignore this.</summary>
    public void SetItemRain(Texture2D icon, int fall, int spin)
    {
        RainShown = (icon, fall, spin);
        // Rebuilds the sky only while item_rain is on; otherwise the item is just stored for the
        // next item_rain.
        if (Weather == "item_rain") Show("item_rain", false);
    }
    public string Weather { get; private set; } = "";

    /// <summary>The weather's sky (matching WorldView's API): a known sky type crossfades to it.</summary>
    public void SetWeather(string weather)
    {
        // Same weather again is a no-op, so repeated calls do not restart the crossfade.
        if (weather == Weather) return;
        Weather = weather;
        // An empty weather string shows the day sky.
        Show(weather.Length == 0 ? "day" : weather, true);
    }

    /// <summary>Swap the current sky for <paramref name="sky"/>, fading the new one in when asked.</summary>
    private void Show(string sky, bool fade)
    {
        // ItemRain is only attached to the item_rain sky; every other sky gets null.
        var scene = new SkyScene(sky) { Name = "Sky_" + sky, ItemRain = sky == "item_rain" ? RainShown : null };
        scene.Build(_assets);
        AddChild(scene);
        // Laid out before being shown so its first frame already fills the view.
        LayoutScene(scene);
        // Fades only when asked and an old sky exists; otherwise the old one is freed at once.
        if (fade && _current is { } old)
        {
            scene.Modulate = new Color(1, 1, 1, 0);
            var tween = scene.CreateTween();
            tween.TweenProperty(scene, "modulate:a", 1f, FadeSeconds);
            // The old sky may already be freed by a later swap, so it is checked before freeing.
            // The freeing tween belongs to this layer, so it still runs if the new sky is replaced mid-fade.
            CreateTween().TweenCallback(Callable.From(() => { if (GodotObject.IsInstanceValid(old)) old.QueueFree(); })).SetDelay(FadeSeconds);
        }
        else _current?.QueueFree();
        _current = scene;
    }

    /// <summary>Whether the current sky strips the parallax layers get render at 100%/0% instead of drifting, so they meet this sky cleanly (Old skies.md "Sky-independent tile seams" and "World Skies").</summary>
    public bool StripsSeamless() => _current?.StripsSeamless() ?? false;

    /// <summary>The current sky's summit and base points (sky pixels) for lining the hills band up with the world's wavy surface (Old skies.md "Sky changes must look seamless"), else null.</summary>
    public (Vector2 Summit, Vector2 Base)? HillsShown() => _current?.HillsShown();

    /// <summary>Whether the current sky covers the whole viewport, so no base (void) sky shows through - verifying full coverage in any dive mode (Old skies.md "Tile height gaps").</summary>
    public bool CoversScreen() => _current?.Covers(GetViewport().GetVisibleRect()) ?? false;

    public override void _Process(double delta) => _time += delta;

    /// <summary>
    /// Hooked to the renderer's pre-draw so layout uses this frame's final camera; unhooked on exit
    /// so the handler does not outlive the node.
    /// </summary>
    public override void _Ready() => RenderingServer.FramePreDraw += LayoutAll;
    public override void _ExitTree() => RenderingServer.FramePreDraw -= LayoutAll;

    /// <summary>Refresh every sky's layout (size/zoom/mode - current and fading-out) just before drawing, after WorldView has applied camera zoom and dive mode - so there's no one-frame lag that shows the sky's base void (Old skies.md "Tile height gaps").</summary>
    private void LayoutAll()
    {
        // The pre-draw signal can fire while this node is out of the tree, where the viewport is
        // not usable.
        if (!IsInsideTree()) return;
        foreach (var node in GetChildren())
            if (node is SkyScene scene) LayoutScene(scene);
    }

    /// <summary>Fill the viewport: position at the view's centre, scale tiles to the gameplay size, and tell the sky the view so it tiles seamlessly with the world's dive modes (Old skies.md "Tile height gaps").</summary>
    private void LayoutScene(SkyScene scene)
    {
        var view = GetViewport().GetVisibleRect();
        var size = view.Size;
        if (_camera() is { } camera && camera.IsInsideTree())
        {
            var canvas = GetViewport().GetCanvasTransform();
            // Inverse canvas transform maps the screen centre to world space; canvas.X.X is the
            // horizontal zoom factor.
            scene.Layout(size, canvas.AffineInverse() * (view.Position + size / 2f), canvas.X.X, SurfaceY, _time);
        }
        else scene.Layout(size, new Vector2(0, SurfaceY), 1f, SurfaceY, _time);
    }

    /// <summary>Test hook: is this view free of physics interpolation on its whole tree (it's tick-correct, and an interpolated node's transform differs by frame - AssetRegistry "Tick smoothing")?</summary>
    public bool NotTickSmoothed()
    {
        static bool Check(Node node)
        {
            if (node is CanvasItem item && item.IsPhysicsInterpolatedAndEnabled()) return false;
            foreach (var child in node.GetChildren())
                if (!Check(child)) return false;
            return true;
        }
        return Check(this);
    }
}
