using System;
using Godot;
using Godot.Collections;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Snow on the front from Frostpeak: a front whose sky is Frostpeak falls.
///
/// It lives on the same plane as the vignette, above the living world and
/// under the interface: the world and the player still read, because snow
/// drifts past things rather than burying them. A front that does not fall
/// carries no emitter at all, so leaving the field stops it at once.
/// </summary>
public partial class FrontSnow : Node2D
{
    CpuParticles2D _flakes;
    bool _wanted;
    Func<Camera2D> _camera = () => null;

    /// <summary>Whether a front under this sky falls. Frostpeak is snow country;
    /// every other country's sky is clear.</summary>
    public static bool FallsIn(string sky) => sky == "frostpeak";

    /// <summary>Whether flakes are actually falling this moment.</summary>
    public bool Falling => _flakes is { Emitting: true };

    /// <summary>Whether the snowfall started over a field wide and tall enough
    /// to spread across the view.</summary>
    public bool StartedSpread { get; private set; }

    public void Initialize(Func<Camera2D> camera)
    {
        _camera = camera;
        // Absolute Z 1000 puts the snow above world nodes regardless of where this node sits in
        // the tree.
        ZIndex = 1000;
        ZAsRelative = false;
    }

    /// <summary>The front arrived: start or stop the snowfall accordingly.</summary>
    public void SetSky(string sky)
    {
        _wanted = FallsIn(sky);
        // Freeing rather than stopping emission drops every airborne flake at once; clearing the
        // field also lets a later snowy sky build a fresh emitter.
        if (!_wanted && _flakes is not null)
        {
            _flakes.QueueFree();
            _flakes = null;
        }
        if (_wanted && _flakes is null)
            Start();
    }

    void Start()
    {
        var camera = _camera();
        if (camera is null) return;

        var extents = Extents(camera);
        // Centring before the emitter is added keeps preprocessed flakes from spawning at the old
        // position for one frame.
        Position = camera.GetScreenCenterPosition();

        _flakes = new CpuParticles2D
        {
            Texture = Flake(),
            Amount = 160,
            Lifetime = 7.0f,
            Preprocess = 7.0f,
            Direction = new Vector2(0.15f, 1f),
            Spread = 18f,
            Gravity = new Vector2(6f, 6f),
            InitialVelocityMin = 22f,
            InitialVelocityMax = 48f,
            ScaleAmountMin = 0.5f,
            ScaleAmountMax = 1.3f,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = extents,
            // Local space: the flakes are children of this node, and this node
            // is re-centred on the camera every frame. In world space the snow
            // would launch from where the camera stood and fall away behind it,
            // because the rectangle moved and the flakes did not come with it.
            LocalCoords = true,
            ColorRamp = new Gradient
            {
                // Flakes fade in at the crown of the camera frame and out at its
                // foot, so none of them appears or disappears inside the view.
                Offsets = new[] { 0f, 0.15f, 0.8f, 1f },
                Colors = new[]
                {
                    new Color(1f, 1f, 1f, 0f),
                    new Color(1f, 1f, 1f, 0.85f),
                    new Color(1f, 1f, 1f, 0.85f),
                    new Color(1f, 1f, 1f, 0f),
                },
            },
        };
        AddChild(_flakes);
        // Half-extents over 100 each mean the field is at least 200 wide and tall before the
        // margin's share; a tiny viewport at start leaves this false even if snow falls.
        StartedSpread = extents.X > 100f && extents.Y > 100f;
    }

    /// <summary>
    /// The half-extents of the field in this camera's frame: the visible rect
    /// grown by a margin so cover reaches past every edge while the view drifts
    /// between recentres.
    /// </summary>
    Vector2 Extents(Camera2D camera)
    {
        // Zoom divides the viewport size into world units: a 1280x720 view at zoom 2 covers
        // 640x360, so the half-extents become 320x180 plus the 40-unit margin, giving 360x220.
        var viewport = GetViewportRect().Size / camera.Zoom;
        return viewport / 2f + new Vector2(40f, 40f);
    }

    public override void _Process(double delta)
    {
        // Start bails out while the camera is missing, so a falling sky set before the camera
        // exists begins here on the first frame one is available.
        if (_wanted && _flakes is null)
            Start();

        if (_flakes is null || _camera() is not { } camera) return;

        // Already local to the camera: every flake drifts the same way across
        // the whole sky however far the front walks.
        Position = camera.GetScreenCenterPosition();
        _flakes.EmissionRectExtents = Extents(camera);
    }

    static Texture2D Flake()
    {
        // A seven-pixel soft disc rather than a hard one, so a distant
        // flake reads as snow rather than a stray pixel.
        var size = 7;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        var centre = new Vector2((size - 1) / 2f, (size - 1) / 2f);
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Distance is scaled by the radius of 3.5, so the corner pixels sit near 0.86 and the
            // centre at 0.
            var dist = (new Vector2(x, y) - centre).Length() / (size / 2f);
            // Alpha is 1.2 at the centre, clamped to 1, and reaches 0 at distance 1; the edge
            // pixel at 3/3.5 keeps about 0.32.
            var alpha = Mathf.Clamp(1.2f - dist * dist * 1.2f, 0f, 1f);
            image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
        }
        return ImageTexture.CreateFromImage(image);
    }
}
