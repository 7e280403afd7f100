using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvizo.Core.Items;

/// <summary>The News Feed, newest first.</summary>
public sealed partial class NewsFeed
{
    /// <summary>Newest first.</summary>
    public IReadOnlyList<NewsEntry> Entries { get; }

    // Length caps. Keep them equal to News.Frame's in the web app.
    public const int MaxEntries = 200;
    public const int MaxItems = 20;
    public const int MaxText = 200;

    /// <summary>How many stories show without opening the feed — the feed's
    /// own resting size on the Home screen, and the cap on a What's New panel.</summary>
    public const int RecentShown = 3;

    /// <summary>The current version: the newest entry's, or empty when there is none.</summary>
    public string Version => Entries.Count > 0 ? Entries[0].Version : "";

    private NewsFeed(IReadOnlyList<NewsEntry> entries) => Entries = entries;

    /// <summary>A feed holding exactly these entries.</summary>
    public static NewsFeed Of(IReadOnlyList<NewsEntry> entries) =>
        new(entries.ToList());

    /// <summary>The zone release days are counted in; News.Frame mirrors it.</summary>
    public static readonly TimeSpan ReleaseZone = TimeSpan.FromHours(1); // CET

    /// <summary>Today's day, in the release zone and not UTC.</summary>
    public static DateOnly ReleaseDay(DateTimeOffset now) =>
        DateOnly.FromDateTime(now.ToOffset(ReleaseZone).DateTime);

    /// <summary>Entries a given day is old enough to print.</summary>
    public NewsFeed OutBy(DateOnly today) => new(
        Entries.Where(e => DateOnly.ParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) <= today).ToList());

    /// <summary>The resting feed: the newest stories, up to RecentShown.</summary>
    public IReadOnlyList<NewsEntry> Recent => Entries.Take(RecentShown).ToList();

    /// <summary>
    /// The stories a player has not seen: those <em>above</em> the version they
    /// last saw, still capped at RecentShown.  Unseen <em>is</em> a prefix of
    /// <see cref="Entries"/> — it is the ordering that makes "above" mean "since" —
    /// so there is one list, the feed's own, and nothing is kept in step with it.
    /// </summary>
    /// <param name="seenVersion">The entry's Version the player saved.</param>
    public IReadOnlyList<NewsEntry> Since(string seenVersion)
    {
        // Entries are newest first, so the index of the seen version is also the count of newer
        // entries. With 1.4, 1.3, 1.2 and a seen 1.2, index is 2 and the first two are unseen.
        var index = Entries.ToList().FindIndex(e => e.Version == seenVersion);
        // A version that is empty or no longer listed matches nothing, so every entry counts as
        // unseen, still capped at RecentShown below.
        var unseen = index >= 0 ? Entries.Take(index) : Entries;
        return unseen.Take(RecentShown).ToList();
    }

    // Versions are plain digit runs: two or three parts of one to three digits.
    [GeneratedRegex(@"^[0-9]{1,3}(\.[0-9]{1,3}){1,2}\z")]
    private static partial Regex VersionPattern();

    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}\z")]
    private static partial Regex DatePattern();

    /// <summary>Whether the text is a version like 1.2 or 1.2.3.</summary>
    public static bool IsVersion(string version) => VersionPattern().IsMatch(version);

    /// <summary>Whether the text is a real day written as YYYY-MM-DD.</summary>
    public static bool IsDate(string date) =>
        DatePattern().IsMatch(date) && DateOnly.TryParseExact(date, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Parses data/news.json: the feed, or every error found in it.</summary>
    public static (NewsFeed? Feed, IReadOnlyList<string> Errors) Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { return (null, [$"Invalid JSON: {e.Message}"]); }

        // Disposal waits until here because the elements read below borrow the document's memory.
        using (doc)
        {
            // A root that is not an object, or news that is not an array, stops parsing at once
            // with a single error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("news", out var news) || news.ValueKind != JsonValueKind.Array)
                return (null, ["'news' array is required."]);

            var errors = new List<string>();
            var entries = new List<NewsEntry>();
            var versions = new HashSet<string>(StringComparer.Ordinal);

            foreach (var e in news.EnumerateArray())
            {
                string Field(string p) => Str(e, p);
                var version = Field("version");
                var date = Field("date");
                var title = Field("title");
                var items = new List<string>();
                var tag = $"News '{version}'";

                // Only well-formed versions go into the duplicate set, so a bad version is
                // reported once for its shape and never again as a repeat.
                if (!VersionPattern().IsMatch(version)) errors.Add($"{tag}: version must look like 1.2 or 1.2.3.");
                else if (!versions.Add(version)) errors.Add($"{tag}: listed more than once.");

                // The pattern alone passes 2024-02-30; the exact parse rejects days that do not
                // exist, and the pattern stops the parse from taking other spellings.
                if (!DatePattern().IsMatch(date) || !DateOnly.TryParseExact(date, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    errors.Add($"{tag}: date must be a real day, YYYY-MM-DD.");

                // A missing or non-string title reads as empty through Str, so it fails here
                // rather than throwing.
                if (title.Length is < 1 or > MaxText)
                    errors.Add($"{tag}: title must be 1..{MaxText} characters.");

                if (e.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                    foreach (var i in its.EnumerateArray()) items.Add(i.ValueKind == JsonValueKind.String ? i.GetString()! : "");

                // A missing items property leaves the list empty, which fails the lower bound.
                if (items.Count is < 1 or > MaxItems || items.Any(i => i.Length is < 1 or > MaxText))
                    errors.Add($"{tag}: needs 1..{MaxItems} items of 1..{MaxText} characters.");

                // Entries are kept even when they have errors so later checks, such as order and
                // total count, still run and report everything in one pass.
                entries.Add(new NewsEntry(version, date, title, items));
            }

            if (entries.Count is < 1 or > MaxEntries)
                errors.Add($"There must be 1..{MaxEntries} entries.");

            // Dates must not rise down the list; entries sharing a day are allowed.
            for (var k = 1; k < entries.Count; k++)
                if (string.CompareOrdinal(entries[k].Date, entries[k - 1].Date) > 0)
                    errors.Add($"News '{entries[k].Version}': entries must be newest first.");

            // Any error discards the whole feed; a feed is returned only when every entry passed.
            return errors.Count > 0 ? (null, errors) : (new NewsFeed(entries), errors);
        }
    }

    /// <summary>
    /// Absent and wrong-typed properties both yield empty text, which every caller treats as
    /// invalid.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>A feed with no entries.</summary>
    public static readonly NewsFeed Empty = new([]);
}
