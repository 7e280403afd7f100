using System.Text.RegularExpressions;

namespace Talvizo.Core.World;

public static partial class WorldNames
{
    /// <summary>
    /// The worlds that split into instances, in lobby order.
    /// </summary>
    public static readonly IReadOnlyList<string> SplitWorlds = [Start, HauntedRun, Frostpeak];
    public const int MinLength = 2;
    public const int MaxLength = 24;
    public const string Jail = "JAIL";

    /// <summary>
    /// Event worlds. A copy of one counts as its base.
    /// </summary>
    public const string HauntedRun = "HAUNTED";

    public const string Frostpeak = "FROSTPEAK";
    public static bool IsEventWorld(string name) => BaseOf(name) is HauntedRun or Frostpeak;

    /// <summary>
    /// Copy numbers run 1..99. Leading zeros and _0 do not match, so START_05 and START_0 stay
    /// ordinary names.
    /// </summary>
    [GeneratedRegex("^(START|HAUNTED|FROSTPEAK)_([1-9][0-9]?)$")]
    private static partial Regex CopyName();

    /// <summary>The base a copy name descends from, or the name itself for one that is no copy: START_2
    /// is START; START is START; ABC_2 is ABC_2.</summary>
    public static string BaseOf(string name) =>
        CopyName().Match(name) is { Success: true } match ? match.Groups[1].Value : name;

    /// <summary>Whether the name is a copy of one of the splits, as opposed to a player's own world that
    /// merely ends in _2.</summary>
    public static bool IsInstance(string name) => CopyName().IsMatch(name);

    /// <summary>
    /// Whether the name is one of the worlds that split into instances. A player's own world never
    /// splits.
    /// </summary>
    public static bool Splits(string name) => SplitWorlds.Contains(name);

    /// <summary>Copy 0 is the base name itself.</summary>
    public static string CopyOf(string baseName, int n) => n == 0 ? baseName : $"{baseName}_{n}";

    /// <summary>
    /// MaxCopies matches the regex's one-or-two-digit range of 1..99.
    /// </summary>
    public const int CopySize = 25;

    public const int MaxCopies = 99;

    public const string Start = "START";

    /// <summary>
    /// Trade worlds that stay open under a closed trade prefix.
    /// </summary>
    public static readonly IReadOnlySet<string> OpenTradeWorlds = new HashSet<string>(StringComparer.Ordinal)
    {
        "BUYWINGS",
    };

    /// <summary>
    /// The closed trade worlds' prefixes. A name under one that is not open is a closed trade world.
    /// </summary>
    public static readonly string[] ClosedTradePrefixes = ["BUY", "SELL"];

    /// <summary>
    /// Prefix matching is ordinal and uppercase, so it expects an already normalized name. BUYWINGS
    /// is exempt, but BUYWINGSX is not.
    /// </summary>
    public static bool IsClosedTradeWorld(string name) =>
        !OpenTradeWorlds.Contains(name) && ClosedTradePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// System names no world may take.
    /// </summary>
    private static readonly HashSet<string> Reserved =
    [
        "ADMIN", "SERVER", "SYSTEM", "MODERATOR", "TALVIZO",
        "NULL", "NONE", "EXIT",
    ];

    /// <summary>
    /// The lookahead requires at least one letter or digit, so a name made only of underscores is
    /// rejected.
    /// </summary>
    [GeneratedRegex("^(?=.*[A-Z0-9])[A-Z0-9_]+$")]
    private static partial Regex Allowed();

    /// <summary>
    /// Every copy name contains '_', so banning it here keeps players from making a name that
    /// parses as an instance.
    /// </summary>
    public static bool PlayersMayMake(string normalizedName) =>
        !normalizedName.Contains('_');

    /// <summary>The normalized form, or null if the name is unusable.</summary>
    public static string? Normalize(string input)
    {
        // The length is checked after trimming and uppercasing, so surrounding spaces do not count
        // toward MinLength..MaxLength.
        string s = input.Trim().ToUpperInvariant();
        if (s.Length is < MinLength or > MaxLength)
            return null;
        if (!Allowed().IsMatch(s) || Reserved.Contains(s))
            return null;
        if (NameFilter.IsOffensive(s))
            return null;
        return s;
    }
}
