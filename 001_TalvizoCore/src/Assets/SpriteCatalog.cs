/*
 * Turns sprites JSON into a lookup from sprite ids to atlas cells, with optional connected
 * textures, tile animations, sequences and seat art. Parse works in two stages: atlases, sprites
 * and connected textures are checked first, and only if they produced no diagnostics are the
 * animated, sequences and seats sections checked against the parsed cells. A diagnostic in either
 * stage means no catalog is returned. Once built, Resolve and ResolveConnected turn ids into pixel
 * rectangles from each atlas's cell size and cell height. AnimationFor, SequenceFor, SeatFor and
 * ConnectedFor return null for null or unknown ids.
 */
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Talvizo.Core.Assets;

/// <summary>
/// Hit comes from the exact text "hit". From comes from "from:" followed by a sprite id, which is
/// kept alongside it.
/// </summary>
public enum SequenceTrigger : byte { Hit, From }

/// <summary>Sprite definitions: id -> atlas + cell. Built from sprites.json (validated strictly).</summary>
public sealed partial class SpriteCatalog
{
    /// <summary>
    /// A schemaVersion that is absent, not an int32, or any other number adds a diagnostic, so no
    /// catalog is returned.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Every sprite and connected texture in a returned catalog names an atlas held here, so
    /// Resolve and ResolveConnected index it directly.
    /// </summary>
    private readonly Dictionary<string, AtlasDefinition> _atlases;
    /// <summary>
    /// Col and Row are cell indices, not pixels. Parse keeps them inside the atlas's columns and
    /// rows.
    /// </summary>
    private readonly Dictionary<string, (string Atlas, int Col, int Row)> _sprites;
    private readonly Dictionary<string, ConnectedTexture> _connected;

    /// <summary>Called once per distinct unknown id.</summary>
    public Action<string>? OnMissingSprite { get; set; }

    public IReadOnlyDictionary<string, AtlasDefinition> Atlases => _atlases;
    public IEnumerable<string> SpriteIds => _sprites.Keys;

    /// <summary>
    /// These are not readonly because Parse replaces them in its object initializer. They end up
    /// empty when the JSON has no such section.
    /// </summary>
    private Dictionary<string, TileAnimation> _animated = new(StringComparer.Ordinal);
    private Dictionary<string, TileSequence> _sequences = new(StringComparer.Ordinal);
    private Dictionary<string, SeatArt> _seats = new(StringComparer.Ordinal);

    private SpriteCatalog(Dictionary<string, AtlasDefinition> atlases, Dictionary<string, (string Atlas, int Col, int Row)> sprites, Dictionary<string, ConnectedTexture> connected)
    {
        _atlases = atlases;
        _sprites = sprites;
        _connected = connected;
    }

    public IReadOnlyCollection<ConnectedTexture> Connected => _connected.Values;
    /// <summary>
    /// Matching is case-sensitive, since every map uses the ordinal comparer.
    /// </summary>
    public TileAnimation? AnimationFor(string? id) => id is not null && _animated.TryGetValue(id, out var a) ? a : null;
    public TileSequence? SequenceFor(string? id) => id is not null && _sequences.TryGetValue(id, out var s) ? s : null;
    public SeatArt? SeatFor(string? id) => id is not null && _seats.TryGetValue(id, out var s) ? s : null;
    public ConnectedTexture? ConnectedFor(string? id) => id is not null && _connected.TryGetValue(id, out var c) ? c : null;
    /// <summary>The SpriteRef for one mask of a connected texture (mask 0..15).</summary>
    public SpriteRef ResolveConnected(ConnectedTexture c, int mask)
    {
        // This throws for an atlas id not held by this catalog, so pass textures from Connected or
        // ConnectedFor. The result id has the form id@mask, such as wall.brick@5. Only the
        // texture's first row is addressed here.
        var atlas = _atlases[c.AtlasId];
        // Mask picks the column and the row is fixed, so a 16-wide sheet gives mask 5 at 32px
        // cells the region (160, Row*32, 32, 32). Height uses CellHeight, like plain sprites.
        return new SpriteRef($"{c.Id}@{mask}", atlas, new PixelRect(mask * atlas.CellSize, c.Row * atlas.CellHeight, atlas.CellSize, atlas.CellHeight));
    }

    /// <summary>
    /// A sprite id needs at least one dot. "block.soil" and "block.2x" match, while "soil",
    /// "Block.soil" and "block." do not.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]*(\.[a-z0-9_]+)+$")]
    private static partial Regex SpriteIdPattern();
    /// <summary>
    /// An atlas id is a single lowercase segment with no dots, such as "tiles_a".
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]*$")]
    private static partial Regex AtlasIdPattern();

    public static bool IsValidSpriteId(string id) => SpriteIdPattern().IsMatch(id);

    public bool Contains(string id) => _sprites.ContainsKey(id);

    /// <summary>Resolve an id; unknown -> missing ref (and report). Never throws for bad data.</summary>
    public SpriteRef Resolve(string id)
    {
        // The origin is cell index times cell size. For col 3, row 2, cellSize 16 and cellHeight
        // 24, the region is (48, 48, 16, 24).
        if (_sprites.TryGetValue(id, out var def))
        {
            var atlas = _atlases[def.Atlas];
            return new SpriteRef(id, atlas, new PixelRect(def.Col * atlas.CellSize, def.Row * atlas.CellHeight, atlas.CellSize, atlas.CellHeight));
        }
        // HashSet.Add returns false for an id already seen, so each unknown id is reported once
        // per catalog. The missing ref is still returned on every call.
        if (_reportedMissing.Add(id)) OnMissingSprite?.Invoke(id);
        // A null atlas makes IsMissing true, and the region is left at its default.
        return new SpriteRef(id, null, default);
    }

    private readonly HashSet<string> _reportedMissing = new(StringComparer.Ordinal);

    /// <summary>Parse + validate. Never throws on bad content; returns catalog (if usable) + diagnostics.</summary>
    public static (SpriteCatalog? Catalog, IReadOnlyList<string> Diagnostics) Parse(string json)
    {
        var diags = new List<string>();
        JsonDocument doc;
        // Only malformed JSON and a non-object root stop parsing at once. Every other problem is
        // collected, so a single pass reports them all.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, new[] { "Invalid JSON: " + e.Message }); }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, new[] { "Root must be an object." });
            if (!root.TryGetProperty("schemaVersion", out var sv) || sv.ValueKind != JsonValueKind.Number || !sv.TryGetInt32(out var ver) || ver != SupportedSchemaVersion)
                diags.Add($"schemaVersion must be {SupportedSchemaVersion}.");

            // atlases
            var atlases = new Dictionary<string, AtlasDefinition>(StringComparer.Ordinal);
            if (!root.TryGetProperty("atlases", out var atlasesJson) || atlasesJson.ValueKind != JsonValueKind.Object)
                diags.Add("'atlases' object is required.");
            else foreach (var p in atlasesJson.EnumerateObject())
                {
                    // A bad atlas id skips the entry, so any sprite naming it later also reports
                    // an unknown atlas.
                    if (!AtlasIdPattern().IsMatch(p.Name)) { diags.Add($"Atlas id '{p.Name}' is invalid (lowercase letters, digits, underscore)."); continue; }
                    var path = GetString(p.Value, "path");
                    int cell = GetInt(p.Value, "cellSize"), cols = GetInt(p.Value, "columns"), rows = GetInt(p.Value, "rows");
                    // cellHeight defaults to cellSize when absent. cellSize 16 alone gives 16x16
                    // cells, while adding cellHeight 32 gives cells 16 wide and 32 tall. A
                    // cellHeight that is not an int32 becomes -1 and fails the range check.
                    int cellH = p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("cellHeight", out _) ? GetInt(p.Value, "cellHeight") : cell;
                    if (cellH is < 1 or > 2048) diags.Add($"Atlas '{p.Name}': cellHeight must be 1..2048.");
                    if (string.IsNullOrWhiteSpace(path)) diags.Add($"Atlas '{p.Name}': 'path' is required.");
                    if (cell is < 1 or > 2048) diags.Add($"Atlas '{p.Name}': cellSize must be 1..2048.");
                    if (cols is < 1 or > 256) diags.Add($"Atlas '{p.Name}': columns must be 1..256.");
                    if (rows is < 1 or > 256) diags.Add($"Atlas '{p.Name}': rows must be 1..256.");
                    // The atlas is stored even with out-of-range values, because the diagnostics
                    // already recorded keep the catalog from being returned.
                    atlases[p.Name] = new AtlasDefinition(p.Name, path ?? "", cell, cols, rows) { CellHeight = cellH };
                }

            // sprites
            var sprites = new Dictionary<string, (string Atlas, int Col, int Row)>(StringComparer.Ordinal);
            if (!root.TryGetProperty("sprites", out var spritesJson) || spritesJson.ValueKind != JsonValueKind.Object)
                diags.Add("'sprites' object is required.");
            else foreach (var p in spritesJson.EnumerateObject())
                {
                    // Invalid ids are skipped before the duplicate check, so only well-formed
                    // names can count as duplicates.
                    if (!IsValidSpriteId(p.Name)) { diags.Add($"Sprite id '{p.Name}' is invalid (expected e.g. 'block.soil')."); continue; }
                    // This catches a name repeated inside the JSON object, which EnumerateObject
                    // yields twice. The first definition is kept.
                    if (sprites.ContainsKey(p.Name)) { diags.Add($"Sprite id '{p.Name}' is defined more than once."); continue; }
                    var atlasId = GetString(p.Value, "atlas");
                    int col = GetInt(p.Value, "col"), row = GetInt(p.Value, "row");
                    // An unknown atlas skips the sprite. A missing col or row becomes -1 through
                    // GetInt and fails the bounds test below.
                    if (atlasId is null || !atlases.TryGetValue(atlasId, out var atlas)) { diags.Add($"Sprite '{p.Name}': unknown atlas '{atlasId}'."); continue; }
                    // Bounds are zero-based, so an 8x4 atlas accepts col 0..7 and row 0..3.
                    if (col < 0 || col >= atlas.Columns || row < 0 || row >= atlas.Rows)
                    { diags.Add($"Sprite '{p.Name}': cell ({col},{row}) is outside atlas '{atlasId}' ({atlas.Columns}x{atlas.Rows})."); continue; }
                    sprites[p.Name] = (atlasId, col, row);
                }

            // connected textures: name -> 16 sprites (one tile sheet of {id}@0 … {id}@15) in one atlas
            var connected = new Dictionary<string, ConnectedTexture>(StringComparer.Ordinal);
            if (root.TryGetProperty("connected", out var connectedJson))
            {
                if (connectedJson.ValueKind != JsonValueKind.Object) diags.Add("'connected' must be an object.");
                else foreach (var p in connectedJson.EnumerateObject())
                {
                    var where = $"Connected '{p.Name}'";
                    // Each mask value 0..15 takes its own column, so the atlas must be at least 16
                    // columns wide.
                    const int SheetWidth = 16; // mask 0..15 across

                    // The same-named plain sprite is required, but its absence does not skip this
                    // entry.
                    if (!sprites.ContainsKey(p.Name)) diags.Add($"{where}: needs a plain sprite too (used for icons).");
                    var atlasId = GetString(p.Value, "atlas");
                    int row = GetInt(p.Value, "row");
                    if (atlasId is null || !atlases.TryGetValue(atlasId, out var atlas)) { diags.Add($"{where}: unknown atlas '{atlasId}'."); continue; }
                    if (atlas.Columns < SheetWidth || row < 0 || row >= atlas.Rows) diags.Add($"{where}: needs {SheetWidth} columns and row {row} inside atlas '{atlasId}'.");
                    bool joinsAny = false;
                    var joins = new HashSet<string>(StringComparer.Ordinal);
                    if (p.Value.TryGetProperty("joins", out var joinsJson))
                    {
                        // joins is either the text "any" or an array of valid sprite ids. Each bad
                        // array element adds its own diagnostic. Without joins, the set stays
                        // empty and joinsAny stays false.
                        if (joinsJson.ValueKind == JsonValueKind.String && joinsJson.GetString() == "any") joinsAny = true;
                        else if (joinsJson.ValueKind == JsonValueKind.Array)
                            foreach (var id in joinsJson.EnumerateArray())
                                if (id.ValueKind == JsonValueKind.String && IsValidSpriteId(id.GetString()!)) joins.Add(id.GetString()!);
                                else diags.Add($"{where}: joins must list ids or be \"any\".");
                        else diags.Add($"{where}: joins must list ids or be \"any\".");
                    }
                    // Without frames the texture is static, with one frame and zero seconds, and
                    // the timing checks are skipped.
                    int count = 1; double seconds = 0;
                    if (p.Value.TryGetProperty("frames", out _))
                    {
                        // A frames value that is not an int32 becomes -1. A missing or non-number
                        // seconds becomes -1. Both then fail their ranges.
                        count = GetInt(p.Value, "frames");
                        seconds = p.Value.TryGetProperty("seconds", out var secondsJson) && secondsJson.ValueKind == JsonValueKind.Number ? secondsJson.GetDouble() : -1;
                        // Frame rows run downward from row. Row 4 with 3 frames uses rows 4, 5 and
                        // 6, so the atlas needs at least 7 rows.
                        if (count is < 2 or > 32 || row + count > atlas.Rows) diags.Add($"{where}: frames must be 2..32 and their rows (below row {row}) inside atlas '{atlasId}'.");
                        if (seconds is < 0.02 or > 5) diags.Add($"{where}: seconds must be 0.02..5.");
                    }
                    // The entry is stored even with range errors. atlasId is non-null here because
                    // an unknown atlas already hit continue.
                    connected[p.Name] = new ConnectedTexture(p.Name, atlasId!, row, joins, joinsAny, count, seconds);
                }
                // no two animated connected textures may share a row band (they're separate atlas regions)
                foreach (var c in connected.Values.Where(c => c.Frames > 1))
                    for (int r = c.Row + 1; r < c.Row + c.Frames; r++)
                    {
                        // For Row 2 with Frames 3, rows 3 and 4 are checked. A rival is any other
                        // connected texture in the same atlas whose rows Row..Row+Frames-1 include
                        // that row. A static texture counts only its own row.
                        var rivalConnected = connected.Values.FirstOrDefault(o => o != c && o.AtlasId == c.AtlasId && r >= o.Row && r < o.Row + o.Frames);
                        if (rivalConnected is not null) diags.Add($"Connected '{c.Id}': its frame row {r} of atlas '{c.AtlasId}' is used by connected '{rivalConnected.Id}'.");
                        // A plain sprite on one of these rows clashes whatever its column.
                        foreach (var (id, s) in sprites)
                            if (s.Atlas == c.AtlasId && s.Row == r)
                                diags.Add($"Connected '{c.Id}': its frame row {r} of atlas '{c.AtlasId}' is used by sprite '{id}'.");
                    }
            }

            // Stopping here lets the later sections rely on valid atlas sizes and sprite cells,
            // such as reading atlases[c.Atlas].Columns below.
            if (diags.Count > 0) return (null, diags);

            // animations + sequences + seats (validated against the parsed cells)
            var animated = new Dictionary<string, TileAnimation>(StringComparer.Ordinal);
            if (root.TryGetProperty("animated", out var animatedJson))
            {
                if (animatedJson.ValueKind != JsonValueKind.Object) diags.Add("'animated' must be an object.");
                else foreach (var p in animatedJson.EnumerateObject())
                    {
                        // A missing frames or seconds becomes -1 and fails its range check.
                        int frames = GetInt(p.Value, "frames"); double seconds = p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("seconds", out var secondsJson) && secondsJson.ValueKind == JsonValueKind.Number ? secondsJson.GetDouble() : -1;
                        if (!sprites.TryGetValue(p.Name, out var c)) diags.Add($"Animated '{p.Name}': needs a sprite (its first frame).");
                        else if (frames is < 2 or > 32 || c.Col + frames > atlases[c.Atlas].Columns) diags.Add($"Animated '{p.Name}': frames must be 2..32 and fit along its atlas row.");
                        if (seconds < 0.02 || seconds > 5) diags.Add($"Animated '{p.Name}': seconds must be 0.02..5.");
                        // The entry is added even when invalid, because its diagnostics already
                        // block the catalog.
                        animated[p.Name] = new TileAnimation(frames, seconds);
                    }
            }

            var sequences = new Dictionary<string, TileSequence>(StringComparer.Ordinal);
            if (root.TryGetProperty("sequences", out var sequencesJson))
            {
                if (sequencesJson.ValueKind != JsonValueKind.Object) diags.Add("'sequences' must be an object.");
                else foreach (var p in sequencesJson.EnumerateObject())
                    {
                        var where = $"Sequence '{p.Name}'";
                        var when = GetString(p.Value, "when");
                        // The text after "from:" becomes the source id, so "from:door.closed"
                        // gives "door.closed". Any other text, or no when at all, leaves trigger
                        // null.
                        var trigger = when == "hit" ? (SequenceTrigger?)SequenceTrigger.Hit
                                    : when?.StartsWith("from:", StringComparison.Ordinal) == true ? SequenceTrigger.From : null;
                        var from = trigger == SequenceTrigger.From ? when![5..] : null;
                        if (trigger is null || (from is not null && from.Length == 0)) diags.Add($"{where}: when must be \"hit\" or \"from:<sprite id>\".");
                        if (!sprites.ContainsKey(p.Name)) diags.Add($"{where}: needs a sprite of its own (shown when it's done).");
                        var frames = new List<string>();
                        if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("frames", out var fa) && fa.ValueKind == JsonValueKind.Array)
                            foreach (var f in fa.EnumerateArray())
                            {
                                var id = f.ValueKind == JsonValueKind.String ? f.GetString() : null;
                                if (id is not null && sprites.ContainsKey(id)) frames.Add(id);
                                else diags.Add($"{where}: every frame must be a sprite id in this catalog.");
                            }
                        // Bad frame ids are left out of the list, and each one has already added a
                        // diagnostic.
                        if (frames.Count is < 1 or > 32) diags.Add($"{where}: needs 1..32 frames.");
                        double seconds = p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("seconds", out var secondsJson) && secondsJson.ValueKind == JsonValueKind.Number ? secondsJson.GetDouble() : -1;
                        // lastSeconds falls back to seconds when it is absent or not a number.
                        double last = p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("lastSeconds", out var lastSecondsJson) && lastSecondsJson.ValueKind == JsonValueKind.Number ? lastSecondsJson.GetDouble() : seconds;
                        if (seconds is < 0.02 or > 5 || last is < 0.02 or > 5) diags.Add($"{where}: seconds and lastSeconds must be 0.02..5.");
                        // A sequence without a usable trigger is not stored, though its diagnostic
                        // already blocks the catalog.
                        if (trigger is SequenceTrigger st) sequences[p.Name] = new TileSequence(st, from, frames, seconds, last);
                    }
            }

            var seats = new Dictionary<string, SeatArt>(StringComparer.Ordinal);
            if (root.TryGetProperty("seats", out var seatsJson))
            {
                if (seatsJson.ValueKind != JsonValueKind.Object) diags.Add("'seats' must be an object.");
                else foreach (var p in seatsJson.EnumerateObject())
                    {
                        var where = $"Seat '{p.Name}'";
                        if (!sprites.ContainsKey(p.Name)) diags.Add($"{where}: must be a block sprite id in this catalog.");
                        int sx = 0, sy = 0;
                        // shift must be an array of exactly two int32 numbers. [1] fails this
                        // shape test, and [40, 0] fails the range test below, with the same
                        // message.
                        if (p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("shift", out var sa) || sa.ValueKind != JsonValueKind.Array || sa.GetArrayLength() != 2 || sa[0].ValueKind != JsonValueKind.Number || sa[1].ValueKind != JsonValueKind.Number || !sa[0].TryGetInt32(out sx) || !sa[1].TryGetInt32(out sy))
                            diags.Add($"{where}: shift must be [x, y], each -32..32.");
                        else if (sx is < -32 or > 32 || sy is < -32 or > 32) diags.Add($"{where}: shift must be [x, y], each -32..32.");
                        var cover = GetString(p.Value, "cover");
                        var front = GetString(p.Value, "front");
                        // cover and front are optional. Only a present value must name a known
                        // sprite.
                        foreach (var key in new[] { ("cover", cover), ("front", front) })
                            if (key.Item2 is not null && !sprites.ContainsKey(key.Item2)) diags.Add($"{where}: {key.Item1} must be a sprite id in this catalog.");
                        seats[p.Name] = new SeatArt(sx, sy, cover, front);
                    }
            }

            // On success, the diagnostics list is returned empty alongside the catalog.
            if (diags.Count > 0) return (null, diags);
            return (new SpriteCatalog(atlases, sprites, connected) { _animated = animated, _sequences = sequences, _seats = seats }, diags);
        }
    }

    /// <summary>
    /// Returns null when obj is not an object, or when the property is absent or not a string.
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns -1 in the same cases and for numbers that are not int32, such as 1.5. Every caller's
    /// range check rejects -1, so absence shows up as a range diagnostic.
    /// </summary>
    private static int GetInt(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : -1;
}
