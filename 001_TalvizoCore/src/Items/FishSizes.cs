/*
 * Parse turns a JSON table of sizes per fish kind into a FishSizes, or into null plus a list of
 * complaints. Of and Bucket look up a kind, with any "fish." prefix removed from the id, and pick
 * that kind's size for a weight. Fits checks whether that size, plus a margin, fits an area
 * measured in 32-pixel tiles.
 */
using System.Text.Json;

namespace Talvizo.Core.Items;

// The size a caught fish of a given weight is drawn at: the first size at or above its weight,
// or the last size when it outweighs them all. Weight is hundredths of a pound.
public sealed class FishSizes
{
    /// <summary>
    /// Pixel margin added to a fish's length before it is compared with the width in tiles times
    /// 32.
    /// </summary>
    public const int RoomAcross = 16;

    /// <summary>
    /// An empty table: Of gives null for every fish, Bucket gives 0 and Fits gives true.
    /// </summary>
    public static readonly FishSizes None = new (new Dictionary < string, IReadOnlyList < Size >>());
    public const int RoomUpDown = 8;

    private readonly IReadOnlyDictionary < string, IReadOnlyList < Size >> _kinds;

    private FishSizes(IReadOnlyDictionary < string, IReadOnlyList < Size >> kinds)
        => _kinds = kinds;

    public Size Of(string fishId, int weight)
    {
        var kind = fishId.StartsWith("fish." , StringComparison.Ordinal) ? fishId[5..] : fishId;
        if ( ! _kinds.TryGetValue(kind , out var sizes) || sizes.Count == 0)
            return null;
        var lb = weight / 100.0;
        // Example: with sizes at 1.0 and 3.5 lb, a weight of 250 (2.5 lb) picks 3.5, and a weight
        // of 500 falls back to 3.5 as the last size.
        return sizes.FirstOrDefault(s => s.Lb >= lb) ?? sizes[^ 1];
    }

    /// <summary>
    /// The index of the size that Of would pick, or 0 for an unknown kind.
    /// </summary>
    public int Bucket(string fishId, int weight)
    {
        var kind = fishId.StartsWith("fish." , StringComparison.Ordinal) ? fishId[5..] : fishId;
        if ( ! _kinds.TryGetValue(kind , out var sizes) || sizes.Count == 0)
            return 0;
        var lb = weight / 100.0;
        for (var i = 0; i < sizes.Count; i++)
            if (sizes[i].Lb >= lb) return i;
        return sizes.Count - 1;
    }

    public bool Fits(string fishId, int weight, int widthTiles, int heightTiles)
    {
        // A kind with no sizes has nothing to measure, so it fits any area.
        if (Of(fishId , weight) is not {} size)
            return true;
        // Example: a length of 40 plus 16 is 56, which fits a width of 2 tiles (64 px).
        return size.Length + RoomAcross <= widthTiles * 32
         && size.Height + RoomUpDown <= heightTiles * 32;
    }

    // Reads the sizes per fish kind and checks that every weighed item in the catalog has some.
    public static (FishSizes Sizes , IReadOnlyList < string > Complaints ) Parse
        (string json, ItemCatalog items)
    {
        var complaints = new List < string > ();
        var kinds = new Dictionary < string, IReadOnlyList < Size >> (StringComparer.Ordinal);
        try
        {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if ( ! root.TryGetProperty("kinds" , out var kindsJson)
            || kindsJson.ValueKind != JsonValueKind.Object) return (null , ["kinds: missing."]);
        foreach (var kind in kindsJson.EnumerateObject())
        {
            var sizes = new List < Size > ();
            foreach (var s in kind.Value.GetProperty("sizes").EnumerateArray())
                sizes.Add
                    (new (s.GetProperty("lb").GetDouble() , s.GetProperty("length").GetInt32()
                            , s.GetProperty("height").GetInt32()));
            // The sizes must be in ascending order, because Of takes the first size at or above
            // the weight.
            if (sizes.Count == 0
             || sizes.Any(s => s.Length < 1 || s.Height < 1)
             || ! sizes.Select(s => s.Lb).SequenceEqual(sizes.Select(s => s.Lb).Order()))
                complaints.Add($"kinds.{kind.Name}: sizes must be sorted by lb, each at least 1 px.");
            kinds[kind.Name] = sizes;
        }

        // Weighed items drop the first five characters of their id, the length of the prefix that
        // Of strips.
        foreach (var item in items.Items.Where(d => d.Weighed))
            if ( ! kinds.ContainsKey(item.Id[5..]))
                complaints.Add($"items.json fish {item.Id} has no sizes in fish_swim.json.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
                                       or KeyNotFoundException or FormatException)
        {
            // A missing or wrongly typed property also lands here, reported as invalid JSON.
            return (null , [$"not valid JSON: {ex.Message}"]);
        }
        // A single complaint discards the whole table.
        return complaints.Count > 0 ? (null , complaints) : (new FishSizes(kinds) , complaints);
    }

    public sealed record Size(double Lb, int Length, int Height);
}
