using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvizo.Core.Items;

/// <summary>
/// A colour: pure bytes - no rendering library. `Parse` reads a
/// 6-digit hex string.
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>
    /// Expects at least six hex digits with no leading '#'. Anything past the sixth digit is
    /// ignored.
    /// </summary>
    public static Rgb Parse(string hex) => new(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
}

/// <summary>A skin tone: its id, name, colour ramp and whether it is a patron tone.</summary>
public sealed record SkinTone(string Id, string Name, IReadOnlyList<Rgb> Ramp, bool Patron);

/// <summary>A face scar: its id and name.</summary>
public sealed record FaceScar(string Id, string Name);

/// <summary>A name title worn in front of your name, unlocked once the character's total in Stat reaches Needs.</summary>
public sealed record NameTitle(string Id, string Name, Stat Stat, long Needs, string What)
{
    public bool UnlockedBy(CharacterProgress progress) => progress.Total(Stat) >= Needs;
    /// <summary>
    /// A negative have is shown as 0.
    /// </summary>
    public string Requirement(long have) => string.Format(CultureInfo.InvariantCulture, "{0} title: {1:N0} {2} (you have {3:N0})", Name, Needs, What, Math.Max(0L, have));
    public string Before(string name) => Name + " " + name;
}

/// <summary>
/// Look part data: skin tones, face scars and name titles.
/// </summary>
public sealed class LookRules
{
    public const string SkinPrefix = "skin.";
    public const string FacePrefix = "face.";
    public const string TitlePrefix = "title.";

    public string DefaultTone { get; }
    public IReadOnlyList<SkinTone> Tones { get; }
    public IReadOnlyList<FaceScar> Scars { get; }
    public IReadOnlyList<NameTitle> Titles { get; }

    private LookRules(string defaultTone, IReadOnlyList<SkinTone> tones, IReadOnlyList<FaceScar> scars, IReadOnlyList<NameTitle> titles)
    {
        DefaultTone = defaultTone;
        Tones = tones;
        Scars = scars;
        Titles = titles;
    }

    public static readonly LookRules Empty = new("light", Array.Empty<SkinTone>(), Array.Empty<FaceScar>(), Array.Empty<NameTitle>());

    /// <summary>Parses data/looks.json: the rules, or every error found in it.</summary>
    public static (LookRules? Rules, IReadOnlyList<string> Errors) Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, new[] { $"Invalid JSON: {e.Message}" }); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, new[] { "Root must be an object." });
            var errors = new List<string>();

            var tones = new List<SkinTone>();
            foreach (var t in ArrayOf(root, "tones", errors))
            {
                var (id, name, where) = Named(t, "Tone", tones.Select(x => x.Id), errors);
                var ramp = new List<Rgb>();
                foreach (var c in ArrayOf(t, "ramp", errors, where))
                {
                    var hex = c.ValueKind == JsonValueKind.String ? c.GetString() : "";
                    if (Regex.IsMatch(hex, "^[0-9a-fA-F]{6}$")) ramp.Add(Rgb.Parse(hex));
                    else errors.Add($"{where}: ramp colours are 6 hex digits.");
                }
                // The skin recolouring and the scar colours read the first four.
                if (ramp.Count < 4) errors.Add($"{where}: ramp needs at least 4 colours.");
                tones.Add(new SkinTone(id, name, ramp, t.TryGetProperty("patron", out var p) && p.ValueKind == JsonValueKind.True));
            }

            var defaultTone = Str(root, "defaultTone");
            if (tones.All(t => t.Id != defaultTone)) errors.Add("defaultTone must be one of the tones.");

            var scars = new List<FaceScar>();
            foreach (var s in ArrayOf(root, "scars", errors))
            {
                var (id, name, _) = Named(s, "Scar", scars.Select(x => x.Id), errors);
                scars.Add(new FaceScar(id, name));
            }

            var titles = new List<NameTitle>();
            foreach (var t in ArrayOf(root, "titles", errors))
            {
                var (id, name, where) = Named(t, "Title", titles.Select(x => x.Id), errors);
                var statName = Str(t, "stat");
                var stat = Enum.GetValues<Stat>().Select(x => (Stat?)x).FirstOrDefault(x => x.ToString().ToLowerInvariant() == statName);
                if (stat == null) errors.Add($"{where}: stat must be one of {string.Join(", ", Enum.GetNames<Stat>().Select(n => n.ToLowerInvariant()))}.");
                var needs = t.TryGetProperty("needs", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var v) ? v : 0;
                if (needs < 1) errors.Add($"{where}: needs must be a whole number of at least 1.");
                var what = Str(t, "what");
                if (what.Length == 0) errors.Add($"{where}: what is required.");
                titles.Add(new NameTitle(id, name, stat ?? default, needs, what));
            }

            return errors.Count > 0 ? (null, errors) : (new LookRules(defaultTone, tones, scars, titles), errors);
        }
    }

    // The entries of an array property; a missing or non-array one is reported and reads as empty.
    private static IEnumerable<JsonElement> ArrayOf(JsonElement e, string name, List<string> errors, string where = null)
    {
        if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array) return v.EnumerateArray().ToList();
        errors.Add(where == null ? $"'{name}' array is required." : $"{where}: '{name}' array is required.");
        return Array.Empty<JsonElement>();
    }

    // An entry's id (checked with IsValidId and against the ids before it) and its name.
    private static (string Id, string Name, string Where) Named(JsonElement e, string kind, IEnumerable<string> before, List<string> errors)
    {
        var id = Str(e, "id");
        var where = $"{kind} '{id}'";
        if (!IsValidId(id)) errors.Add($"{where}: id must be 1..20 of a-z and _.");
        else if (before.Contains(id)) errors.Add($"{where}: defined more than once.");
        var name = Str(e, "name");
        if (name.Length == 0) errors.Add($"{where}: name is required.");
        return (id, name, where);
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

    /// <summary>The tone by id, or null.</summary>
    public SkinTone Tone(string id) => Tones.FirstOrDefault(t => t.Id == id);

    /// <summary>The scar by id, or null.</summary>
    public FaceScar Scar(string id) => Scars.FirstOrDefault(s => s.Id == id);

    /// <summary>The title by id, or null.</summary>
    public NameTitle Title(string id) => Titles.FirstOrDefault(t => t.Id == id);

    /// <summary>The look entries a picked set stands for: skin.&lt;tone&gt; (omitted when it is the default tone), face.&lt;scar&gt;, title.&lt;title&gt; - for whichever non-null parts exist.</summary>
    public IEnumerable<string> Entries(string tone, string scar, string title = null)
    {
        // The default tone gives no entry, and ids that no tone knows are dropped.
        if (tone != null && tone != DefaultTone && Tone(tone) != null) yield return SkinPrefix + tone;
        if (scar != null && Scar(scar) != null) yield return FacePrefix + scar;
        if (title != null && Title(title) != null) yield return TitlePrefix + title;
    }

    /// <summary>The title a character's look wears, or null: the first known title entry it holds.</summary>
    public NameTitle TitleIn(IEnumerable<string> look) => look.Where(id => id.StartsWith(TitlePrefix, StringComparison.Ordinal)).Select(id => Title(id[TitlePrefix.Length..])).FirstOrDefault(t => t != null);

    /// <summary>The scar tracings' four colours from a tone's ramp: the second colour mixed 55% toward a scar red, the fourth mixed 35% toward a dark red, the first halfway toward a pale pink, and the third at 75% brightness (rounding half to even).</summary>
    public static IReadOnlyList<Rgb> ScarColors(IReadOnlyList<Rgb> ramp)
    {
        // The ramp needs at least four colours, or this throws.
        Rgb shade = ramp[0], mid = ramp[1], tip = ramp[2], hi = ramp[3];
        Rgb darker = new(mix(mid.R, 196, 0.55), mix(mid.G, 84, 0.55), mix(mid.B, 92, 0.55));
        Rgb darkest = new(mix(hi.R, 60, 0.35), mix(hi.G, 20, 0.35), mix(hi.B, 24, 0.35));
        // The largest result is 255·0.5+127.5 = 255, so a byte always holds it.
        Rgb lighter = new((byte)(shade.R * 0.5 + 127.5), (byte)(shade.G * 0.5 + 107), (byte)(shade.B * 0.5 + 107));
        Rgb dimmed = new(dim(tip.R), dim(tip.G), dim(tip.B));
        return new[] { darker, darkest, lighter, dimmed };
    }

    // a moved `t` of the way toward b, truncated.
    internal static byte mix(byte a, int b, double t) => (byte)(a * (1 - t) + b * t);
    /// <summary>
    /// Example: 10 becomes 7.5, which rounds to 8, and 30 becomes 22.5, which rounds to 22.
    /// </summary>
    internal static byte dim(byte v) => (byte)Math.Round(v * 0.75, MidpointRounding.ToEven);

    /// <summary>
    /// Accepts 1 to 20 lowercase ASCII letters or underscores. Digits, dots and empty strings fail.
    /// </summary>
    internal static bool IsValidId(string id) => Regex.IsMatch(id, "^[a-z_]{1,20}$");
}

/// <summary>One changelog entry - a version, a date, a one-line headline and the changes under it.</summary>
public sealed record NewsEntry(string Version, string Date, string Title, IReadOnlyList<string> Items);
