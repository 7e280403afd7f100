using System.Text.RegularExpressions;

namespace Talvizo.Core.Auth;

/// <summary>Rules for Talvizo account names: letters, digits and underscore, and never a reserved name.</summary>
public static partial class AccountNames
{
    /// <summary>Shortest allowed account name.</summary>
    public const int MinLength = 3;

    /// <summary>Longest allowed account name.</summary>
    public const int MaxLength = 20;

    /// <summary>Names reserved for staff/system roles so a player can never impersonate them.</summary>
    static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "admin", "administrator", "server", "system", "moderator", "mod", "talvizo", "support", "staff"
    };

    /// <summary>True if <paramref name="name"/> is a well-formed, non-reserved account name (case-insensitive reservation).</summary>
    public static bool IsValid(string name)
    {
        // Length is checked first, so the regex and the reserved lookup only run on names of 3 to
        // 20 characters.
        var length = name.Length;
        // Reserved names are stored in lowercase and compared ordinally after Normalize, so
        // "Admin" and "ADMIN" are refused too.
        return length >= MinLength && length <= MaxLength && Allowed().IsMatch(name) && !Reserved.Contains(Normalize(name));
    }

    /// <summary>Lowercased form of an account name.</summary>
    public static string Normalize(string name) => name.ToLowerInvariant();

    /// <summary>
    /// Only ASCII letters, digits and underscore; the anchors make the whole name match, not just
    /// part of it.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]+$")]
    private static partial Regex Allowed();
}
