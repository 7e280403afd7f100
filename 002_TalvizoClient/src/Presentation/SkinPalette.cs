/*
 * Builds a recoloured copy of a sprite sheet that maps the default tone's colours onto another
 * tone's, and caches it in a static dictionary. The source comes back unchanged when the tone is
 * the default, the default tone is missing, or the image is empty.
 */
using System.Collections.Generic;
using Godot;
using Talvizo.Core;
using Talvizo.Core.Items;

namespace Talvizo.Client.Presentation;

// Recolours a sheet's neutral-skin pixels to one look: map each ramp colour pair-for-pair
// (and its outline), then the scar colours. The first mapping for a colour wins.
// Recoloured sheets are cached per `(texture id, tone id)`.
public static class SkinPalette
{
    private static readonly Dictionary<(ulong Source, string Tone), Texture2D> Cache = [];

    /// <summary>
    /// Packs RGB into 24 bits and ignores alpha, e.g. (0x12,0x34,0x56) becomes 0x123456. This
    /// matches the packing of pixels below.
    /// </summary>
    private static uint Key(Rgb c) => (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    /// <summary>
    /// Truncates each channel to 55%: 200 becomes 110.
    /// </summary>
    private static Rgb Outline(Rgb c) => new((byte)(c.R * 0.55), (byte)(c.G * 0.55), (byte)(c.B * 0.55));

    public static Texture2D Recolored(Texture2D? source, SkinTone tone, LookRules looks)
    {
        if (source is null || tone.Id == looks.DefaultTone) return source!;
        var neutral = looks.Tone(looks.DefaultTone);
        if (neutral is null) return source;

        // The cache is keyed by instance id, so another texture object with identical pixels is
        // recoloured again.
        var key = (source.GetInstanceId(), tone.Id);
        if (Cache.TryGetValue(key, out var done)) return done;
        var image = source.GetImage();
        if (image is null || image.IsEmpty()) return source;
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);

        var swap = new Dictionary<uint, Rgb>();
        // TryAdd keeps the first mapping, so a ramp colour beats an equal outline or scar colour.
        void Add(Rgb from, Rgb to) => swap.TryAdd(Key(from), to);
        // Both tones' ramps must hold at least four entries.
        for (var i = 0; i < 4; i++)
        {
            Add(neutral.Ramp[i], tone.Ramp[i]);
            Add(Outline(neutral.Ramp[i]), Outline(tone.Ramp[i]));
        }
        var fromScars = LookRules.ScarColors(neutral.Ramp);
        var toScars = LookRules.ScarColors(tone.Ramp);
        // toScars needs at least as many entries as fromScars.
        for (var i = 0; i < fromScars.Count; i++) Add(fromScars[i], toScars[i]);

        for (var y = 0; y < image.GetHeight(); y++)
            for (var x = 0; x < image.GetWidth(); x++)
            {
                var px = image.GetPixel(x, y);
                // Fully transparent pixels are skipped. Swapped pixels keep their original alpha.
                if (px.A8 == 0) continue;
                if (swap.TryGetValue((uint)(px.R8 << 16 | px.G8 << 8 | px.B8), out var to))
                    image.SetPixel(x, y, Color.Color8(to.R, to.G, to.B, (byte)px.A8));
            }
        var recolored = ImageTexture.CreateFromImage(image);
        Cache[key] = recolored;
        return recolored;
    }

    public static Color ToColor(Rgb c) => Color.Color8(c.R, c.G, c.B);
}
