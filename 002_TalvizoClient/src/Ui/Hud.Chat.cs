/*
 * Runs the HUD's chat. It builds a bottom-left overlay that holds a scrolling log of recent lines
 * and an input row, which stays hidden until the chat is opened. AddChat and AddLine store each
 * line in _history and then draw it with ShowLine, while UseChatHistory redraws stored lines
 * without storing them again. Submitted text goes through SendChat, which tries each slash command
 * in turn before sending plain text to the world or as a one-off megaphone message. A staff
 * chat-log panel with tabs and a Load more button is also built and redrawn here. BuildChat and
 * BuildChatLogPanel must run before the other methods, since the rest use the controls they
 * create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Shared.Content;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Builds chatBox as a column: the backing panel wraps the scroll container, which wraps
    /// _chatLog, and below it sits chatRow with the channel button and input. Almost every part
    /// ignores the mouse, so clicks on the chat area reach the game while the chat is closed.
    /// </summary>
    void BuildChat(Control root)
    {
        var chatBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        chatBox.AddThemeConstantOverride("separation", 2);
        // The backing starts hidden and shrinks to its content rather than stretching across the
        // screen.
        _chatBacking = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            Visible = false,
        };
        _chatBacking.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _chatScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _chatScroll.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        // Follow the newest line while the chat is closed, or while the reader is
        // already at the bottom.
        _chatScroll.GetVScrollBar().Changed += () =>
        {
            // Changed fires when the scroll range changes, for example when a new line makes the
            // content taller, so this is the point where the view jumps to the new bottom.
            if (!ChatOpen || _followNewest)
                _chatScroll.ScrollVertical = (int)_chatScroll.GetVScrollBar().MaxValue;
        };
        // The reader counts as at the bottom while within one pixel of it: with MaxValue 500 and
        // Page 200, any value from 299 up keeps _followNewest set. Scrolling further up clears it,
        // so new lines stop pulling the view down.
        _chatScroll.GetVScrollBar().ValueChanged += value =>
            _followNewest = value >= _chatScroll.GetVScrollBar().MaxValue
                - _chatScroll.GetVScrollBar().Page - 1;
        // End alignment with ExpandFill keeps a short log pressed against the bottom edge instead
        // of the top.
        _chatLog = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _chatLog.AddThemeConstantOverride("separation", 0);
        _chatScroll.AddChild(_chatLog);
        _chatBacking.AddChild(_chatScroll);
        chatBox.AddChild(_chatBacking);
        // The input exists from the start, in a row hidden until the chat is opened.
        _chatInput = new LineEdit
        {
            Visible = false,
            MaxLength = ChatText.MaxChars,
            PlaceholderText = "Say something (Enter to send, Esc to close)",
            CustomMinimumSize = new Vector2(ChatLogSize.X - 60, 0),
        };
        // Each edit re-checks whether the typing indicator should be shown.
        _chatInput.TextChanged += _ => UpdateTyping();
        // The chat closes after every submit, including a blank one that SendChat drops.
        _chatInput.TextSubmitted += text => { SendChat(text); CloseChat(); };
        var chatRow = new HBoxContainer { Visible = false };
        _channel = new Button
        {
            Text = "World",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(56f, 0),
            TooltipText = "Switch between your world and a Megaphone message to everyone "
                + "(/sb also works)",
        };
        // Toggles between world chat and the megaphone channel.
        _channel.Pressed += () => SetGlobalChannel(!GlobalChannel);
        chatRow.AddChild(_channel);
        // From here on chatRow alone decides whether the input is seen.
        _chatInput.Visible = true;
        chatRow.AddChild(_chatInput);
        _chatRow = chatRow;
        chatBox.AddChild(chatRow);
        // The emoji suggestions get the row's index in chatBox so they can be placed relative to
        // the input row.
        BuildEmojiSuggest(chatBox, chatRow.GetIndex());
        root.AddChild(chatBox);
        // Drawn under the other HUD panels.
        chatBox.ZIndex = -1;
        _chatBox = chatBox;
        // Grows upward from the bottom edge, whatever height the log currently has.
        chatBox.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft,
            Control.LayoutPresetMode.Minsize, 8);
        chatBox.GrowVertical = Control.GrowDirection.Begin;
    }

    /// <param name="role">Coloured like their nametag.</param>
    public void AddChat(string from, string text, StaffRole role = StaffRole.Player,
        string? tone = null, Color? worldColour = null, string? title = null)
    {
        // A world colour only applies to plain players. Any staff role keeps its role colour even
        // when a world colour is passed.
        Color nameColour = role == StaffRole.Player && worldColour is { } c
            ? c : PlayerAvatar.NameColor(role);
        // Name and message become two spans, so ShowLine always draws a chat message as a rich
        // label.
        AddLine(new ChatLine(
        [
            new ChatSpan(PlayerAvatar.NameText(from, role, title), nameColour),
            new ChatSpan(": " + text, UiTheme.Chat.Text),
        ], tone));
    }

    /// <summary>
    /// One padded backing, used by ChatLineBacking behind every drawn line.
    /// </summary>
    static StyleBoxFlat MakeChatLineBacking()
    {
        var style = new StyleBoxFlat { BgColor = UiTheme.Chat.Backing };
        style.ContentMarginLeft = style.ContentMarginRight = ChatLinePadding;
        style.ContentMarginTop = style.ContentMarginBottom = 1;
        return style;
    }

    /// <summary>Hands the caller's history over. The HUD never rebinds it, so a
    /// caller holding a reference keeps seeing every line.</summary>
    public void UseChatHistory(ChatHistory history)
    {
        // ShowLine does not add to the history, so replaying the stored lines here does not
        // duplicate them.
        _history = history;
        foreach (var chatLine in history.Lines)
            ShowLine(chatLine);
    }

    void AddLine(string line, Color colour) => AddLine(new ChatLine([new ChatSpan(line, colour)]));
    void AddLine(params ChatSpan[] spans) => AddLine(new ChatLine(spans));
    /// <summary>
    /// Stores the line first and then draws it. Server lines that are already saved skip the store
    /// and call ShowLine directly.
    /// </summary>
    void AddLine(ChatLine line)
    {
        _history.Add(line);
        ShowLine(line);
    }

    /// <summary>Draws a line without remembering it, for when it came off the
    /// server and the server saved it.</summary>
    void ShowLine(ChatLine chatLine)
    {
        string line = chatLine.Text;
        // These lists gain one entry for every line shown. The cap on drawn lines further down
        // does not trim them.
        _chatLines.Add(line);
        ChatColoursShown.Add([.. chatLine.Spans.Select(s => s.Colour)]);

        Control content;
        // A line with several spans, or with an emoji in any span, needs the rich emoji label. A
        // single plain span uses a cheaper Label. For example, an info line from AddLine(string,
        // Color) with no emoji takes the Label path.
        if (chatLine.Spans.Count > 1
            || chatLine.Spans.Any(s => ChatEmojis.Has(s.Text)))
        {
            var rich = EmojiArt.Label(
                [.. chatLine.Spans.Select(s => (s.Text, s.Colour))],
                _assets, chatLine.Tone, 12);
            rich.AddThemeColorOverride("font_shadow_color", UiTheme.Chat.Shadow);
            var font = rich.GetThemeFont("normal_font");
            // The summed span widths, plus 2, are capped at the log width minus 8, so a rich line
            // never asks for more room than the log has.
            float width = chatLine.Spans.Sum(s => EmojiArt.Width(s.Text, font, 12)) + 2;
            rich.CustomMinimumSize = new Vector2(Mathf.Min(width, ChatLogSize.X - 8), 0);
            // Records which emoji ids were drawn, one entry per emoji found in each span.
            foreach (var span in chatLine.Spans)
                ChatEmojisShown.AddRange(EmojiArt.Ids(span.Text));
            content = rich;
        }
        else
        {
            var bubble = new Label
            {
                Text = line,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            bubble.AddThemeColorOverride("font_color", chatLine.Spans[0].Colour);
            bubble.AddThemeFontSizeOverride("font_size", 12);
            bubble.AddThemeColorOverride("font_shadow_color", UiTheme.Chat.Shadow);
            // Only a line too long for the log wraps; a short one keeps its own width.
            float width = bubble.GetThemeFont("font")
                .GetStringSize(line, HorizontalAlignment.Left, -1, 12).X + 2;
            // For example, with a log 400 wide the limit is 392. A 450-pixel line wraps at 392,
            // while a 120-pixel line keeps its width of 120.
            if (width > ChatLogSize.X - 8)
            {
                bubble.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                bubble.CustomMinimumSize = new Vector2(ChatLogSize.X - 8, 0);
            }
            content = bubble;
        }
        var backing = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        backing.AddThemeStyleboxOverride("panel", ChatLineBacking);
        backing.AddChild(content);
        _chatLog.AddChild(backing);

        // The newest line has to get in, so the oldest goes.
        while (_chatLog.GetChildCount() > ChatLinesShown)
        {
            var oldest = _chatLog.GetChild(0);
            _chatLog.RemoveChild(oldest);
            oldest.QueueFree();
        }
        // Fits once with the sizes known now, and again after layout has run.
        FitChat();
        // Again once the layout has sized the box to its newest line.
        Callable.From(FitChat).CallDeferred();
    }

    public NewsPanel? News { get; private set; }

    /// <summary>
    /// Does nothing if the panel is already open or the feed has no entries. Closing the panel
    /// clears News and saves the settings only when the seen version actually changes.
    /// </summary>
    public void ShowNews()
    {
        var feed = GameBuild.News;
        if (News is not null || feed.Entries.Count == 0)
            return;
        News = new NewsPanel(feed.Recent, feed.Version) { Name = "News" };
        News.Closed += () =>
        {
            News = null;
            if (_settings is { } settings && settings.NewsSeen != feed.Version)
            {
                settings.NewsSeen = feed.Version;
                settings.Save();
            }
        };
        _root.AddChild(News);
    }

    /// <summary>
    /// The order of the checks matters. The text is trimmed and dropped if blank, then tested as
    /// /news, /help, staff commands, /warp, /go, emotes, /report, /trade, /msg, /r and /sb, then
    /// caught as an unknown command, and only then sent as chat.
    /// </summary>
    public void SendChat(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return;
        if (text.Equals("/news", System.StringComparison.OrdinalIgnoreCase))
        {
            ShowNews();
            return;
        }
        if (text.Equals("/help", System.StringComparison.OrdinalIgnoreCase)
            || text.Equals("/commands", System.StringComparison.OrdinalIgnoreCase))
        {
            foreach (string line in ChatHelp.Lines(OwnRole))
                AddLine(line, UiTheme.Chat.Info);
            return;
        }
        // Parse either returns a command to forward, or a message to show the player. When both
        // are null the text is not a staff command and falls through.
        var (staffCommand, staffInput) = StaffCommandParser.Parse(text);
        if (staffCommand is not null)
        { StaffCommandRequested?.Invoke(staffCommand); return; }
        if (staffInput is not null)
        { AddLine(staffInput, UiTheme.Chat.Info); return; }
        // The length-or-space test keeps a word such as "/warpzone" out of this branch. That word
        // ends up as an unknown command instead.
        if (text.StartsWith("/warp", System.StringComparison.OrdinalIgnoreCase)
            && (text.Length == 5 || text[5] == ' '))
        {
            // A null result from Normalize means the name is not usable, so the usage line is
            // shown.
            var world = WorldNames.Normalize(text[5..].Trim());
            if (world is null)
                AddLine("Use /warp <world name>", UiTheme.Chat.Info);
            else
            {
                AddLine("Warping to " + world + "…", UiTheme.Chat.Info);
                JoinFriendRequested?.Invoke(world);
            }
            return;
        }
        if (text.Equals("/go", System.StringComparison.OrdinalIgnoreCase))
        {
            // The world of the last megaphone message.
            var lastWorld = _history.LastMegaphoneWorld;
            // The world comes from the history's last megaphone message, normalised the same way
            // as a /warp name.
            var world = lastWorld is null ? null : WorldNames.Normalize(lastWorld);
            if (world is null)
                AddLine("No megaphone messages yet: /go takes you to the world of the last one.",
                    UiTheme.Chat.Info);
            else
            {
                AddLine("Going to " + world + "…", UiTheme.Chat.Info);
                JoinFriendRequested?.Invoke(world);
            }
            return;
        }
        // The whole lowered text must be a key, so anything typed after the emote word stops it
        // from matching.
        if (EmoteCommands.TryGetValue(text.ToLowerInvariant(), out var emote))
        {
            EmoteRequested?.Invoke(emote);
            return;
        }
        if (text.StartsWith("/report", System.StringComparison.OrdinalIgnoreCase)
            && (text.Length == 7 || text[7] == ' '))
        {
            // Splits at the first space only: "/report bob spammed chat" gives "bob" and "spammed
            // chat". Empty pieces are dropped, so a name with no reason gives a single piece and
            // the usage line.
            string[] report = text[7..].Trim().Split(' ', 2,
                System.StringSplitOptions.RemoveEmptyEntries);
            if (report.Length != 2 || !AccountNames.IsValid(report[0]))
                AddLine("Use /report <name> <what they did>", UiTheme.Chat.Info);
            else
                PlayerReportRequested?.Invoke(report[0],
                    report[1].Length <= 200 ? report[1] : report[1][..200]);
            return;
        }
        if (text.StartsWith("/trade", System.StringComparison.OrdinalIgnoreCase)
            && (text.Length == 6 || text[6] == ' '))
        {
            string name = text[6..].Trim();
            // The name must be one word: "/trade bob smith" shows the usage line.
            if (name.Length == 0 || name.Contains(' '))
                AddLine("Use /trade <name>", UiTheme.Chat.Info);
            else
                AskTrade(name);
            return;
        }
        // Both prefixes end in a space, so a bare "/msg" misses here and is reported as an unknown
        // command.
        foreach (string command in new[] { "/msg ", "/pm " })
        {
            if (!text.StartsWith(command, System.StringComparison.OrdinalIgnoreCase))
                continue;
            string[] parts = text[command.Length..].Trim().Split(' ', 2,
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                AddLine("Use /msg <name> <message>", UiTheme.Chat.Info);
            else
                PrivateMessageRequested?.Invoke(parts[0], parts[1]);
            return;
        }
        // When a sender is known but the reply is blank, nothing is sent and no line is shown.
        if (text.StartsWith("/r ", System.StringComparison.OrdinalIgnoreCase))
        {
            // Answers whoever messaged you last.
            if (_history.LastMessagedBy is not { } replyTo)
                AddLine("Nobody has messaged you yet.", UiTheme.Chat.Info);
            else if (text[3..].Trim() is { Length: > 0 } reply)
                PrivateMessageRequested?.Invoke(replyTo, reply);
            return;
        }
        // Like /msg, a bare "/sb" with no space misses these prefixes.
        foreach (string command in new[] { "/sb ", "/broadcast " })
        {
            if (!text.StartsWith(command, System.StringComparison.OrdinalIgnoreCase))
                continue;
            // Trimmed first: "/sb   " is not a message.
            if (text[command.Length..].Trim() is { Length: > 0 } message)
                GlobalChatRequested?.Invoke(message);
            return;
        }
        // Anything still starting with / is a command the game does not know.
        if (text.StartsWith('/'))
        {
            // Only the first word is echoed back: "/foo bar" reports "/foo".
            AddLine("Unknown command " + text.Split(' ')[0]
                + ". Type /help to see the commands.", UiTheme.Chat.Info);
            return;
        }
        // On the megaphone channel one message goes out, and then the channel switches back to the
        // world.
        if (GlobalChannel)
        {
            GlobalChatRequested?.Invoke(text);
            // A megaphone is for one message. Typing in the world after one should mean
            // the world, not keep shouting until the /sb is typed again.
            SetGlobalChannel(false);
        }
        else
            ChatSendRequested?.Invoke(text);
    }

    /// <summary>
    /// The event fires only when the state flips, so each keystroke does not raise it again.
    /// </summary>
    void UpdateTyping()
    {
        // Not while a command is being typed, and not when the chat is not open at all.
        string text = _chatInput.Text.TrimStart();
        // TrimStart means a command typed after leading spaces still counts as a command.
        bool typing = ChatOpen && text.Length > 0 && !text.StartsWith('/');
        if (typing == _typingShown)
            return;
        _typingShown = typing;
        TypingChanged?.Invoke(typing);
    }

    public bool TypingShown => _typingShown;

    /// <summary>
    /// Clears any old text, takes keyboard focus and lets the log take the mouse so it can be
    /// scrolled by hand. Following is reset so the view starts at the newest line.
    /// </summary>
    public void OpenChat()
    {
        _chatRow.Visible = true;
        _chatInput.Text = "";
        HideEmojiSuggestions();
        _chatInput.GrabFocus();
        UpdateTyping();
        _chatScroll.MouseFilter = Control.MouseFilterEnum.Stop;
        _chatScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        _followNewest = true;
    }

    /// <summary>
    /// Focus is released before the row is hidden. UpdateTyping then sees the chat closed and turns
    /// the indicator off.
    /// </summary>
    public void CloseChat()
    {
        _chatInput.ReleaseFocus();
        _chatRow.Visible = false;
        UpdateTyping();
        HideEmojiSuggestions();
        // Back to not eating clicks, and back to the newest line.
        _chatScroll.MouseFilter = Control.MouseFilterEnum.Ignore;
        _chatScroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        _followNewest = true;
        // Jumps to the bottom directly, because the range may not change and the Changed handler
        // would then not run.
        _chatScroll.ScrollVertical = (int)_chatScroll.GetVScrollBar().MaxValue;
    }

    /// <summary>One width per line drawn.</summary>
    public IReadOnlyList<float> ChatLineWidths =>
        [.. _chatLog.GetChildren().OfType<Control>().Select(c => c.Size.X)];

    /// <summary>One height per line drawn.</summary>
    public IReadOnlyList<float> ChatLineHeights =>
        [.. _chatLog.GetChildren().OfType<Control>().Select(c => c.Size.Y)];

    /// <summary>
    /// Setting Text from code does not raise TextChanged in Godot, so the suggestions and the
    /// typing state are updated here explicitly. The caret goes to the end of the text.
    /// </summary>
    public void TypeInChat(string text)
    {
        _chatInput.Text = text;
        _chatInput.CaretColumn = text.Length;
        UpdateEmojiSuggestions();
        UpdateTyping();
    }

    /// <summary>
    /// Clamped at the top: from 30, going back 50 gives 0.
    /// </summary>
    public void ScrollChatBack(int pixels) =>
        _chatScroll.ScrollVertical = System.Math.Max(0, _chatScroll.ScrollVertical - pixels);
    public int ChatScrollShown => _chatScroll.ScrollVertical;

    /// <summary>
    /// The first Esc closes the open emoji suggestions and a second one closes the chat. Marking
    /// the event handled keeps other nodes from also acting on it.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (ChatOpen && @event.IsActionPressed("ui_cancel"))
        {
            if (_emojiSuggest.Visible)
                HideEmojiSuggestions();
            else
                CloseChat();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>True when it opened the chat, so the caller can tell it has been read.</summary>
    bool HandleChatKeys(InputEvent @event)
    {
        // A slash opens the chat with "/" already typed and the caret after it. Echo presses are
        // skipped, so holding the key does not fire this again.
        if (!ChatOpen && @event.IsActionPressed("open_chat"))
        { OpenChat(); return true; }
        // Slash also opens it, and opens it already holding what was typed: a command is
        // mostly typed with the slash first.
        if (!ChatOpen && @event is InputEventKey slash
            && slash.Pressed && !slash.Echo && slash.Unicode == '/')
        { OpenChat(); _chatInput.Text = "/"; _chatInput.CaretColumn = 1; return true; }
        return false;
    }

    public string ChatTyped => _chatInput.Text;
    public bool ChatLogVisible => _chatLogPanel.Visible;
    /// <summary>Rows actually drawn, from whichever tab is up.</summary>
    public int ChatLogLinesShown => _chatLogRows.GetChildCount();

    /// <summary>Where a row was said, as its name, its colour and the tab it
    /// collects into.</summary>
    static (string Name, Color Colour, string Tab) ChatPlace(string where) => where switch
    {
        "megaphone" => ("Megaphone", new Color("f0c846"), "Megaphone"),
        _ when where.StartsWith("to ", StringComparison.Ordinal) =>
            ("To " + where[3..], new Color("c88ce6"), "Private"),
        _ => (where.TrimStart('@'), new Color("60a0f0"), "World"),
    };

    /// <summary>
    /// Lays out the staff chat-log panel: the target's name, a line count, a row of tab buttons, a
    /// 600 by 330 scrolling list of rows and Load more, centred on the screen.
    /// </summary>
    void BuildChatLogPanel(Control root)
    {
        _chatLogPanel = MakePanel("Chat log", out var body, HideChatLog);
        _chatLogTitle = new Label();
        _chatLogTitle.AddThemeFontSizeOverride("font_size", 18);
        _chatLogTitle.AddThemeColorOverride("font_color", UiTheme.Accent);
        body.AddChild(_chatLogTitle);
        _chatLogLine = new Label { Modulate = new Color(1f, 1f, 1f, 0.7f) };
        _chatLogLine.AddThemeFontSizeOverride("font_size", 12);
        body.AddChild(_chatLogLine);
        _chatLogTabs = new HBoxContainer();
        _chatLogTabs.AddThemeConstantOverride("separation", 4);
        body.AddChild(_chatLogTabs);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(600, 330),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _chatLogRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _chatLogRows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_chatLogRows);
        body.AddChild(scroll);
        // Asks for another 200 lines, up to 3000.
        _chatLogMore = new Button
        {
            Text = "Load more",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        // Asks for the current count plus the default, capped at the maximum. With the 200 and
        // 3000 above, 400 lines shown asks for 600, and 2900 asks for 3000.
        _chatLogMore.Pressed += () =>
        {
            if (_staffChatLog is { } showing)
                StaffCommandRequested?.Invoke(new StaffCommandRequest(
                    StaffCommand.ChatLog, showing.Target,
                    (uint)System.Math.Min(StaffRules.MaxChatLog, showing.Lines.Count + StaffRules.DefaultChatLog), ""));
        };
        body.AddChild(_chatLogMore);
        root.AddChild(_chatLogPanel);
        _chatLogPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// Only a different target resets the tab. A reply for the same player, such as one from Load
    /// more, keeps the tab that was chosen.
    /// </summary>
    public void ShowChatLog(StaffChatLog log)
    {
        // Another player's log opens on the tab showing everything.
        if (_staffChatLog?.Target != log.Target)
            _chatLogTab = "All";
        _staffChatLog = log;
        // One panel stands in the middle of the screen at a time.
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        HideHistory();
        HideLookup();
        _chatLogPanel.Visible = true;
        RefreshChatLog();
    }

    /// <summary>
    /// Clearing the log also makes Load more do nothing until another log is shown.
    /// </summary>
    public void HideChatLog()
    {
        _chatLogPanel.Visible = false;
        _staffChatLog = null;
    }

    /// <summary>Shows the rows of <paramref name="tab"/>.</summary>
    public void ShowChatLogTab(string tab)
    {
        _chatLogTab = tab;
        RefreshChatLog();
    }

    /// <summary>Redraws the open chat log: its heading, the tabs, the lines of the chosen tab and Load more.</summary>
    void RefreshChatLog()
    {
        // With no log open there is nothing to redraw.
        if (_staffChatLog is not { } log) return;
        _chatLogTitle.Text = log.Target;
        // N0 adds group separators, so 1 gives "1 line" and 1234 gives "1,234 lines", depending on
        // the culture.
        _chatLogLine.Text = $"{log.Lines.Count:N0} line{(log.Lines.Count == 1 ? "" : "s")}";
        // The tab buttons are rebuilt each time, and only the current tab's button starts pressed.
        Clear(_chatLogTabs);
        foreach (var tab in ChatLogTabs)
        {
            var button = new Button { Text = tab, ToggleMode = true, ButtonPressed = tab == _chatLogTab, FocusMode = Control.FocusModeEnum.None };
            button.Pressed += () => ShowChatLogTab(tab);
            _chatLogTabs.AddChild(button);
        }
        Clear(_chatLogRows);
        foreach (var line in log.Lines.Where(InChatLogTab))
            _chatLogRows.AddChild(ChatLogRow(line));
        // Load more asks for at most 3000 lines, so it goes once that many are shown.
        _chatLogMore.Visible = log.More && log.Lines.Count < StaffRules.MaxChatLog;
    }

    /// <summary>
    /// Builds one row: the local time as a short date with the full timestamp in the tooltip, a
    /// badge for where the line was said, and the wrapped text.
    /// </summary>
    Control ChatLogRow(ChatLogLine l)
    {
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel", MakeStyle(new Color(0.12f, 0.16f, 0.26f, 0.95f),
            new Color(0.23f, 0.27f, 0.41f, 1f), 1));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var receivedAt = l.At.ToLocalTime();
        var whenLabel = new Label
        {
            Text = receivedAt.ToString("MMM d HH:mm"),
            CustomMinimumSize = new Vector2(84f, 0),
            Modulate = new Color(1f, 1f, 1f, 0.7f),
            TooltipText = receivedAt.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        whenLabel.AddThemeFontSizeOverride("font_size", 11);
        whenLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        row.AddChild(whenLabel);
        // ChatPlace maps "megaphone" to a gold Megaphone badge and "to bob" to a purple "To bob".
        // Anything else becomes a blue world name with its leading @ signs removed.
        var (placeName, placeColour, _) = ChatPlace(l.Where);
        var placeWidget = new PanelContainer
        {
            CustomMinimumSize = new Vector2(96f, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        // The badge fills with the place colour at a quarter of its brightness, edged in the full
        // colour.
        placeWidget.AddThemeStyleboxOverride("panel", UiTheme.Box(
            new Color(placeColour.R * 0.25f, placeColour.G * 0.25f, placeColour.B * 0.25f, 1f),
            placeColour, 1, 6, 1));
        var placeLabel = new Label
        {
            Text = placeName,
            ClipText = true,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        placeLabel.AddThemeFontSizeOverride("font_size", 11);
        placeLabel.AddThemeColorOverride("font_color", placeColour);
        placeWidget.AddChild(placeLabel);
        row.AddChild(placeWidget);
        var text = new Label
        {
            Text = l.Text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        text.AddThemeFontSizeOverride("font_size", 13);
        row.AddChild(text);
        box.AddChild(row);
        return box;
    }

    public event System.Action<CreativePick>? CreativePickRequested;

    public bool PaletteVisible => _palette.Visible;
    /// <summary>
    /// Counts the palette entries whose third item is visible.
    /// </summary>
    public int PaletteShown => _paletteItems.Count(p => p.Item3.Visible);
}
