namespace Talvizo.Core.Auth;

/// <summary>Talvizo's password rules: length only, but never the account name itself.</summary>
public static class PasswordRules
{
    /// <summary>Shortest allowed password.</summary>
    public const int MinLength = 8;

    /// <summary>Longest allowed password.</summary>
    public const int MaxLength = 128;

    /// <summary>True if the password is usable for this account: length-valid and not the account name itself.</summary>
    public static bool IsAcceptable(string password, string username)
    {
        // Length is counted in UTF-16 code units, so some characters count as two.
        var length = password.Length;
        // A password that is only whitespace is refused, and so is the account name in any letter
        // case.
        return length >= MinLength && length <= MaxLength &&
               !string.Equals(password, username, StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(password);
    }
}
