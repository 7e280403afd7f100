using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Client.Presentation;

namespace Talvizo.Client.Ui;

/// <summary>
/// In-game PAGES — a library of own-styled screens (the same panel aesthetic as the
/// inventory; never a stock Godot dialog) opened from a persistent corner button row:
/// inventory (E), errand (G), the Store (S), character (P), quests (Q), journal (J),
/// achievements (Y), locker (O), friends (I). At most one page is open at a time.
/// <para>
/// Each page TAB has its own specialty (<c>Hud.cs</c> holds the core; these partials
/// hold the rest):
/// </para>
/// <list type="table">
/// <item><term><c>Hud.Travel.cs</c></term><description>portal-room menu + travel toast</description></item>
/// <item><term><c>Hud.Events.cs</c></term><description>world events (admin "The Event Horn")</description></item>
/// <item><term><c>Hud.Shop.cs</c></term><description>the Store</description></item>
/// <item><term><c>Hud.Journal.cs</c></term><description>journal, daily quest, bounties, collections</description></item>
/// <item><term><c>Hud.Achievements.cs</c></term><description>Normal/Hard goals checklist</description></item>
/// <item><term><c>Hud.Locker.cs</c></term><description>the villager locker</description></item>
/// <item><term><c>Hud.Social.cs</c></term><description>friends list</description></item>
/// <item><term><c>Hud.ErrandsGoals.cs</c></term><description>errands, goal-contracts, and milestones</description></item>
/// <item><term><c>Hud.Rail.cs</c></term><description>character &amp; help pages + the helpful how-to hints</description></item>
/// <item><term><c>Hud.Markers.cs</c></term><description>overhead name tags + chat-bubble overlays</description></item>
/// <item><term><c>Hud.Weather.cs</c> / <c>Hud.Farming.cs</c></term><description>weather &amp; season + the Inversion countdown</description></item>
/// <item><term><c>Hud.WorldConfig.cs</c></term><description>per-world hover tips and the Hard-mode recipe list</description></item>
/// </list>
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// The emoji picker's suggestions in screen order (the test surface — the
    /// private <c>_emojiChoices</c> list is the same thing, in panel order).
    /// </summary>
    public IReadOnlyList<string> EmojiSuggestionsShown =>
        _emojiSuggest.Visible ? _emojiChoices.Select(e => e.Code).ToList() : Array.Empty<string>();

    /// <summary>The highlighted suggestion's code, if the picker is open.</summary>
    public string? EmojiSuggestionChosen =>
        _emojiSuggest.Visible && _emojiChoices.Count > 0 ? _emojiChoices[_emojiChosen].Code : null;

    /// <summary>The emoji picker's panel on screen (test surface).</summary>
    public Rect2 EmojiSuggestRect => _emojiSuggest.GetGlobalRect();

    /// <summary>The chat field's text as it stands (test surface).</summary>
    public string ChatInputText => _chatInput.Text;

    // ----- Friends -----

    public event Action<string>? FriendRequested;
    public event Action<string, bool>? FriendResponded;
    public event Action<string>? FriendRemoved;

    // ----- Emoji picker (chat) -----

    /// <summary>
    /// Build the picker in the chat box, right above the chat field — a panel in the
    /// inventory's own palette, kept ON the screen (chat sits at the bottom edge).
    /// Suggestions only; what's sent is the code
    /// </summary>
    private void BuildEmojiSuggest(VBoxContainer chatBox, int beforeIndex)
    {
        // TopLevel takes the panel out of the chat box's layout, so it is positioned by hand in
        // UpdateEmojiSuggestions.
        _emojiSuggest = new PanelContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            // Top level: the picker floats above the chat box in screen space —
            // NOT squashed into the chat box (which would push the chatlog and the
            // field over instead of opening upward)
            TopLevel = true,
        };
        // At most six rows tall: the rest scroll. It opens upward, above the chat field.
        _emojiSuggest.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, UiTheme.Accent));
        _emojiScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            CustomMinimumSize = new Vector2(190, 0),
        };
        _emojiRows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _emojiRows.AddThemeConstantOverride("separation", 0);
        _emojiScroll.AddChild(_emojiRows);
        _emojiSuggest.AddChild(_emojiScroll);
        chatBox.AddChild(_emojiSuggest);
        chatBox.MoveChild(_emojiSuggest, beforeIndex);
        // Every edit rebuilds the list, which also resets the highlight to the first row.
        _chatInput.TextChanged += _ => UpdateEmojiSuggestions();
        // Keys only reach the field after GUI routing — so the picker's keys listen
        // on the field itself. No deselect needed: focus stays in the field while
        // the picker is open.
        _chatInput.GuiInput += EmojiSuggestKeys;
    }

    /// <summary>
    /// The shortcode being typed at <paramref name="caret"/>, if any: a <c>:</c> at
    /// the start of a word, possibly with letters after it (<c>"Hi :smi|"</c> → the
    /// range of ":smi"). The picker edits one word — strings in the middle of a line
    /// keep their plain look.
    /// </summary>
    private static (int start, int end)? EmojiWordAt(string text, int caret)
    {
        // The caret is clamped so a stale caret column can't index past the text.
        caret = Math.Clamp(caret, 0, text.Length);
        int start = caret;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
        {
            start--;
        }
        // Needs at least the colon itself before the caret and the colon must start the word;
        // "a:b" or a word with no colon gives null.
        return start < caret && text[start] == ':' ? (start, caret) : null;
    }

    /// <summary>Refresh the picker from the word being typed (web twin: uiEmojiSuggestions).</summary>
    private void UpdateEmojiSuggestions()
    {
        string text = _chatInput.Text;
        // Lines starting with '/' are commands and never get suggestions.
        _emojiWord = text.StartsWith('/') ? null : EmojiWordAt(text, _chatInput.CaretColumn);
        _emojiChoices.Clear();
        if (_emojiWord is { } word)
        {
            string typed = text[word.Start..word.End];
            string name = typed.Trim(':');
            // Admin-only emojis are offered only to admins; a lone ":" lists everything allowed.
            _emojiChoices.AddRange(ChatEmojis.All
                .Where(e => (!e.AdminOnly || OwnRole == StaffRole.Admin)
                    && (typed == ":" || e.Code.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                    // The bare name matches too (:air → :air_helix:)
                    || (name.Length > 0 && e.Id.StartsWith(name, StringComparison.OrdinalIgnoreCase)))));
            // One exact, case-insensitive match is hidden so a completed code doesn't keep the
            // picker open.
            if (_emojiChoices.Count == 1 && string.Equals(_emojiChoices[0].Code, typed, StringComparison.OrdinalIgnoreCase))
            {
                _emojiChoices.Clear();   // already the whole of it — nothing to suggest
            }
        }
        // Old rows are freed at frame end; new ones are added straight after.
        foreach (Node child in _emojiRows.GetChildren())
        {
            child.QueueFree();
        }
        _emojiChosen = 0;
        if (_emojiChoices.Count == 0)
        {
            _emojiSuggest.Visible = false;
            return;
        }
        for (int i = 0; i < _emojiChoices.Count; i++)
        {
            _emojiRows.AddChild(EmojiRow(_emojiChoices[i], i));
        }
        // Each row is 24 px and the height stops at six rows, so seven or more choices scroll.
        _emojiScroll.CustomMinimumSize = new Vector2(190, Math.Min(_emojiChoices.Count, EmojiRowsShown) * EmojiRowHeight);
        _emojiSuggest.Visible = true;
        // Right above the chat field, close to the word — the plain panel floats in
        // screen space (TopLevel), so the chat box's other children keep their place
        _emojiSuggest.ResetSize();
        // Placed 2 px above the chat row, offset by its own height so it opens upward.
        _emojiSuggest.GlobalPosition = _chatRow.GlobalPosition
            - new Vector2(0, _emojiSuggest.GetCombinedMinimumSize().Y + 2);
        ShowEmojiChosen();
    }

    /// <summary>
    /// One suggestion row: the picture beside the shortcode, same as the messages the
    /// row will put in the field — and clickable, the way the web client's is.
    /// </summary>
    private Control EmojiRow(ChatEmoji emoji, int index)
    {
        var row = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 24),
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 8);
        line.AddChild(new TextureRect
        {
            Texture = EmojiArt.Texture(_assets, emoji, OwnLook?.Invoke().Tone ?? ""),
            CustomMinimumSize = new Vector2(20, 20),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        line.AddChild(new Label { Text = emoji.Code, VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore });
        row.AddChild(line);
        // A click puts the emoji in; hovering only moves the highlight, and only when it changes,
        // so rows aren't repainted on every mouse move.
        row.GuiInput += e =>
        {
            if (e is InputEventMouseButton button && button.Pressed && button.ButtonIndex == MouseButton.Left)
            {
                _emojiChosen = index;
                PutChosenEmoji();
                row.AcceptEvent();
            }
            else if (e is InputEventMouseMotion && _emojiChosen != index)
            {
                _emojiChosen = index;
                ShowEmojiChosen();
            }
        };
        return row;
    }

    /// <summary>Replace the typed shortcode with the chosen one's (web twin: uiPutChosenEmoji).</summary>
    public void PutChosenEmoji()
    {
        // Works only while the picker is up with a known word and at least one choice, so a stale
        // Tab or click does nothing.
        if (!_emojiSuggest.Visible || _emojiWord is not var (start, end) || _emojiChoices.Count == 0)
        {
            return;
        }
        string chosen = _emojiChoices[_emojiChosen].Code;
        string text = _chatInput.Text;
        string rest = text[end..];
        // A space is added only when none follows already, so putting the emoji in mid-line never
        // doubles spaces.
        string insert = chosen + (rest.StartsWith(' ') ? "" : " ");   // finish the word for talking
        string result = text[..start] + insert + rest;
        // When the result would pass MaxLength the text is left as it was and the picker stays
        // open.
        if (result.Length > _chatInput.MaxLength)
        {
            return;   // past the field's limit; an emoji never makes a message fail to send
        }
        _chatInput.Text = result;
        // The caret goes after the inserted code and its space, ready for the next word.
        _chatInput.CaretColumn = start + insert.Length;
        HideEmojiSuggestions();
    }

    public void HideEmojiSuggestions()
    {
        _emojiSuggest.Visible = false;
        _emojiChoices.Clear();
        _emojiWord = null;
    }

    public void MoveEmojiChoice(int by)
    {
        if (_emojiChoices.Count == 0)
        {
            return;
        }
        // Adding Count before the modulo keeps -1 from going negative, so Up on the first row
        // wraps to the last.
        _emojiChosen = (_emojiChosen + by + _emojiChoices.Count) % _emojiChoices.Count;
        ShowEmojiChosen();
    }

    /// <summary>Marks the chosen suggestion and scrolls it into view.</summary>
    private void ShowEmojiChosen()
    {
        // The rows of the last rebuild are freed only at the end of the frame, so they are skipped.
        var rows = _emojiRows.GetChildren().OfType<Control>().Where(r => !r.IsQueuedForDeletion()).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].AddThemeStyleboxOverride("panel", i == _emojiChosen
                ? UiTheme.Box(new Color(UiTheme.Accent, 0.25f), UiTheme.Accent, 1, 4, 0)
                : new StyleBoxEmpty());
        }
        if (_emojiChosen < rows.Count)
        {
            _emojiScroll.EnsureControlVisible(rows[_emojiChosen]);
        }
    }

    /// <summary>With suggestions open, Up/Down choose, Tab/Enter put in (web twin: the control block).</summary>
    private void EmojiSuggestKeys(InputEvent e)
    {
        if (!_emojiSuggest.Visible || e is not InputEventKey key || !key.Pressed)
        {
            return;
        }
        switch (key.Keycode)
        {
            case Key.Up: MoveEmojiChoice(-1); break;
            case Key.Down: MoveEmojiChoice(1); break;
            case Key.Tab or Key.Enter or Key.KpEnter: PutChosenEmoji(); break;
            // Other keys go on to the field, so typing goes on as usual and the suggestions follow
            // the word.
            default: return;   // typing steps aside; the suggestions follow the word
        }
        // The handled keys are consumed so Enter doesn't also send the message and Tab doesn't
        // move focus.
        _chatInput.AcceptEvent();
    }
}
