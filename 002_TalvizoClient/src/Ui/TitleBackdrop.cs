using Godot;

namespace Talvizo.Client.Ui;

/// The daytime scenery shared by every screen: the sky with hills and clouds, and the
/// tiled surface. The sky is drawn by its own child node shown behind this one, so
/// the surface tiles drawn here cover it.
public partial class TitleBackdrop : Control
{
    private const int Slot = 32;
    private const float SkyWidth = 480f, SkyHeight = 270f;
    private const float FarHeight = 160f, FarOffsetY = 28f;
    private const float NearHeight = 110f, NearOffsetY = 14f;

    private readonly Control _skyLayer = new()
    {
        MouseFilter = MouseFilterEnum.Ignore,
        ShowBehindParent = true,
        TextureFilter = TextureFilterEnum.Nearest,
    };

    private static readonly Color SkyBottom = new(0.62f, 0.82f, 0.95f);

    // Loaded once, here: the scenery set is fixed, and Draw runs every redraw.
    private Texture2D? _grass, _soil, _stone, _cave, _sky, _far, _near, _clouds, _connected;

    public override void _Ready()
    {
        // Decorative: input passes through to the widgets above it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Fills the parent so the scenery spans the whole screen.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        try
        {
            var a = Client.Presentation.AssetRegistry.LoadDefault();
            _grass = a.GetSprite("block.grass_soil");
            _soil = a.GetSprite("block.soil");
            _stone = a.GetSprite("block.stone");
            _cave = a.GetSprite("bg.cave_dirt");
            // The three sky layers go through Smooth; the tiles, cloud and connected atlases are
            // used as loaded.
            _sky = Client.Presentation.SkyScene.Smooth(a.GetSprite("sky.day.back"));
            _far = Client.Presentation.SkyScene.Smooth(a.GetSprite("sky.day.far"));
            _near = Client.Presentation.SkyScene.Smooth(a.GetSprite("sky.day.near"));
            _clouds = a.GetAtlasTexture("clouds");
            _connected = a.GetAtlasTexture("connected");
        }
        catch (System.InvalidOperationException) { }
        // The layout depends on the size, so redraw whenever it changes.
        Resized += QueueRedraw;
        _skyLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _skyLayer.Draw += DrawSky;
        _skyLayer.Resized += _skyLayer.QueueRedraw;
        AddChild(_skyLayer);
    }

    private void DrawSky()
    {
        // The sky layer draws nothing without the sky and grass sprites; _Draw fills a flat colour
        // in that case.
        if (_sky == null || _grass == null) return;
        var size = _skyLayer.Size;
        // Cover scaling: the larger ratio fills both axes, e.g. 960x540 gives scale 2, and the
        // image is centred horizontally.
        float scale = Mathf.Max(size.X / SkyWidth, size.Y / SkyHeight);
        _skyLayer.DrawTextureRect(_sky, new Rect2(
            (size.X - SkyWidth * scale) / 2, 0,
            SkyWidth * scale,
            SkyHeight * scale), false);
        // translucent: the sky should read through the cloud art
        var tint = new Color(1, 1, 1, 0.55f);
        if (_clouds != null)
        {
            _skyLayer.DrawTextureRectRegion(_clouds,
                new Rect2(size.X * 0.08f, size.Y * 0.1f, 128, 64),
                new Rect2(0, 0, 64, 32), tint);
            _skyLayer.DrawTextureRectRegion(_clouds,
                new Rect2(size.X * 0.7f, size.Y * 0.2f, 128, 64),
                new Rect2(128, 0, 64, 32), tint);
        }
        // the hills stand on the three surface rows
        float skyTop = Mathf.Floor(size.Y - 3 * Slot);
        // Hills scale by half the sky scale, rounded, never below 1; scale 2 gives detail 1, scale
        // 4 gives 2.
        float detail = Mathf.Max(1, Mathf.Round(scale / 2));
        // The hill strips tile across the width, one sky width per detail step.
        for (float x = 0; x < size.X; x += SkyWidth * detail)
        {
            // far first, near last: the near hills are drawn over the far ones
            if (_far != null) _skyLayer.DrawTextureRect(_far, new Rect2(x,
                skyTop + FarOffsetY * detail
                       - FarHeight * detail,
                SkyWidth * detail,
                FarHeight * detail), false);
            if (_near != null) _skyLayer.DrawTextureRect(_near, new Rect2(x,
                skyTop + NearOffsetY * detail
                       - NearHeight * detail,
                SkyWidth * detail,
                NearHeight * detail), false);
        }
    }

    public override void _Draw()
    {
        var size = Size;
        if (_sky == null || _grass == null)
        {
            DrawRect(new Rect2(Vector2.Zero, size), SkyBottom); // assets missing: flat sky colour
            return;
        }
        int rows = 3;
        // Floor keeps the tile rows on whole pixels, and it matches skyTop in DrawSky so the hills
        // meet the surface.
        float top = Mathf.Floor(size.Y - rows * Slot);
        // Ceil adds a partial column at the right edge; e.g. width 100 gives 4 columns.
        for (int x = 0, cols = (int)Mathf.Ceil(size.X / Slot); x < cols; x++)
        {
            if (_connected != null)
            {
                // Connected-tile atlas frames for the three surface rows, top to bottom.
                DrawTextureRectRegion(_connected, new Rect2(x * Slot,
                    top, Slot, Slot),
                    new Rect2(14 * Slot, Slot, Slot, Slot));
                DrawTextureRectRegion(_connected, new Rect2(x * Slot,
                    top + Slot, Slot,
                    Slot), new Rect2(
                        15 * Slot, 0, Slot, Slot));
                DrawTextureRectRegion(_connected, new Rect2(x * Slot,
                    top + 2 * Slot, Slot,
                    Slot), new Rect2(
                        15 * Slot, 4 * Slot, Slot, Slot));
            }
            else
            {
                DrawTextureRect(_grass, new Rect2(x * Slot,
                    top, Slot, Slot), false);
                DrawTextureRect(_soil, new Rect2(x * Slot,
                    top + Slot, Slot,
                    Slot), false);
                DrawTextureRect(_cave, new Rect2(x * Slot,
                    top + 2 * Slot, Slot,
                    Slot), false);
            }
            // a stone block now and then, so the surface reads as rubble, not as
            // one flat strip
            if ((x * 7 + 3) % 11 == 0) DrawTextureRect(_stone, new Rect2(
                x * Slot,
                top + Slot, Slot,
                Slot), false);
        }
    }
}
