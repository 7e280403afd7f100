namespace Talvizo.Core.World;

/// <summary>Words that no name may hold and that chat shows masked.</summary>
public static class NameFilter
{
    /// <summary>A short plain list; matching ignores case.</summary>
    private static readonly string[] Blocked = ["fuck", "shit", "cunt", "bitch", "nigger", "faggot", "whore", "slut"];

    public static bool IsOffensive(string text) =>
        Blocked.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>The text with each blocked word replaced by asterisks of the same length.</summary>
    public static string Censor(string text)
    {
        foreach (var word in Blocked)
        {
            int at;
            while ((at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase)) >= 0)
                text = string.Concat(text.AsSpan(0, at), new string('*', word.Length), text.AsSpan(at + word.Length));
        }
        return text;
    }
}
