using System.Globalization;
using System.Text;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

/// <summary>The *rules* of chat text — one place that decides what goes out.</summary>
public static class ChatText
{
    /// <summary>Long enough for a sentence or two; short enough that no one types the
    /// book.</summary>
    public const int MaxChars = 120;

    /// <summary>Deaf to words. Every word keeps its place but loses its meaning: it is
    /// swapped for a muffled sound picked by its length and position.</summary>
    public static string Muffle(string text)
    {
        // Split on single spaces with empty entries dropped, so doubled spaces never turn into
        // empty words; an empty or all-space text muffles to an empty string.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The sound depends on word length plus position, so the same word lands on different
        // sounds at different places: a 4-letter word first gives index 4, "mmm"; second gives 5,
        // "mph".
        return string.Join(' ', words.Select((word, i) => MuffledWords[(word.Length + i) % MuffledWords.Length]));
    }

    private static readonly string[] MuffledWords = { "mmf", "mmph", "mf", "hmmf", "mmm", "mph" };

    /// <summary>Strip what can't be typed-but-read-as-nothing, squeeze the spacing, and
    /// check the result. Null means there is nothing fit to send.
    ///
    /// Control and invisible characters are removed, not replaced: a zero-width space
    /// is not a space you typed, it is a way to pad a message past the length check or
    /// hide a fake name inside it. Symbols (arrows, box-drawing) are left alone —
    /// people use them on purpose. Whatever passes is run through
    /// <see cref="NameFilter"/>.</summary>
    public static string? Clean(string raw)
    {
        var cleaned = new StringBuilder(raw.Length);
        var pendingSpace = false;

        foreach (char c in raw)
        {
            var category = char.GetUnicodeCategory(c);
            // Whitespace is tested before the control check because tab and newline are control
            // characters too; swapped, they would vanish instead of separating words.
            if (char.IsWhiteSpace(c))
            {
                // Collapse any run of whitespace (spaces, tabs, newlines) into one space.
                pendingSpace = cleaned.Length > 0;
                continue;
            }
            if (char.IsControl(c) || category is UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
            {
                continue;
            }
            if (pendingSpace)
            {
                cleaned.Append(' ');
                pendingSpace = false;
            }
            cleaned.Append(c);
        }

        string result = cleaned.ToString();
        // The length is checked after cleaning, so stripped invisible characters never count; an
        // empty result or one over MaxChars gives null before the filter runs.
        return result.Length is > 0 and var length && length <= MaxChars ? NameFilter.Censor(result) : null;
    }
}
