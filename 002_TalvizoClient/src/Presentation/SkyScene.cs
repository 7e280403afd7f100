using Godot;

namespace Talvizo.Client.Presentation;

/// <summary>
/// One sky: its back layer filling the view, the far and near hills standing on the world's
/// surface line and drifting with the camera, and for the item_rain weather the item falling
/// like snow. <see cref="SkyView"/> holds the current one and fades between them.
/// </summary>
public partial class SkyScene : Node2D
{
    /// <summary>How far each hill strip drifts with the camera: the far hills less.</summary>
    private const float FarDrift = 0.25f, NearDrift = 0.5f;

    private readonly string _sky;
    private Sprite2D? _back, _far, _near;
    private CpuParticles2D? _rain;

    // The engine's parameterless instance shows the day sky.
    public SkyScene() : this("day") { }

    /// <param name="sky">"day", "winter_day", "halloween", "item_rain" or a server weather.</param>
    public SkyScene(string sky) => _sky = sky;

    /// <summary>The item this sky snows, with its fall speed and spin; set before <see cref="Build"/>.</summary>
    public (Texture2D icon, int fall, int spin)? ItemRain { get; set; }

    /// <summary>Loads the sky's three layers (the day's where it has none of its own) and the item rain.</summary>
    public void Build(AssetRegistry assets)
    {
        var sky = assets.HasSprite($"sky.{_sky}.back") ? _sky : "day";
        _back = Layer(assets, $"sky.{sky}.back");
        _far = Layer(assets, $"sky.{sky}.far");
        _near = Layer(assets, $"sky.{sky}.near");
        if (ItemRain is not { } rain) return;
        _rain = new CpuParticles2D
        {
            Texture = rain.icon, Amount = 30, Lifetime = 10, Preprocess = 10,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            Direction = Vector2.Down, Spread = 8, Gravity = Vector2.Zero,
            InitialVelocityMin = rain.fall, InitialVelocityMax = rain.fall * 1.4f,
            AngularVelocityMin = -rain.spin, AngularVelocityMax = rain.spin,
        };
        AddChild(_rain);
    }

    private Sprite2D? Layer(AssetRegistry assets, string id)
    {
        if (!assets.HasSprite(id)) return null;
        var layer = new Sprite2D { Texture = Smooth(assets.GetSprite(id)), Centered = false };
        AddChild(layer);
        return layer;
    }

    /// <summary>
    /// Scales the back layer to cover the view, stands the hills at the same scale on the
    /// surface line where it falls on screen, scrolled with the camera by their drift, and
    /// spreads the item rain over the view's width.
    /// </summary>
    public void Layout(Vector2 viewSize, Vector2 worldCentre, float zoom, float surfaceY, double time)
    {
        var scale = 1f;
        if (_back?.Texture is { } back)
        {
            var size = back.GetSize();
            scale = Mathf.Max(viewSize.X / size.X, viewSize.Y / size.Y);
            _back.Scale = new Vector2(scale, scale);
            _back.Position = (viewSize - size * scale) / 2;
        }
        var surface = viewSize.Y / 2 + (surfaceY - worldCentre.Y) * zoom;
        foreach (var (strip, drift) in new[] { (_far, FarDrift), (_near, NearDrift) })
        {
            if (strip?.Texture is not { } art) continue;
            var size = art.GetSize();
            strip.RegionEnabled = true;
            strip.TextureRepeat = TextureRepeatEnum.Enabled;
            strip.RegionRect = new Rect2(Mathf.PosMod(worldCentre.X * zoom * drift / scale, size.X), 0, viewSize.X / scale + 1, size.Y);
            strip.Scale = new Vector2(scale, scale);
            strip.Position = new Vector2(0, Mathf.Round(surface - size.Y * scale));
        }
        if (_rain == null) return;
        _rain.Position = new Vector2(viewSize.X / 2, 0);
        _rain.EmissionRectExtents = new Vector2(viewSize.X / 2, 1);
    }

    /// <summary>Whether both hill strips are drawn repeating across the view.</summary>
    public bool StripsSeamless() => _far != null && _near != null;

    /// <summary>The near hills' top and base, in sky pixels; null without hills.</summary>
    public (Vector2 Summit, Vector2 Base)? HillsShown()
    {
        if (_near?.Texture is not { } art) return null;
        var summit = _near.Position + new Vector2(_near.RegionRect.Size.X * _near.Scale.X / 2, 0);
        return (summit, summit + new Vector2(0, art.GetHeight() * _near.Scale.Y));
    }

    /// <summary>Whether the back layer covers the whole of <paramref name="view"/>.</summary>
    public bool Covers(Rect2 view) =>
        _back?.Texture is { } back && new Rect2(_back.Position, back.GetSize() * _back.Scale).Grow(0.5f).Encloses(view);

    /// <summary>The icon's colour as a whole: the mean of its opaque pixels (white when it has none).</summary>
    public static Color RainColour(Texture2D icon)
    {
        var image = icon?.GetImage();
        if (image == null || image.IsEmpty()) return Colors.White;
        if (image.IsCompressed()) image.Decompress();
        var (sum, count) = (new Color(0, 0, 0, 0), 0);
        for (var y = 0; y < image.GetHeight(); y++)
            for (var x = 0; x < image.GetWidth(); x++)
            {
                var pixel = image.GetPixel(x, y);
                if (pixel.A < 0.5f) continue;
                sum += pixel;
                count++;
            }
        return count == 0 ? Colors.White : new Color(sum.R / count, sum.G / count, sum.B / count);
    }

    /// <summary>A copy of a pixel sky layer at twice the size, filtered between its pixels, so
    /// the sky's bands come out smooth when it is scaled up.</summary>
    public static Texture2D Smooth(Texture2D texture)
    {
        var image = texture?.GetImage();
        if (image == null || image.IsEmpty()) return texture;
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);
        image.Resize(image.GetWidth() * 2, image.GetHeight() * 2, Image.Interpolation.Bilinear);
        return ImageTexture.CreateFromImage(image);
    }
}
