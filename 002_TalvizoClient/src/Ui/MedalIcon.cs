using Godot;
using Talvizo.Core.Items;

namespace Talvizo.Client.Ui;

/// <summary>
/// A medal drawn in code: a ribbon, a disc in the tier's colours and a star, or a question mark
/// for a secret medal.
/// </summary>
public partial class MedalIcon : Control
{
    public AchievementTier Tier { get; set; }
    public bool Secret { get; set; }

    /// <summary>
    /// A real badge artwork for this medal, if there is one. Shown in the tile instead of the
    /// star drawn below, and centred whole. <c>null</c> when there is none.
    /// </summary>
    public Texture2D? Art { get; set; }

    /// <summary>Core, rim and shade colours for a tier.</summary>
    public static (Color Core, Color Rim, Color Shade) Colours(AchievementTier tier) => tier switch
    {
        AchievementTier.Silver => (new(0.96f, 0.97f, 1.0f), new(0.75f, 0.79f, 0.86f), new(0.45f, 0.49f, 0.58f)),
        AchievementTier.Gold => (new(1.0f, 0.94f, 0.60f), new(1.0f, 0.78f, 0.22f), new(0.66f, 0.42f, 0.08f)),
        AchievementTier.Legendary => (new(1.0f, 0.92f, 1.0f), new(0.82f, 0.50f, 1.0f), new(0.42f, 0.18f, 0.62f)),
        _ => (new(1.0f, 0.84f, 0.66f), new(0.82f, 0.52f, 0.28f), new(0.48f, 0.26f, 0.12f)),
    };

    public override void _Draw()
    {
        var size = Size;
        // A real artwork fills the tile and stands without any backing drawn over it.
        if (Art != null)
        {
            // Artwork is drawn as the largest square that fits, so a 64 by 40 tile gets a 40 by 40
            // image offset 12 pixels in from the left.
            float art = Mathf.Min(size.X, size.Y);
            DrawTextureRect(Art, new Rect2((size - new Vector2(art, art)) / 2f,
                new Vector2(art, art)), false);
            return;
        }
        // The disc radius is 36% of the shorter side and its centre sits at 58% of the height,
        // leaving room above for the ribbon tails.
        float r = Mathf.Min(size.X, size.Y) * 0.36f;
        var c = new Vector2(size.X / 2f, size.Y * 0.58f);
        var (core, rim, shade) = Colours(Tier);

        // ribbon: two tails peeking above the disc
        var ribbon = Tier switch
        {
            AchievementTier.Silver => new Color(0.25f, 0.45f, 0.85f),
            AchievementTier.Gold => new Color(0.82f, 0.18f, 0.22f),
            AchievementTier.Legendary => new Color(0.95f, 0.75f, 0.20f),
            _ => new Color(0.20f, 0.60f, 0.35f),
        };
        // Each tail runs from the top edge down to just above the disc; the second is the mirror
        // image, darkened by 20%.
        DrawColoredPolygon(new[]
        {
            new Vector2(c.X - r * 0.9f, 0), new Vector2(c.X - r * 0.1f, 0),
            new Vector2(c.X + r * 0.2f, c.Y - r * 0.6f), new Vector2(c.X - r * 0.35f, c.Y - r * 0.4f),
        }, ribbon);
        DrawColoredPolygon(new[]
        {
            new Vector2(c.X + r * 0.1f, 0), new Vector2(c.X + r * 0.9f, 0),
            new Vector2(c.X + r * 0.35f, c.Y - r * 0.4f), new Vector2(c.X - r * 0.2f, c.Y - r * 0.6f),
        }, ribbon.Darkened(0.2f));

        // The rim is a circle 2 pixels wider drawn first, so the core on top leaves a thin ring.
        DrawCircle(c, r + 2f, rim);
        DrawCircle(c, r, core);
        // inner highlight, slightly up and to the left
        DrawCircle(c + new Vector2(-r * 0.08f, -r * 0.08f), r * 0.72f, shade.Lerp(core, 0.35f));

        if (Secret)
        {
            // secret medal: a question mark
            var f = ThemeDB.FallbackFont;
            // Font size follows the radius; the offsets roughly centre the glyph on the disc.
            int fs = (int)(r * 1.1f);
            DrawString(f, c + new Vector2(-fs * 0.28f, fs * 0.36f), "?",
                HorizontalAlignment.Left, -1, fs, rim);
            // A secret medal shows no star.
            return;
        }
        // a five-pointed star
        var pts = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Ten points start straight up and step 36 degrees; even ones are outer tips at 55% of
            // r, odd ones inner corners at 23%.
            float a = -Mathf.Pi / 2 + i * Mathf.Pi / 5;
            float pointRadius = i % 2 == 0 ? r * 0.55f : r * 0.23f;
            pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * pointRadius;
        }
        DrawColoredPolygon(pts, rim);
        for (int i = 0; i < 10; i++)
        {
            // The core star is the rim star shrunk to 80% about the centre and nudged half a pixel
            // up, so the rim shows as an outline.
            pts[i] = c + (pts[i] - c) * 0.8f + new Vector2(0, -0.5f);
        }
        DrawColoredPolygon(pts, core);
    }
}
