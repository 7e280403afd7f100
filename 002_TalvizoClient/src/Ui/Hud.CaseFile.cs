/*
 * Drives three parts of the in-game overlay: a notice board, a staff case file, and the chat log.
 * AskedForBoard records the tile the player asked about. ShowBoard opens only for that tile, or
 * refreshes the board already open, and rebuilds its note rows. PinBoardNote and ManageBoard raise
 * BoardRequested against the shown board's tile. ShowCasePanel fills the case panel from a
 * StaffCase and resets picking. A click in the web then either toggles an account in _casePicked
 * or asks for that player's case, and ConfirmCaseBan sends one AskStaff call per target. The chat
 * methods format lines through AddLine, keep the log sized to its contents, and show warnings in a
 * modal dialog.
 */
using Godot;
using static Godot.Control;
using Talvizo.Client.Presentation;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Client.Ui;

/// <summary>
/// The in-game overlay: notice boards, the staff case file and the chat log.
/// Pure presentation.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>The tile of the notice board we asked for, so an answer we
    /// didn't ask for (someone else's, a slow reply) never opens it.</summary>
    public void AskedForBoard(ushort x, ushort y) => _boardAsked = (x, y);

    /// <summary>
    /// Opens or refreshes the board panel from a server state. Reopening means this tile is already
    /// shown and the panel is visible; then the pending ask is not checked, the draft and other
    /// panels are left alone, and focus is not grabbed. Otherwise the board must match _boardAsked
    /// exactly, or the call does nothing. Example: an ask for (4,7) with no board open drops an
    /// answer for (4,8).
    /// </summary>
    public void ShowBoard(BoardState board)
    {
        // Only a board we asked for can open. An update to the one already open
        // is not a new answer; anything else is somebody else's.
        var reopening = ShownBoard is { } shown && shown.X == board.X && shown.Y == board.Y
            && _boardPanel.Visible;
        if (!reopening)
        {
            // A null _boardAsked never equals the board's tile, so with no ask pending only a
            // refresh of the open board gets through.
            if (_boardAsked != (board.X, board.Y))
            {
                return;
            }
        }
        // The ask is used up. After the panel is hidden, a second answer for the same tile will
        // not open it again without a new AskedForBoard.
        _boardAsked = null;
        if (!reopening)
        {
            // A fresh open closes the store, lock, errands and social panels and the text editor.
            // It also drops any draft left from an earlier board.
            HideStore(); HideLock(); HideErrands(); HideSocial();
            CloseTextEditor();
            _boardEdit.Text = "";
        }
        ShownBoard = board;
        // Rows are detached before QueueFree so the container is empty at once; a queued child
        // would otherwise stay laid out until the end of the frame.
        foreach (var child in _boardNotes.GetChildren(false))
        {
            _boardNotes.RemoveChild(child);
            child.QueueFree();
        }
        // The placeholder is a child row but not a note; the status line counts board.Notes, not
        // children.
        if (board.Notes.Count == 0)
        {
            _boardNotes.AddChild(new Label
            {
                Text = "Nothing pinned here yet.",
                Modulate = new Color(1, 1, 1, 0.6f),
            });
        }
        foreach (var note in board.Notes)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var words = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            words.AddThemeConstantOverride("separation", 0);
            words.AddChild(new Label
            {
                Text = note.Text,
                AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(280, 0),
            });
            // PostedAt is Unix seconds, shown in local time in a form such as "3 Mar 14:05".
            var when = DateTimeOffset.FromUnixTimeSeconds(note.PostedAt).ToLocalTime();
            var byline = new Label { Text = $"— {note.Author}, {when:d MMM HH:mm}" };
            byline.AddThemeFontSizeOverride("font_size", 10);
            byline.AddThemeColorOverride("font_color",
                new Color(0.95f, 0.8f, 0.45f, 1));
            words.AddChild(byline);
            row.AddChild(words);
            if (board.CanManage)
            {
                // Each Remove button sends BoardOp.Remove with its own row's note id through
                // ManageBoard.
                var note_ = note.Id;
                var remove = new Button
                {
                    Text = "Remove",
                    FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = SizeFlags.ShrinkCenter,
                };
                remove.Pressed += () => ManageBoard(BoardOp.Remove, note_);
                row.AddChild(remove);
            }
            _boardNotes.AddChild(row);
        }
        // Posting needs room, and either an open board or a manager. Example: on a closed board
        // with 12 notes only a manager can post; at MaxNotes nobody can.
        var full = board.Notes.Count >= BoardState.MaxNotes;
        var postable = !full && (!board.Closed || board.CanManage);
        _boardStatus.Text = $"{board.Notes.Count} / 50 messages"
            + (board.Closed ? " · closed to new messages" : "")
            + (full ? " · full" : "");
        _boardEdit.Editable = postable;
        _boardPin.Disabled = !postable;
        _boardOwnerRow.Visible = board.CanManage;
        _boardClear.Disabled = board.Notes.Count == 0;
        _boardClose.Text = board.Closed ? "Open to messages" : "Close to messages";
        // Up to BoardNotesUnscrolled notes, scrolling is off and the minimum height is 0, so the
        // panel grows to fit. With more notes the list gets a fixed BoardScrollHeight and scrolls.
        var scroll = board.Notes.Count > BoardNotesUnscrolled;
        _boardScroll.VerticalScrollMode = scroll
            ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;
        _boardScroll.CustomMinimumSize = new Vector2(0, scroll ? BoardScrollHeight : 0);
        if (scroll)
        {
            // Deferred because the scroll bar's MaxValue only covers the new rows after layout. It
            // moves the view to the end of the list.
            Callable.From(() => _boardScroll.ScrollVertical =
                (int)_boardScroll.GetVScrollBar().MaxValue).CallDeferred();
        }
        _boardPanel.Visible = true;
        // ResetSize shrinks the panel back to its minimum, so showing a shorter board does not
        // keep the larger size from before.
        _boardPanel.ResetSize();
        // Focus is taken only on a fresh open, and only when posting is allowed.
        if (!reopening && postable)
        {
            _boardEdit.GrabFocus();
        }
    }

    /// <summary>Pins the line in the edit box; text handed over replaces that
    /// line first.</summary>
    public void PinBoardNote(string text = null)
    {
        // Text handed in stays in the box even when nothing is sent, because there is no board or
        // it trims to empty.
        if (text is not null)
        {
            _boardEdit.Text = text;
        }
        var board = ShownBoard;
        var words = _boardEdit.Text.Trim();
        if (board is null || words.Length == 0)
        {
            return;
        }
        // The box is cleared as soon as the request is raised, without waiting for the server; the
        // board comes back through ShowBoard.
        BoardRequested?.Invoke(new BoardPost(board.X, board.Y, words));
        _boardEdit.Text = "";
    }

    /// <summary>
    /// Sends an operation for the shown board's tile. Clear, Open and Close pass Guid.Empty as the
    /// note id.
    /// </summary>
    public void ManageBoard(BoardOp op, Guid noteId)
    {
        var board = ShownBoard;
        if (board is null)
        {
            return;
        }
        BoardRequested?.Invoke(new BoardManage(board.X, board.Y, op, noteId));
    }

    public void HideBoard()
    {
        _boardPanel.Visible = false;
        _boardEdit.ReleaseFocus();
        // With ShownBoard null, the next ShowBoard cannot count as a reopening, so it needs a
        // fresh AskedForBoard.
        ShownBoard = null;
    }

    // ---- staff: case file -------------------------------------------------------

    public bool CasePanelVisible => _casePanel.Visible;

    public Rect2 CasePanelRect => _casePanel.GetGlobalRect();

    /// <summary>
    /// Exposes the live pick list, which changes as names are picked and cleared.
    /// </summary>
    public IReadOnlyList<string> CasePicked => _casePicked;

    /// <summary>The notice board panel: its notes, a line to pin a new one, and
    /// the manager's buttons to clear it or close it to new messages.</summary>
    private void BuildBoard(Control root)
    {
        // The panel's close callback is HideBoard, which also forgets the shown board.
        _boardPanel = MakePanel("Notice Board", out var body, HideBoard);
        _boardStatus = new Label { Modulate = new Color(1, 1, 1, 0.7f) };
        body.AddChild(_boardStatus);

        // The notes sit in a scroll area: it scrolls when there are more notes
        // than shown at once.
        _boardNotes = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(360, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _boardNotes.AddThemeConstantOverride("separation", 4);
        // Horizontal scrolling is off, so the wrapping note labels stay within the column's width.
        _boardScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _boardScroll.AddChild(_boardNotes);
        body.AddChild(_boardScroll);

        var postRow = new HBoxContainer();
        postRow.AddThemeConstantOverride("separation", 6);
        _boardEdit = new LineEdit
        {
            MaxLength = BoardPost.MaxChars,
            PlaceholderText = "Write a message (signed with your name)",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Enter and the Pin button both post whatever is in the box.
        _boardEdit.TextSubmitted += _ => PinBoardNote();
        _boardPin = new Button { Text = "Pin it", FocusMode = Control.FocusModeEnum.None };
        _boardPin.Pressed += () => PinBoardNote();
        postRow.AddChild(_boardEdit);
        postRow.AddChild(_boardPin);
        body.AddChild(postRow);

        _boardOwnerRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _boardOwnerRow.AddThemeConstantOverride("separation", 8);
        _boardClear = new Button { Text = "Clear all", FocusMode = Control.FocusModeEnum.None };
        _boardClear.Pressed += () => ManageBoard(BoardOp.Clear, Guid.Empty);
        _boardClose = new Button { FocusMode = Control.FocusModeEnum.None };
        // The button's action follows the shown board: Open when it is closed, Close otherwise.
        // This matches the label ShowBoard sets.
        _boardClose.Pressed += () => ManageBoard(
            ShownBoard is { Closed: true } ? BoardOp.Open : BoardOp.Close, Guid.Empty);
        _boardOwnerRow.AddChild(_boardClear);
        _boardOwnerRow.AddChild(_boardClose);
        body.AddChild(_boardOwnerRow);
        root.AddChild(_boardPanel);
        _boardPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    private void BuildCasePanel(Control root)
    {
        // Builds, top to bottom: the header, the action buttons, a hidden ban row, then the web
        // and the four text sections side by side.
        _casePanel = MakePanel("Case", out var body, HideCasePanel);
        _caseHeader = new Label();
        _caseHeader.AddThemeFontSizeOverride("font_size", 18);
        body.AddChild(_caseHeader);
        var buttons = new HFlowContainer();
        buttons.AddThemeConstantOverride("h_separation", 6);
        var actions = new (string Label, StaffCommand Command)[]
        {
            ("Watch", StaffCommand.Watch),
            ("Go to", StaffCommand.Summon),
            ("History", StaffCommand.History),
        };
        foreach (var (label, command) in actions)
        {
            var button = new Button { Text = label, FocusMode = Control.FocusModeEnum.None };
            // The name is read at click time, from whichever case is shown. The hours are 0 and
            // the reason is empty.
            button.Pressed += () => AskStaff(command, _case?.Name ?? "", 0, "");
            buttons.AddChild(button);
        }
        var banAccount = new Button { Text = "Ban", FocusMode = Control.FocusModeEnum.None };
        banAccount.Pressed += () => AskCaseBan(StaffCommand.Ban);
        var banWhole = new Button { Text = "Ban computer", FocusMode = Control.FocusModeEnum.None };
        banWhole.Pressed += () => AskCaseBan(StaffCommand.BanPc);
        _casePick = new Button
        {
            Text = "Pick and ban", ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
        };
        // Turning pick mode off resets the picks to just the case's own player, and ShowCaseBanRow
        // then hides the row. Turning it on keeps the list. Example: for case Ana with picks [Bo,
        // Cy], off gives [Ana], and on again shows "Ban 1 account (Ana) for".
        _casePick.Toggled += on =>
        {
            var target = _case?.Name;
            if (!on)
            {
                _casePicked.Clear();
                if (target is not null)
                {
                    _casePicked.Add(target);
                }
                _caseWeb.Picked = null;
            }
            ShowCaseBanRow();
        };
        buttons.AddChild(banAccount);
        buttons.AddChild(banWhole);
        buttons.AddChild(_casePick);
        body.AddChild(buttons);
        _caseBanRow = new HBoxContainer { Visible = false };
        _caseBanRow.AddThemeConstantOverride("separation", 6);
        var banWhat = new Label();
        _caseBanWhat = banWhat;
        // Hours run from 1 to StaffRules.MaxBanHours, starting at 720, which is 30 days.
        var hours = new SpinBox
        {
            MinValue = 1, MaxValue = StaffRules.MaxBanHours, Value = 720, Suffix = "h",
            CustomMinimumSize = new Vector2(110, 0),
        };
        _caseBanHours = hours;
        _caseBanReason = new LineEdit
        {
            PlaceholderText = "Reason", MaxLength = StaffRules.MaxReasonChars,
            CustomMinimumSize = new Vector2(200, 0),
        };
        var confirm = new Button { Text = "Confirm", FocusMode = Control.FocusModeEnum.None };
        confirm.Pressed += ConfirmCaseBan;
        var cancel = new Button { Text = "Cancel", FocusMode = Control.FocusModeEnum.None };
        cancel.Pressed += CancelCaseBan;
        // The order here is the left-to-right order of the row.
        foreach (Control part in new Control[] { banWhat, hours, _caseBanReason, confirm, cancel })
        {
            _caseBanRow.AddChild(part);
        }
        body.AddChild(_caseBanRow);
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 14);
        var webColumn = new VBoxContainer { CustomMinimumSize = new Vector2(400, 0) };
        webColumn.AddChild(Muted("Connection web (click a name to open their case)"));
        _caseWeb = new CaseWeb { CustomMinimumSize = new Vector2(400, 290) };
        _caseWeb.NodeClicked += ClickCaseNode;
        webColumn.AddChild(_caseWeb);
        var webKey = Muted("Red: banned · solid: same computer · dashed: same home internet, same week · gold arrow: gave valuables for nothing");
        webKey.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        webKey.CustomMinimumSize = new Vector2(400, 0);
        webColumn.AddChild(webKey);
        columns.AddChild(webColumn);
        var caseColumn = new VBoxContainer { CustomMinimumSize = new Vector2(330, 0) };
        caseColumn.AddThemeConstantOverride("separation", 4);
        // Adds a muted title and a wrapping label to the case column and returns the label for
        // ShowCasePanel to fill. The call order below fixes the order of the sections.
        Label Case(string title)
        {
            caseColumn.AddChild(Muted(title));
            var text = new Label
            {
                AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(330, 0),
            };
            caseColumn.AddChild(text);
            return text;
        }
        _caseEvidence = Case("Evidence");
        _caseTimeline = Case("Timeline");
        _caseAccount = Case("Account");
        _caseChat = Case("Last chat");
        columns.AddChild(caseColumn);
        body.AddChild(columns);
        root.AddChild(_casePanel);
        _casePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    private static Label Muted(string text)
    {
        var label = new Label { Text = text, Modulate = new Color(1, 1, 1, 0.75f) };
        label.AddThemeFontSizeOverride("font_size", 12);
        return label;
    }

    /// <summary>Shows a player's case: the web of linked accounts, the evidence,
    /// the timeline, the account and the last chat.</summary>
    public void ShowCasePanel(StaffCase found)
    {
        _case = found;
        // Depth > 0 leaves the case's own player out of the banned count. Example: 5 nodes, with
        // two banned among the others, gives "Name · 4 linked, 2 banned".
        var banned = found.Nodes.Count(n => n.Banned && n.Depth > 0);
        // Bullets each line with "· " and joins them with newlines; an empty list shows the
        // fallback text instead.
        string Lines(IReadOnlyList<string> lines, string none) =>
            lines.Count == 0 ? none : string.Join("\n", lines.Select(l => "· " + l));
        _caseHeader.Text = $"{found.Name} · {found.Nodes.Count - 1} linked, {banned} banned";
        _caseEvidence.Text = Lines(found.Evidence, "Nothing found");
        _caseTimeline.Text = Lines(found.Timeline, "Nothing yet");
        _caseAccount.Text = found.Account;
        _caseChat.Text = Lines(found.Chat, "Nothing said since the server started");
        // NoSignal keeps the Toggled handler from re-adding the case's name to the cleared picks.
        _casePick.SetPressedNoSignal(false);
        _casePicked.Clear();
        _caseWeb.Picked = null;
        _caseWeb.ShowCase(found);
        CancelCaseBan();
        _casePanel.Visible = true;
    }

    /// <summary>A click in the case web: with bans picked it toggles that account
    /// in or out of the ban; otherwise it opens that player's case.</summary>
    public void ClickCaseNode(string name)
    {
        // Does nothing until a case is shown.
        if (_case is null)
        {
            return;
        }
        if (_casePick.ButtonPressed)
        {
            // Remove returns false for a name not yet picked, which is then added while under
            // MaxPickedBans. Clicking a picked name unpicks it. Example: A, B, A leaves [B].
            if (!_casePicked.Remove(name) && _casePicked.Count < MaxPickedBans)
            {
                _casePicked.Add(name);
            }
            _caseWeb.QueueRedraw();
            ShowCaseBanRow();
            return;
        }
        // Outside pick mode, clicking the case's own node does nothing; any other name asks for
        // that player's case.
        if (name != _case.Name)
        {
            AskStaff(StaffCommand.Case, name, 0, "");
        }
    }

    private void AskCaseBan(StaffCommand kind)
    {
        var target = _case?.Name;
        if (target is null)
        {
            return;
        }
        // A direct ban leaves pick mode and clears the picks. ConfirmCaseBan then targets only the
        // case's own player, with the kind set here.
        _casePick.SetPressedNoSignal(false);
        _casePicked.Clear();
        _caseWeb.Picked = null;
        _caseWeb.QueueRedraw();
        _caseBanKind = kind;
        _caseBanWhat.Text = kind == StaffCommand.BanPc
            ? "Ban " + target + " and their computers for"
            : "Ban " + target + " for";
        _caseBanRow.Visible = true;
    }

    private void ShowCaseBanRow()
    {
        // Pick mode always uses an account ban, overriding any BanPc left by AskCaseBan. The row
        // shows only with pick mode on and at least one pick, e.g. "Ban 2 accounts (Bo, Cy) for".
        _caseBanKind = StaffCommand.Ban;
        _caseBanRow.Visible = _casePick.ButtonPressed && _casePicked.Count > 0;
        _caseBanWhat.Text =
            $"Ban {_casePicked.Count} account{(_casePicked.Count == 1 ? "" : "s")} ({string.Join(", ", _casePicked)}) for";
    }

    /// <summary>One request per picked account, or one for the case's own player
    /// when no accounts are picked.</summary>
    public void ConfirmCaseBan()
    {
        // Confirm works only while the ban row is showing for an open case.
        if (_case is null || !_caseBanRow.Visible)
        {
            return;
        }
        // The SpinBox value is a double; the cast drops any fraction.
        var hours = (uint)_caseBanHours.Value;
        var reason = _caseBanReason.Text.Trim();
        // In pick mode the picks are copied to a new list. Otherwise the only target is the case's
        // player.
        List<string> names = _casePick.ButtonPressed
            ? [.. _casePicked]
            : [_case.Name];
        foreach (var name in names)
        {
            AskStaff(_caseBanKind, name, hours, reason);
        }
        // After sending, picking and the row are reset, and CancelCaseBan clears the reason.
        _casePick.SetPressedNoSignal(false);
        _casePicked.Clear();
        _caseWeb.Picked = null;
        _caseWeb.QueueRedraw();
        CancelCaseBan();
    }

    private void CancelCaseBan()
    {
        _caseBanRow.Visible = false;
        _caseBanReason.Text = "";
    }

    /// <summary>Selects these accounts in the case web, as if staff had ticked
    /// them; a test hook.</summary>
    public void PickCaseAccounts(params string[] names)
    {
        // Pick mode must be on so each ClickCaseNode toggles a name rather than opening its case.
        // A name given twice ends up unpicked.
        _casePick.ButtonPressed = true;
        foreach (var name in names)
        {
            ClickCaseNode(name);
        }
    }

    /// <summary>Fills the open case panel's ban fields; a test hook.</summary>
    public void FillCaseBan(uint hours, string reason)
    {
        // The SpinBox keeps its value within its 1 to MaxBanHours range.
        _caseBanHours.Value = hours;
        _caseBanReason.Text = reason;
    }

    public void HideCasePanel()
    {
        _casePanel.Visible = false;
        // The pick toggle is not reset here; ShowCasePanel resets it on the next open.
        _case = null;
        _casePicked.Clear();
        CancelCaseBan();
    }

    // ---- chat -------------------------------------------------------------------

    public event Action<string> ChatSendRequested;
    public event Action<string> GlobalChatRequested;
    public event Action<StaffCommandRequest> StaffCommandRequested;
    public event Action<Emote> EmoteRequested;
    public event Action<bool> TypingChanged;
    public event Action<string, string> PlayerReportRequested;
    public event Action<string, string> PrivateMessageRequested;

    public bool GlobalChannel { get; private set; }

    /// <summary>
    /// Returns an empty rect while the log has no lines and its backing is hidden.
    /// </summary>
    public Rect2 ChatLogRect => _chatBacking.Visible ? _chatBacking.GetGlobalRect() : default;

    /// <summary>
    /// Sizes the scroll area to the log's minimum size, capped at ChatLogSize, so a longer log
    /// scrolls. It records the size it fitted for and hides the backing when there are no lines. It
    /// then re-anchors the box bottom-left with an 8-pixel margin, using its minimum size, so the
    /// box grows upward.
    /// </summary>
    private void FitChat()
    {
        var size = _chatLog.GetCombinedMinimumSize();
        _chatFitFor = size;
        _chatScroll.CustomMinimumSize = new Vector2(
            Mathf.Min(size.X, ChatLogSize.X), Mathf.Min(size.Y, ChatLogSize.Y));
        _chatBacking.Visible = _chatLog.GetChildCount() > 0;
        _chatBacking.ResetSize();
        _chatBox.ResetSize();
        _chatBox.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft,
            Control.LayoutPresetMode.Minsize, 8);
    }

    private void KeepChatFitted()
    {
        // Refits only when the log's minimum size has changed since the last fit.
        if (_chatLog.GetCombinedMinimumSize() != _chatFitFor)
        {
            FitChat();
        }
    }

    /// <summary>
    /// Allows one pixel of slack. Example: with MaxValue 600 and a height of 200, the log counts as
    /// showing the newest line from scroll 399.
    /// </summary>
    public bool ChatShowsNewest =>
        _chatScroll.ScrollVertical >= (int)_chatScroll.GetVScrollBar().MaxValue - (int)_chatScroll.Size.Y - 1;

    public Rect2 ChatRect => _chatBox.GetGlobalRect();

    public IReadOnlyList<string> ChatLines => _chatLines;

    public bool ChatOpen => _chatRow.Visible;

    public void SetGlobalChannel(bool @global)
    {
        // This only sets the flag and the look of the input; it sends nothing.
        GlobalChannel = @global;
        _channel.Text = @global ? "Global" : "World";
        _channel.AddThemeColorOverride("font_color", @global ? UiTheme.Chat.Megaphone : UiTheme.Ink);
        _chatInput.PlaceholderText = @global
            ? "Megaphone message to everyone (uses 1 Megaphone)"
            : "Say something (Enter to send, Esc to close)";
    }

    public void AddGlobalChat(string from, string world, string text, StaffRole role = default)
    {
        // Remembers the world of the latest megaphone message in the chat history.
        _history.LastMegaphoneWorld = world;
        AddLine(new ChatSpan[]
        {
            new ChatSpan("[Megaphone] ", UiTheme.Chat.Megaphone),
            new ChatSpan(PlayerAvatar.NameText(from, role, null), PlayerAvatar.NameColor(role)),
            new ChatSpan(" @" + world, UiTheme.Chat.MegaphoneWorld),
            new ChatSpan(": " + text, UiTheme.Chat.Text),
        });
    }

    public void AddLeft(string name) => AddLine(name + " left the world.", UiTheme.Chat.Faint);

    public void AddJoined(string name) => AddLine(name + " joined the world.", UiTheme.Chat.Faint);

    public void AddPrivate(string from, string to, string text, bool mine)
    {
        // Only incoming messages update LastMessagedBy; outgoing lines show the recipient instead.
        if (!mine)
        {
            _history.LastMessagedBy = from;
        }
        AddLine(mine ? "[to " + to + "] " + text : "[from " + from + "] " + text,
            mine ? UiTheme.Chat.PrivateOut : UiTheme.Chat.PrivateIn);
    }

    public void StartMessage(string name)
    {
        OpenChat();
        _chatInput.Text = "/msg " + name + " ";
        // The caret goes after "/msg name ", so typing carries on with the message.
        _chatInput.CaretColumn = _chatInput.Text.Length;
    }

    public void AddSystem(SystemMessageKind kind, string text)
    {
        switch (kind)
        {
            case SystemMessageKind.Notice:
                AddLine("[Server] " + text, UiTheme.Chat.Server);
                // The three broadcast kinds also flash on screen. Achievement, StaffReply and the
                // default kind only go to the log.
                Flash(text);
                return;
            case SystemMessageKind.StaffNotice:
                AddLine("[Staff] " + text, UiTheme.Chat.Staff);
                Flash(text);
                return;
            case SystemMessageKind.WorldEvent:
                AddLine("[Event] " + text, UiTheme.Chat.Event);
                Flash(text);
                return;
            case SystemMessageKind.Achievement:
                AddLine(text, UiTheme.Chat.Event);
                return;
            case SystemMessageKind.StaffReply:
                AddLine(text, UiTheme.Chat.Staff);
                return;
            // A warning goes to the log and also opens a modal dialog.
            case SystemMessageKind.Warning:
                AddLine(text, UiTheme.Chat.Staff);
                ShowWarning(text);
                return;
            default:
                AddLine(text, UiTheme.Chat.Info);
                return;
        }
    }

    /// <summary>
    /// Empty when the dialog was never made or is not showing.
    /// </summary>
    public string WarningShown => _warning is { Visible: true } warning ? warning.DialogText : "";

    private void ShowWarning(string text)
    {
        // The dialog is made once and reused. It is exclusive, so it holds input until dismissed.
        _warning ??= new AcceptDialog
        {
            Title = "Warning",
            OkButtonText = "I understand",
            Exclusive = true,
        };
        // It is added to _root only when it has no parent, so reuse does not add it twice.
        if (_warning.GetParent() is null)
        {
            _root.AddChild(_warning);
        }
        // A new warning replaces the text of one already showing.
        _warning.DialogText = text;
        _warning.PopupCentered();
    }
}
