using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;

namespace Talvizo.Shared.Content;

public static class GameBuild
{
    public const string Dev = "dev";       // version label for a client outside an exported build

    /// <summary>
    /// Cached on first read; the file is read at most once per run.
    /// </summary>
    static string _stamp;

    /// <summary>Deploy stamp read from <c>build.txt</c> beside the executable.
    /// Without one (as in the editor) the stamp is <see cref="Dev"/>.</summary>
    public static string Stamp => _stamp ??= ReadStamp();

    static string ReadStamp()
    {
        // A null directory becomes an empty string, so the path falls back to a relative
        // "build.txt".
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "build.txt");
        if (!System.IO.File.Exists(path)) return Dev;

        string s = System.IO.File.ReadAllText(path).Trim();
        // Only a trimmed stamp of 1 to 64 characters counts; an empty or oversized file reads as
        // dev.
        return s.Length is > 0 and <= 64 ? s : Dev; // not a stamp → behave as dev
    }

    /// <summary>
    /// Cached through ??=, so a load that yields Empty is cached too and never retried.
    /// </summary>
    static AchievementRules _achievements;

    /// <summary>The achievement list, loaded once from the game data;
    /// empty when the file is missing or invalid.</summary>
    public static AchievementRules Achievements => _achievements ??= LoadAchievements();

    static AchievementRules LoadAchievements()
    {
        // A missing file gives the empty rules without parsing.
        if (!FileAccess.FileExists("res://data/achievements.json")) return AchievementRules.Empty;
        // Parse returns null rules on invalid input; errors are discarded here.
        return AchievementRules.Parse(FileAccess.GetFileAsString("res://data/achievements.json")).Rules
            ?? AchievementRules.Empty; // a bad file → nothing to unlock, visibly
    }

    static QuestRules _quests;

    /// <summary>The quest list, loaded once from the game data;
    /// empty when the file is missing or invalid.</summary>
    public static QuestRules Quests => _quests ??= !FileAccess.FileExists("res://data/quests.json")
        ? QuestRules.Empty
        : QuestRules.Parse(FileAccess.GetFileAsString("res://data/quests.json")).Rules
            ?? QuestRules.Empty; // a bad file → no standing offers, visibly

    static LookRules _looks;

    /// <summary>The cosmetic catalog, loaded once from the game data;
    /// empty when the file is missing or invalid.</summary>
    public static LookRules Looks => _looks ??= !FileAccess.FileExists("res://data/looks.json")
        ? LookRules.Empty
        : LookRules.Parse(FileAccess.GetFileAsString("res://data/looks.json")).Rules
            ?? LookRules.Empty; // a bad catalog → no cosmetics, visibly

    /// <summary>
    /// Stays null until SetNews, and News reports the empty feed meanwhile.
    /// </summary>
    static NewsFeed _news;

    /// <summary>The release record installed by <see cref="SetNews"/>;
    /// empty until then.</summary>
    public static NewsFeed News => _news ?? NewsFeed.Empty;

    /// <summary>Names this client's release — the version from its news where
    /// it has one, else <see cref="KnownVersion"/>.</summary>
    public static string Version => News.Version.Length > 0 ? News.Version : KnownVersion;

    /// <summary>The host's release tag as this client learned it, or ""
    /// when unknown. <see cref="Version"/>'s fallback.</summary>
    public static string KnownVersion { get; set; } = "";

    /// <summary>Install this client's release record.</summary>
    public static void SetNews(System.Collections.Generic.IReadOnlyList<NewsEntry> entries)
        => _news = NewsFeed.Of(entries);

    /// <summary>Read the release record from the game data. On a missing or
    /// invalid file it returns the empty feed and describes the problem in
    /// <paramref name="error"/>.</summary>
    public static NewsFeed LoadNews(out string error)
    {
        // Null error means success; a returned Empty with a null error does not occur here.
        error = null;
        if (!FileAccess.FileExists("res://data/news.json"))
            { error = "res://data/news.json not found"; return NewsFeed.Empty; }

        var (feed, errors) = NewsFeed.Parse(FileAccess.GetFileAsString("res://data/news.json"));
        // A null feed signals parse failure; every reported error is joined with "; " into one
        // message.
        if (feed == null) { error = "res://data/news.json is invalid: " + string.Join("; ", errors); return NewsFeed.Empty; }

        return feed;
    }
}
