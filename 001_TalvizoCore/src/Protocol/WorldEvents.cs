/*
 * Maps world event kinds to lowercase names, durations, display titles and blurbs. Parse turns a
 * name into a kind, and the other lookups take that kind. All lists the six names Parse accepts,
 * each with its kind, so callers can enumerate them.
 */
namespace Talvizo.Core.Protocol;

public static class WorldEvents
{
    /// <summary>
    /// Lowercases with the invariant culture first, so "Gem_Shower" parses too. Any other name
    /// returns null rather than throwing.
    /// </summary>
    public static WorldEventKind? Parse(string name) => name.ToLowerInvariant() switch
    {
        "ember_flood" => WorldEventKind.EmberFlood,
        "gem_shower" => WorldEventKind.GemShower,
        "seed_hunt" => WorldEventKind.SeedHunt,
        "haunting" => WorldEventKind.Haunting,
        "toxic_waste" => WorldEventKind.ToxicWaste,
        "present_drop" => WorldEventKind.PresentDrop,
        _ => null,
    };

    /// <summary>
    /// Kinds without their own case get 90 seconds, which here covers EmberFlood and SeedHunt.
    /// </summary>
    public static TimeSpan Duration(WorldEventKind kind) => kind switch
    {
        WorldEventKind.GemShower => TimeSpan.FromSeconds(60),
        WorldEventKind.Haunting => TimeSpan.FromSeconds(120),
        WorldEventKind.ToxicWaste => TimeSpan.FromSeconds(1),
        WorldEventKind.PresentDrop => TimeSpan.FromSeconds(120),
        _ => TimeSpan.FromSeconds(90),
    };

    /// <summary>
    /// Only ToxicWaste counts as instant, matching its one-second duration above.
    /// </summary>
    public static bool Instant(WorldEventKind kind) => kind == WorldEventKind.ToxicWaste;

    /// <summary>
    /// An unlisted kind yields an empty string rather than an exception, and Blurb below does the
    /// same.
    /// </summary>
    public static string Title(WorldEventKind kind) => kind switch
    {
        WorldEventKind.EmberFlood => "Ember Flood",
        WorldEventKind.GemShower => "Gem Shower",
        WorldEventKind.SeedHunt => "Seed Hunt",
        WorldEventKind.Haunting => "Haunting",
        WorldEventKind.ToxicWaste => "Toxic Waste",
        WorldEventKind.PresentDrop => "Present Drop",
        _ => "",
    };

    public static string Blurb(WorldEventKind kind) => kind switch
    {
        WorldEventKind.EmberFlood => "Ember Crust covers the sky! One hit breaks it — gems inside.",
        WorldEventKind.GemShower => "Gems are falling all over the world!",
        WorldEventKind.SeedHunt => "Five glowing Mystery Seeds are hidden in this world. Find them!",
        WorldEventKind.Haunting => "Haunted Pumpkins have appeared! Break them: one hides a Haunted Key.",
        WorldEventKind.ToxicWaste => "Green sludge spills over the whole world. One hit breaks it.",
        WorldEventKind.PresentDrop => "Presents have dropped all around! Break them for snowballs and winter treats: one hides a Golden Bell.",
        _ => "",
    };

    /// <summary>
    /// Holds the same six names and kinds that Parse matches, so a kind added to one place has to
    /// be added to the other as well.
    /// </summary>
    public static readonly (string Name, WorldEventKind Kind)[] All =
    [
        ("ember_flood", WorldEventKind.EmberFlood),
        ("gem_shower", WorldEventKind.GemShower),
        ("seed_hunt", WorldEventKind.SeedHunt),
        ("haunting", WorldEventKind.Haunting),
        ("toxic_waste", WorldEventKind.ToxicWaste),
        ("present_drop", WorldEventKind.PresentDrop),
    ];
}
