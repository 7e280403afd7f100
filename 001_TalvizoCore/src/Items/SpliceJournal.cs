namespace Talvizo.Core.Items;

/// <summary>
/// Where a finding sits in the book. Pure because that has to be one rule the
/// client, its tests and anything that validates them all read, not several
/// copies of a range table that drift.
/// </summary>
public static class SpliceJournal
{
    public const string AllEvent = "journal_all";

    /// <summary>
    /// For example, the "rare" chapter gives "journal_rare".
    /// </summary>
    public static string ChapterEvent(Chapter chapter) => "journal_" + chapter.Id;

    /// <summary>One event per chapter, then the one for the whole book.</summary>
    public static IEnumerable<string> Events => Chapters.Select(ChapterEvent).Append(AllEvent);

    /// <summary>
    /// The chapters in order, each a range of rarity ranks, in one array so a new
    /// chapter hands every consumer its range instead of needing a second copy.
    /// </summary>
    public static readonly IReadOnlyList<Chapter> Chapters =
    [
        new("first", "First Splices", 0, 9),
        new("crafted", "Crafted", 10, 20),
        new("fancy", "Fancy", 21, 45),
        new("rare", "Rare", 46, 90),
        new("showpieces", "Showpieces", 91, int.MaxValue),
    ];

    /// <summary>One range of rarity ranks' worth of findings.</summary>
    public sealed record Chapter(string Id, string Title, int MinRarity, int MaxRarity);

    /// <summary>
    /// The chapter a rarity falls in, by the ranges above. A rarity no range
    /// holds lands in the last chapter.
    /// </summary>
    public static int ChapterOf(int rarity)
    {
        // The first range that holds the rarity wins. A rarity of 45 gives index 2 ("fancy"), and
        // 46 gives index 3.
        for (var i = 0; i < Chapters.Count; i++)
            if (rarity >= Chapters[i].MinRarity && rarity <= Chapters[i].MaxRarity) return i;
        // Negative rarities and rarities in gaps between ranges fall through to here.
        return Chapters.Count - 1;
    }
}
