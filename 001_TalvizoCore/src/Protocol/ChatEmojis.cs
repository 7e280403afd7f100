namespace Talvizo.Core.Protocol;

/// <summary>One emoji: what you type in chat, its bundled image id, whether the art is
/// tinted to the player's skin, and whether only admins may use it.</summary>
public sealed record ChatEmoji(string Code, string Id, bool Skin, bool AdminOnly = false);

/// <summary>One piece of a chat line: plain text, or an emoji.</summary>
public readonly record struct ChatPiece(string Text, ChatEmoji? Emoji);

/// <summary>The emoji language: a code in a line renders as its picture. Named codes
/// (:fire:) are known anywhere; the face marks (:) ;D …) and <code>&lt;3</code> only
/// as their own word.</summary>
public static class ChatEmojis
{
    public static readonly IReadOnlyList<ChatEmoji> All = new[]
    {
        new ChatEmoji("<3", "heart", false),
        new ChatEmoji(":)", "smile", true),
        new ChatEmoji(":D", "grin", true),
        new ChatEmoji(":joy:", "joy", true),
        new ChatEmoji(":(", "sad", true),
        new ChatEmoji(":cry:", "cry", true),
        new ChatEmoji(";)", "wink", true),
        new ChatEmoji(":o", "wow", true),
        new ChatEmoji(":angry:", "angry", true),
        new ChatEmoji(":cool:", "cool", true),
        new ChatEmoji(":skull:", "skull", false),
        new ChatEmoji(":fire:", "fire", false),
        new ChatEmoji(":gem:", "gem", false),
        new ChatEmoji(":seed:", "seed", false),
        new ChatEmoji(":thumbsup:", "thumbsup", true),
        new ChatEmoji(":nerd:", "nerd", false),
        new ChatEmoji(":admin:", "admin", false, AdminOnly: true),
    };

    /// <summary>
    /// Longer codes are tried first, so a longer code wins over a shorter one that starts the same
    /// way.
    /// </summary>
    private static readonly ChatEmoji[] ByLength = All.OrderByDescending(e => e.Code.Length).ToArray();

    /// <summary>Defuse the admin-only codes: each one loses its last character, so it
    /// stays plain text.</summary>
    public static string WithoutAdminOnly(string text)
    {
        foreach (var mark in All.Where(e => e.AdminOnly))
            while (text.Contains(mark.Code, StringComparison.Ordinal))
                text = text.Replace(mark.Code, mark.Code[..^1], StringComparison.Ordinal);
        return text;
    }

    /// <summary>A named code (:name:), known anywhere in a line.</summary>
    private static bool Named(ChatEmoji e)
        => (e.Code.Length > 2 && e.Code[0] == ':' && e.Code[^1] == ':');

    /// <summary>Word boundaries, where the word the player typed starts and ends:
    /// a space, or the punctuation a sentence goes on with ("hi :)!" is decorated,
    /// "hi :)world" is not).</summary>
    private static bool EdgeBefore(string text, int i) => i == 0 || char.IsWhiteSpace(text[i - 1]);
    private static bool EdgeAfter(string text, int end)
        => end == text.Length || char.IsWhiteSpace(text[end])
            || text[end] is '!' or ',' or '.' or '?';

    /// <summary>True when the text has anything to draw.</summary>
    public static bool Has(string text) => Split(text).Any(p => p.Emoji is not null);

    /// <summary>The line in order: each code known to this game a piece with its image,
    /// the rest text as given. A face mark inside a longer word stays text; the others
    /// in the same line still render.</summary>
    public static IReadOnlyList<ChatPiece> Split(string text)
    {
        var pieces = new List<ChatPiece>();
        var plain = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length;)
        {
            // Comparing with CompareOrdinal at offset i avoids a substring. A code that runs past
            // the end of the text does not match.
            var emoji = ByLength.FirstOrDefault(e => string.CompareOrdinal(text, i, e.Code, 0, e.Code.Length) == 0
                && (Named(e) || (EdgeBefore(text, i) && EdgeAfter(text, i + e.Code.Length))));
            // Unmatched characters go into one text piece, so text pieces are never empty and two
            // never follow each other.
            if (emoji is null) { plain.Append(text[i++]); continue; }
            if (plain.Length > 0) { pieces.Add(new ChatPiece(plain.ToString(), null)); plain.Clear(); }
            pieces.Add(new ChatPiece(emoji.Code, emoji));
            i += emoji.Code.Length;
        }
        if (plain.Length > 0) pieces.Add(new ChatPiece(plain.ToString(), null));
        return pieces;
    }
}
