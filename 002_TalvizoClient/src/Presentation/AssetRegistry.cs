using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Talvizo.Core.Assets;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Loads the public sprite catalog and atlases, and resolves sprite ids into textures.
/// </summary>
public sealed class AssetRegistry
{
    public const string CatalogPath = "res://data/sprite_catalog.json";

    public SpriteCatalog Catalog { get; }
    public Texture2D DiagnosticTexture { get; }

    private readonly Dictionary<string, Texture2D> _atlasTextures = new();
    private readonly Dictionary<string, Texture2D> _spriteCache = new();

    private AssetRegistry(SpriteCatalog catalog)
    {
        Catalog = catalog;
        // A typo'd sprite id renders as the magenta diagnostic checker instead of crashing
        // held UI for the rest of the session.
        Catalog.OnMissingSprite = id =>
            GD.PushWarning($"[assets] Unknown sprite id '{id}'; using diagnostic placeholder.");
        DiagnosticTexture = CreateDiagnosticTexture(32);

        foreach (AtlasDefinition atlas in catalog.Atlases.Values)
        {
            // Checking Exists first avoids a load error for a missing path; a null texture is
            // still stored so the atlas id is known but falls back to the placeholder.
            Texture2D texture = ResourceLoader.Exists(atlas.Path)
                ? GD.Load<Texture2D>(atlas.Path)
                : null;
            if (texture is null)
                GD.PushError($"[assets] Atlas '{atlas.Id}' texture not found at {atlas.Path}; its sprites use the diagnostic placeholder.");
            _atlasTextures[atlas.Id] = texture;
        }
    }

    /// <summary>Each seed's tree look, read once from seed_looks.json. A seed without
    /// an entry keeps the generic leafy crown.</summary>
    private Dictionary<string, SeedLook> _seedLooks;
    public const string SeedLooksPath = "res://data/seed_looks.json";

    /// <summary>Loads the default catalog from <c>res://data/sprite_catalog.json</c>.</summary>
    public static AssetRegistry LoadDefault()
    {
        // The catalog is required: without it startup fails with a clear message instead of
        // running on an empty registry.
        if (!FileAccess.FileExists(CatalogPath))
            throw new System.InvalidOperationException($"Sprite catalog not found at {CatalogPath}.");
        (SpriteCatalog catalog, IReadOnlyList<string> errors) =
            SpriteCatalog.Parse(FileAccess.GetFileAsString(CatalogPath));
        // A null catalog means parsing failed; all parser errors are listed one per line.
        if (catalog is null)
            throw new System.InvalidOperationException(
                $"Sprite catalog {CatalogPath} is invalid:\n  " + string.Join("\n  ", errors));
        return new AssetRegistry(catalog);
    }

    /// <summary>The atlas texture for the given atlas id, or null if unknown.</summary>
    public Texture2D GetAtlasTexture(string atlasId)
        => _atlasTextures.TryGetValue(atlasId, out Texture2D texture) ? texture : null;

    /// <summary>True when the catalog knows a non-missing sprite for the id.</summary>
    public bool HasSprite(string id) => Catalog.Contains(id);

    /// <summary>
    /// Resolves a sprite id to a texture: an AtlasTexture cropped to the sprite's pixel
    /// region. Unknown ids yield the diagnostic texture, never a throw.
    /// </summary>
    public Texture2D GetSprite(string id)
    {
        // Cache hits include placeholders, so an unknown id warns only on its first lookup.
        if (_spriteCache.TryGetValue(id, out Texture2D cached))
            return cached;

        SpriteRef sprite = Catalog.Resolve(id);
        Texture2D texture = DiagnosticTexture;
        // Missing ids and ids whose atlas failed to load both keep the diagnostic texture.
        if (!sprite.IsMissing)
        {
            Texture2D atlasTexture = GetAtlasTexture(sprite.Atlas.Id);
            if (atlasTexture is not null)
            {
                PixelRect region = sprite.Region;
                texture = new AtlasTexture
                {
                    Atlas = atlasTexture,
                    Region = new Rect2(region.X, region.Y, region.Width, region.Height),
                };
            }
        }

        // Each id gets one AtlasTexture instance, shared by all callers.
        _spriteCache[id] = texture;
        return texture;
    }

    private readonly Dictionary<string, Texture2D> _trimmedCache = new();

    /// <summary>
    /// The sprite texture reduced to its inked pixels: transparent padding in the
    /// atlas cell is cut away so the sprite sits snug and anchors land where the ink
    /// meets the ground. Cached per id.
    /// </summary>
    public Texture2D GetTrimmedSprite(string id)
    {
        if (_trimmedCache.TryGetValue(id, out Texture2D cached))
            return cached;

        Texture2D texture = GetSprite(id);
        Texture2D trimmed = texture;
        // The diagnostic ImageTexture is not an AtlasTexture, so it is returned untrimmed.
        if (texture is AtlasTexture atlas && atlas.Atlas is not null)
        {
            // GetImage reads the cropped region only, so used-rect positions are relative to the
            // sprite's region and are offset by its origin below.
            Image image = texture.GetImage();
            if (image is not null)
            {
                Rect2I used = image.GetUsedRect();
                // A fully transparent sprite (empty used rect) or one already tight keeps the
                // original texture.
                if (used.Size.X > 0 && used.Size.Y > 0 && used.Size != image.GetSize())
                {
                    trimmed = new AtlasTexture
                    {
                        Atlas = atlas.Atlas,
                        Region = new Rect2(atlas.Region.Position + used.Position, used.Size),
                    };
                }
            }
        }
        // The result is cached even when untrimmed, so the image is read at most once per id.
        return _trimmedCache[id] = trimmed;
    }

    /// <summary>One seed's tree kind, whether it is clear, and its two green
    /// colours.</summary>
    public sealed record SeedLook(string Tree, bool Clear, Color Light, Color Dark);

    public static readonly Color DiagnosticA = new(1f, 0f, 1f, 1f);
    public static readonly Color DiagnosticB = new(0f, 0f, 0f, 1f);

    /// <summary>The seed's look: its tree kind and green colours. Null when
    /// seed_looks.json has no entry for the seed (then its tree renders as the generic
    /// leafy crown with the seed's own item colours).</summary>
    public SeedLook LookOf(string seedId)
    {
        if (_seedLooks is null)
        {
            // The dictionary is created before reading, so a missing or broken file is tried only
            // once per registry.
            _seedLooks = new Dictionary<string, SeedLook>();
            if (FileAccess.FileExists(SeedLooksPath))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(FileAccess.GetFileAsString(SeedLooksPath));
                    // The file needs a "seeds" object keyed by seed id, each row holding tree,
                    // clear, light and dark.
                    foreach (JsonProperty seed in doc.RootElement.GetProperty("seeds").EnumerateObject())
                    {
                        JsonElement row = seed.Value;
                        _seedLooks[seed.Name] = new SeedLook(
                            row.GetProperty("tree").GetString() ?? "leafy",
                            row.GetProperty("clear").GetBoolean(),
                            Color.FromHtml(row.GetProperty("light").GetString() ?? "#999999"),
                            Color.FromHtml(row.GetProperty("dark").GetString() ?? "#666666"));
                    }
                }
                catch (System.Exception e) when (e is JsonException or System.Collections.Generic.KeyNotFoundException
                    or System.InvalidOperationException or System.ArgumentException)
                {
                    // A mistyped colour string (FromHtml throws) or a row missing a field
                    // must not take down the fresh-start screen at the menu root: fall
                    // back to the leafy crown and the seeds' own item colours.
                    GD.PushError($"[assets] {SeedLooksPath} is broken ({e.Message}); trees use the leafy crown and the seeds' own colours.");
                    // Rows parsed before the failing one are dropped too, so either all looks
                    // apply or none do.
                    _seedLooks.Clear();
                }
            }
        }
        return _seedLooks.TryGetValue(seedId, out SeedLook look) ? look : null;
    }

    private readonly Dictionary<string, (Color light, Color dark)> _seedColours = new();

    /// <summary>The seed's two green colours: the tones recorded in seed_looks.json when
    /// set, otherwise the two most common colours of the seed's sprite (or default
    /// greens). Cached.</summary>
    public (Color light, Color dark) SeedColours(string seedId)
    {
        if (_seedColours.TryGetValue(seedId, out var cached))
            return cached;
        SeedLook look = LookOf(seedId);
        if (look is not null)
            return _seedColours[seedId] = (look.Light, look.Dark);
        var fallback = (new Color(0.6f, 0.75f, 0.45f, 1f), new Color(0.35f, 0.5f, 0.3f, 1f));
        SpriteRef sprite = Catalog.Resolve(seedId);
        // Full atlas image is read so the region can be sampled in atlas pixel coordinates.
        Image image = sprite.IsMissing ? null : GetAtlasTexture(sprite.Atlas.Id)?.GetImage();
        if (image is not null)
        {
            var counts = new Dictionary<Color, int>();
            PixelRect r = sprite.Region;
            var outline = Color.Color8(0x1B, 0x1B, 0x24);
            var shine = Color.Color8(0x7F, 0xD6, 0x5A);
            for (int y = r.Y; y < r.Y + r.Height; y++)
            {
                for (int x = r.X; x < r.X + r.Width; x++)
                {
                    Color p = image.GetPixel(x, y);
                    // Partly transparent pixels and the outline and shine tones are skipped so
                    // only body colours are counted.
                    if (p.A < 0.99f || p.IsEqualApprox(outline) || p.IsEqualApprox(shine)) continue;
                    counts[p] = counts.GetValueOrDefault(p) + 1;
                }
            }
            // Ties in count keep no defined order between equal colours.
            var top = counts.OrderByDescending(kv => kv.Value).Take(2).Select(kv => kv.Key).ToList();
            if (top.Count == 2)
                fallback = top[0].Luminance >= top[1].Luminance ? (top[0], top[1]) : (top[1], top[0]);
            else if (top.Count == 1)
                fallback = (top[0], top[0].Darkened(0.25f));
        }
        // The fallback greens are cached when the sprite is missing or has no counted pixels.
        return _seedColours[seedId] = fallback;
    }

    /// <summary>A checkered magenta/black texture used for unknown sprites and missing
    /// atlases — high contrast, trivial to spot.</summary>
    private static ImageTexture CreateDiagnosticTexture(int size)
    {
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // 4-pixel squares alternate, giving an 8 by 8 checker at size 32.
                bool magenta = ((x / 4) + (y / 4)) % 2 == 0;
                image.SetPixel(x, y, magenta ? DiagnosticA : DiagnosticB);
            }
        }
        return ImageTexture.CreateFromImage(image);
    }
}
