using Talvizo.Core.World;

namespace Talvizo.Core.Boot;

/// <summary>The account's remembered worlds, newest first: short, clean and unique.</summary>
public static class RecentWorlds
{
    /// <summary>Most remembered worlds per account.</summary>
    public const int MaxEntries = 6;

    /// <summary>A visit to <paramref name="world"/> moves (or adds) it to the front; invalid names leave the list be.</summary>
    public static IReadOnlyList<string> Visit(IEnumerable<string> recent, string world)
    {
        // A null result means the name is invalid, and the list is then only cleaned.
        var normalized = WorldNames.Normalize(world);
        // Prepending before Clean lets Distinct keep the new first copy and drop the older one, so
        // a revisit moves the world to the front.
        return normalized is null ? Clean(recent) : Clean(recent.Prepend(normalized));
    }

    /// <summary>Drops invalid names and duplicates, keeps the order, stops at <see cref="MaxEntries"/>.</summary>
    public static IReadOnlyList<string> Clean(IEnumerable<string> recent) =>
        recent.Select(WorldNames.Normalize).OfType<string>().Distinct(StringComparer.Ordinal).Take(MaxEntries).ToList();
}
