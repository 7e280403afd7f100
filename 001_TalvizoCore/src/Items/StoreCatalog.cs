using System.Text.RegularExpressions;

namespace Talvizo.Core.Items;

/// <summary>
/// The rolling store, as pure rules.
///
/// Two clients at the same seed and the same cycle have to agree what's on the shelf,
/// so the limits come from here, shared by everything that prints, signs or checks it.
/// </summary>
public sealed partial class StoreCatalog
{
    public const int SupportedSchemaVersion = 1;

    public const int MaxOffers = 64;
    public const int MaxPrice = 1_000_000;
    public const int MaxGrantsPerOffer = 24;
    public const int MaxPoolEntries = 32;
    public const int MaxRolls = 4;
    public const int MaxFixed = 16;

    /// <summary>
    /// Offer ids are 1 to 32 characters of lowercase ASCII letters, digits or underscores, with
    /// nothing else allowed.
    /// </summary>
    [GeneratedRegex("^[a-z0-9_]{1,32}$")]
    public static partial Regex OfferIdPattern();
}

/// <summary>
/// One row the store can fill a rolled slot with. Rolling is a weighted choice, so a
/// heavier row comes up more often than a light one.
/// </summary>
public readonly record struct PoolEntry(string ItemId, int Weight);

/// <summary>
/// Which rows a rolled slot picks from, and how many come off it per cycle.
/// </summary>
public sealed record StoreRoll(int Count, IReadOnlyList<PoolEntry> Pool)
{
    public int TotalWeight => Pool.Sum(p => p.Weight);

    /// <summary>One weighted draw. <paramref name="rng"/> is whatever generator the caller owns.</summary>
    public string Draw(Random rng)
    {
        // The draw covers [0, TotalWeight). With weights 3 and 1, a draw of 0–2 gives the first
        // row and 3 gives the second.
        var at = rng.Next(TotalWeight);
        foreach (var entry in Pool)
        {
            if (at < entry.Weight) return entry.ItemId;
            at -= entry.Weight;
        }
        // This is reached only when the weights don't cover the draw, for example when they are
        // zero. An empty pool throws here.
        return Pool[^1].ItemId;
    }
}
