/*
 * Keeps a chat log of lines built from coloured text spans, capped at 100 lines with the oldest
 * dropped first; plain messages become single-span lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Client.Ui;

public readonly record struct ChatSpan(string Text, Godot.Color Colour);

/// <param name="Tone">Optional colour tone for the whole line.</param>
public sealed record ChatLine(IReadOnlyList<ChatSpan> Spans, string? Tone = null)
{
	/// <summary>
	/// Computed once at construction by joining the span texts, e.g. spans "Hi " and "Bob" give "Hi
	/// Bob".
	/// </summary>
	public string Text { get; } = string.Concat(Spans.Select(s => s.Text));
}

/// <summary>Session-local chat log.</summary>
public sealed class ChatHistory
{
	public const int MaxLines = 100;

	private readonly List<ChatLine> _lines = new();

	public IReadOnlyList<ChatLine> Lines => _lines;
	public string? LastMessagedBy { get; set; }
	public string? LastMegaphoneWorld { get; set; }

	/// <summary>
	/// A null colour falls back to the theme's chat text colour.
	/// </summary>
	public void Add(string text, Godot.Color? colour, string? tone = null)
		=> Add(new ChatLine(new[] { new ChatSpan(text, colour ?? UiTheme.Chat.Text) }, tone));

	public void Add(ChatLine line)
	{
		_lines.Add(line);
		if (_lines.Count > MaxLines)
			_lines.RemoveRange(0, _lines.Count - MaxLines);
	}
}
