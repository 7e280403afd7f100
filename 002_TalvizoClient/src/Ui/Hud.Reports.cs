/*
 * Drives the staff moderation panels of the HUD: a reports list with a detail pane, a look-up
 * panel for linked accounts and owned worlds, and read-only views of the staff panel's state.
 * BuildReportsPanel and BuildLookupPanel create the controls held in fields, so they must run
 * before any Show method. ShowReports stores a StaffReports snapshot and picks a chosen report,
 * ShowReportCards rebuilds the cards and then ShowChosenReport fills the detail pane, and clicking
 * a card re-enters that chain through ChooseReport. Action buttons read Chosen() at press time and
 * send staff requests. ShowAlts and ShowWorlds both start with OpenLookup, then add LookupRow rows
 * and record LookupNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using Talvizo.Core;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    // ---------- reports ----------

    private void BuildReportsPanel(Control root)
    {
        // HideReports is handed to MakePanel along with the title, and the panel's content goes
        // into the returned box.
        _reportsPanel = MakePanel("Reports", out var box, HideReports);

        var head = new HBoxContainer();
        _reportsTitle = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill, Modulate = new Color(1, 1, 1, 0.75f) };
        _reportSort = new Button { Text = "Newest first", FocusMode = FocusModeEnum.None };
        // Toggles between the two sort modes, relabels the button with the mode now in use, and
        // rebuilds the cards; the default is newest first.
        _reportSort.Pressed += () => { _reportsByCount = !_reportsByCount; _reportSort.Text = _reportsByCount ? "Most reports first" : "Newest first"; ShowReportCards(); };
        head.AddChild(_reportsTitle);
        head.AddChild(_reportSort);
        box.AddChild(head);

        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 12);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(260, 300), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _reportCards = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _reportCards.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_reportCards);
        body.AddChild(scroll);

        var detail = new VBoxContainer { CustomMinimumSize = new Vector2(330, 0) };
        detail.AddThemeConstantOverride("separation", 4);
        // ReportLine appends each label to detail as it is made, so the order of these calls and
        // the Muted headings sets the vertical layout of the pane; the action row is appended
        // after them.
        _reportHead = ReportLine(16, 1f);
        _reportOthers = ReportLine(12, 0.7f);
        detail.AddChild(Muted("Reason"));
        _reportReason = ReportLine(13, 1f);
        detail.AddChild(Muted("What they said just before"));
        _reportChat = ReportLine(12, 1f);

        var actions = new HFlowContainer();
        actions.AddThemeConstantOverride("h_separation", 6);
        // Each action looks up the chosen report when pressed and does nothing if none is chosen;
        // Go to sends the report number with an empty target, while Warn and Mute send the target
        // name, Mute with 10 and the report's reason.
        Helper("Go to", () => { if (Chosen() is { } r) AskStaff(StaffCommand.GoReport, "", r.Number, ""); });
        Helper("Warn", () => { if (Chosen() is { } r) StaffCommandRequested?.Invoke(new StaffCommandRequest(StaffCommand.Warn, r.Target, 0, "")); });
        Helper("Mute 10 min", () => { if (Chosen() is { } r) StaffCommandRequested?.Invoke(new StaffCommandRequest(StaffCommand.Mute, r.Target, 10, r.Reason)); });
        _reportCase = Helper("Case", () =>
        {
            // Case needs at least Moderator; this check blocks the request even when the button is
            // visible.
            if (OwnRole < StaffRole.Moderator || Chosen() is not { } r) return;
            AskStaff(StaffCommand.Case, r.Target, 0, "");
        });
        _reportClose = Helper("Close report", CloseChosenReports);
        detail.AddChild(actions);
        _reportDetail = detail;

        body.AddChild(detail);
        box.AddChild(body);

        root.AddChild(_reportsPanel);
        _reportsPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);

        // These local helpers capture detail and actions, which are assigned before the first call
        // to either.
        Label ReportLine(int fontSize, float alpha)
        {
            var line = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(330, 0), Modulate = new Color(1, 1, 1, alpha) };
            line.AddThemeFontSizeOverride("font_size", fontSize);
            detail.AddChild(line);
            return line;
        }

        Button Helper(string text, Action pressed)
        {
            var button = new Button { Text = text, FocusMode = FocusModeEnum.None };
            button.Pressed += pressed;
            actions.AddChild(button);
            return button;
        }
    }

    public void ShowReports(StaffReports reports)
    {
        // A snapshot that is not open is ignored only while the panel is hidden; once the panel is
        // visible every snapshot is applied, and an open one also shows the panel.
        if (!reports.Open && !_reportsPanel.Visible) return;
        _reports = reports;

        // Drops a chosen number that is no longer in the list, then falls back to the newest
        // report, the one with the smallest MinutesAgo; with reports at 5, 2 and 30 minutes, the
        // one at 2 is chosen.
        if (_reportChosen is { } chosen && reports.Reports.All(r => r.Number != chosen)) _reportChosen = null;
        _reportChosen ??= reports.Reports.Count == 0 ? null : reports.Reports.OrderBy(r => r.MinutesAgo).First().Number;

        _reportsTitle.Text = reports.Reports.Count == 0 ? "No open reports" : $"{reports.Reports.Count} open";
        _reportCase.Visible = OwnRole >= StaffRole.Moderator;
        ShowReportCards();
        _reportsPanel.Visible = true;
    }

    /// <summary>
    /// Counts reports whose target matches, ignoring case, and gives 0 when no snapshot is held.
    /// </summary>
    private int CountAbout(string target) =>
        _reports?.Reports.Count(r => r.Target.Equals(target, StringComparison.OrdinalIgnoreCase)) ?? 0;

    private void ShowReportCards()
    {
        // Old cards are queued for deletion rather than removed at once, and the list stays empty
        // if no snapshot is held.
        foreach (var child in _reportCards.GetChildren()) child.QueueFree();
        if (_reports is null) return;
        // In count mode, targets with more reports come first and ties go newest first; with three
        // reports on A and one on B, A's three cards lead.
        var rows = _reportsByCount
            ? _reports.Reports.OrderByDescending(r => CountAbout(r.Target)).ThenBy(r => r.MinutesAgo)
            : _reports.Reports.OrderBy(r => r.MinutesAgo).AsEnumerable();
        foreach (var report in rows) _reportCards.AddChild(ReportCard(report));
        ShowChosenReport();
    }

    private Control ReportCard(ReportEntry r)
    {
        // The chosen card gets a brighter fill and a 2-pixel accent border, and the others get a
        // 1-pixel edge.
        var chosen = r.Number == _reportChosen;
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", MakeStyle(chosen ? new Color(0.16f, 0.19f, 0.31f, 1f) : new Color(0.10f, 0.12f, 0.20f, 1f),
            chosen ? UiTheme.Accent : UiTheme.Edge, chosen ? 2 : 1));
        var rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        rows.AddThemeConstantOverride("separation", 1);
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        var who = new Label { Text = $"#{r.Number} {r.Target}", SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        head.AddChild(who);
        var about = CountAbout(r.Target);
        // The red badge appears only when the same target has more than one report in the
        // snapshot.
        if (about > 1)
        {
            var extra = new Label { Text = $" {about} reports ", MouseFilter = MouseFilterEnum.Ignore };
            extra.AddThemeFontSizeOverride("font_size", 11);
            extra.AddThemeColorOverride("font_color", new Color(1f, 0.55f, 0.55f, 1f));
            head.AddChild(extra);
        }
        rows.AddChild(head);
        var reason = new Label { Text = "\"" + Clip(r.Reason, 40) + "\"", MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0.85f) };
        reason.AddThemeFontSizeOverride("font_size", 12);
        rows.AddChild(reason);
        // An empty World is shown as "-".
        var foot = new Label { Text = $"from {r.Reporter} · {(r.World.Length > 0 ? r.World : "-")} · {Ago(r.MinutesAgo)}",
            MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0.55f) };
        foot.AddThemeFontSizeOverride("font_size", 11);
        rows.AddChild(foot);
        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var side in new[] { "left", "top", "right", "bottom" }) margin.AddThemeConstantOverride($"margin_{side}", 6);
        margin.AddChild(rows);
        card.AddChild(margin);
        // Child controls ignore the mouse, so a left press anywhere on the card reaches this
        // handler, which chooses the report and stops the event from spreading.
        card.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
{ ChooseReport(r.Number); card.AcceptEvent(); } };
        return card;
    }

    /// <summary>
    /// Rebuilds the whole list so the highlight moves to the new card and the detail pane follows.
    /// </summary>
    public void ChooseReport(uint number)
    {
        _reportChosen = number;
        ShowReportCards();
    }

    /// <summary>
    /// The cast to ReportEntry? lets FirstOrDefault give null when no report has the chosen number.
    /// </summary>
    private ReportEntry? Chosen() =>
        _reports is null || _reportChosen is not { } number ? null : _reports.Reports.Where(r => r.Number == number).Select(r => (ReportEntry?)r).FirstOrDefault();

    private void ShowChosenReport()
    {
        // With no matching report, the detail pane is hidden rather than left showing stale text.
        if (Chosen() is not { } report) { _reportDetail.Visible = false; return; }
        _reportDetail.Visible = true;
        _reportHead.Text = $"#{report.Number} · {report.Target}  {(report.TargetOnline ? "● online" + (report.TargetWorld.Length > 0 ? " in " + report.TargetWorld : "") : "○ offline")}";
        // Collects the distinct reporters of the other reports on this target, ignoring case; when
        // there are any, the age is left out of the line.
        var others = _reports!.Reports.Where(o => o.Number != report.Number && o.Target.Equals(report.Target, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Reporter).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _reportOthers.Text = others.Count == 0
            ? $"Reported by {report.Reporter} · {Ago(report.MinutesAgo)}"
            : $"Reported by {report.Reporter}, and also by {string.Join(", ", others)}";
        _reportReason.Text = report.Reason;
        // Kept chat arrives as one string joined by " / " and is split into bulleted lines, so "hi
        // / go away" becomes "· hi" and "· go away" on two lines.
        _reportChat.Text = report.RecentChat.Length == 0 ? "Nothing they said was kept." : string.Join("\n", report.RecentChat.Split(" / ").Select(l => "· " + l));
        var count = CountAbout(report.Target);
        // The count on the label is capped at MaxReportsClosed, matching the Take in
        // CloseChosenReports.
        _reportClose.Text = count > 1 ? $"Close all {Math.Min(count, MaxReportsClosed)}" : "Close report";
    }

    public void CloseChosenReports()
    {
        // Sends one CloseReport per report on the chosen target, in snapshot order and at most
        // MaxReportsClosed of them; _reports itself is left unchanged.
        if (Chosen() is not { } report || _reports is null) return;
        foreach (var r in _reports.Reports.Where(r => r.Target.Equals(report.Target, StringComparison.OrdinalIgnoreCase)).Take(MaxReportsClosed))
            AskStaff(StaffCommand.CloseReport, "", r.Number, "");
    }

    public void HideReports()
    {
        // Clearing the snapshot and the choice means the next ShowReports starts over with the
        // newest report.
        _reportsPanel.Visible = false;
        _reports = null;
        _reportChosen = null;
    }

    /// <summary>
    /// Keeps the result at max characters including the ellipsis: with max 40, a 50-character
    /// reason becomes its first 39 characters plus "…".
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>
    /// Uses integer division: 59 gives "59 min ago", 125 gives "2 h ago" and 2900 gives "2 d ago".
    /// </summary>
    private static string Ago(uint minutes) => minutes < 1 ? "just now"
        : minutes < 60 ? $"{minutes} min ago" : minutes < 1440 ? $"{minutes / 60} h ago" : $"{minutes / 1440} d ago";

    // ---------- look-up panel ----------

    public bool LookupVisible => _lookupPanel.Visible;

    private void BuildLookupPanel(Control root)
    {
        _lookupPanel = MakePanel("Look-up", out var box, HideLookup);
        _lookupTitle = new Label();
        _lookupTitle.AddThemeFontSizeOverride("font_size", 18);
        _lookupTitle.AddThemeColorOverride("font_color", UiTheme.Accent);
        box.AddChild(_lookupTitle);
        _lookupLine = new Label { Modulate = new Color(1, 1, 1, 0.7f) };
        _lookupLine.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_lookupLine);
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(460, 300), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _lookupRows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _lookupRows.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_lookupRows);
        box.AddChild(scroll);
        root.AddChild(_lookupPanel);
        _lookupPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
    }

    public void HideLookup()
    {
        _lookupPanel.Visible = false;
    }

    public void ShowAlts(StaffAlts alts)
    {
        // Adds the plural "s" for any count other than one.
        var line = alts.Accounts.Count == 0 ? "No other accounts seen on their computers or internet."
            : $"{alts.Accounts.Count} account{(alts.Accounts.Count == 1 ? "" : "s")} seen on their computers or internet";
        OpenLookup("Linked to " + alts.Target, line);
        // Lists same-computer accounts first, then online ones, then sorts by name ignoring case.
        var ordered = alts.Accounts.OrderByDescending(a => a.SameComputer).ThenByDescending(a => a.Online).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var account in ordered)
        {
            var tags = new List<(string, Color)>();
            if (account.SameComputer) tags.Add(("Same computer", new Color("5ac8b4")));
            if (account.SameAddress) tags.Add(("Same internet", new Color("60a0f0")));
            if (account.Banned) tags.Add(("Banned", new Color("dc6e6e")));
            // The lambda captures this row's name, so History asks about the account on that row.
            var name = account.Name;
            _lookupRows.AddChild(LookupRow(name, account.Online, tags, ("History", () => StaffCommandRequested?.Invoke(new StaffCommandRequest(StaffCommand.History, name, 0, "")))));
        }
        // LookupNames follows the same order as the rows shown.
        LookupNames = ordered.Select(a => a.Name).ToList();
    }

    public void ShowWorlds(StaffWorlds worlds)
    {
        OpenLookup(worlds.Target + "'s worlds", worlds.WorldLocks.Count == 0 && worlds.AreaLocks == 0
            ? "No locks anywhere."
            : $"{worlds.WorldLocks.Count} World Lock{(worlds.WorldLocks.Count == 1 ? "" : "s")} · {worlds.AreaLocks} smaller lock{(worlds.AreaLocks == 1 ? "" : "s")}");
        var names = new List<string>();
        // Skips a section with no rows, heading included, and collects each world name in display
        // order.
        void Add(string title, IEnumerable<string> rows, (string Label, Color Tone) kind)
        {
            var list = rows.ToList();
            if (list.Count == 0) return;
            _lookupRows.AddChild(new Label { Text = title, Modulate = new Color(1, 1, 1, 0.55f) });
            foreach (var world in list)
            {
                names.Add(world);
                var tags = new List<(string, Color)> { (kind.Label, kind.Tone) };
                // World rows always show the offline dot, and Go raises JoinFriendRequested with
                // that world's name.
                _lookupRows.AddChild(LookupRow(world, false, tags, ("Go", () =>
                    JoinFriendRequested?.Invoke(world))));
            }
        }
        Add("World Locks", worlds.WorldLocks, ("World Lock", new Color("f0c846")));
        Add("Smaller locks in", worlds.AreaWorlds, ("Area lock", new Color("aaaabe")));
        LookupNames = names;
    }

    /// <summary>
    /// Hides the other panels so only the look-up is open, and clears the old rows; callers add
    /// their rows after this.
    /// </summary>
    private void OpenLookup(string title, string line)
    {
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        HideHistory();
        HideChatLog();
        _lookupTitle.Text = title;
        _lookupLine.Text = line;
        // Rows are detached at once as well as freed, so rows added right after this call are not
        // mixed with old ones.
        foreach (var child in _lookupRows.GetChildren()) { _lookupRows.RemoveChild(child); child.QueueFree(); }
        _lookupPanel.Visible = true;
    }

    /// <summary>One row of a look-up results panel: a live-presence dot, a name,
    /// tag pills for flags, and the row's one thing you can ask about them.
    /// Column widths are fixed so the same column lines up across every result row.</summary>
    private Control LookupRow(string name, bool online, IEnumerable<(string Label, Color Tone)> tags, (string Caption, Action Action) button)
    {
        var row = new PanelContainer();
        row.AddThemeStyleboxOverride("panel", MakeStyle(new Color(0.12f, 0.16f, 0.26f, 0.95f), new Color(0.23f, 0.27f, 0.41f, 1f), 1));
        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 8);
        var dot = new Label
        {
            Text = "●",
            Modulate = online ? new Color("6ec86e") : new Color(1, 1, 1, 0.15f),
            TooltipText = online ? "Online" : "",
        };
        dot.AddThemeFontSizeOverride("font_size", 12);
        dot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(dot);
        var who = new Label { Text = name, CustomMinimumSize = new Vector2(150f, 0), ClipText = true };
        who.AddThemeFontSizeOverride("font_size", 14);
        who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(who);
        var tagBar = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tagBar.AddThemeConstantOverride("separation", 4);
        foreach (var (label, tone) in tags)
        {
            var pill = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            // The pill fill is the tone scaled to 28 percent under a border in the full tone, so a
            // tone of (0.94, 0.78, 0.27) fills with about (0.26, 0.22, 0.08).
            pill.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(tone.R * 0.28f, tone.G * 0.28f, tone.B * 0.28f, 1f), tone, 2, padV: 1));
            var tag = new Label { Text = label };
            tag.AddThemeFontSizeOverride("font_size", 11);
            tag.AddThemeColorOverride("font_color", tone);
            pill.AddChild(tag);
            tagBar.AddChild(pill);
        }
        bar.AddChild(tagBar);
        var inspect = new Button { Text = button.Caption, FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        inspect.Pressed += button.Action;
        bar.AddChild(inspect);
        row.AddChild(bar);
        return row;
    }

    // ---------- staff panel ----------

    public bool StaffPanelVisible => _staffPanel.Visible;

    /// <summary>
    /// Exposes the player info and slot last held by the staff panel.
    /// </summary>
    public StaffPlayerInfo StaffPanelShown => _staffInfo;

    public int StaffSlotChosen => _staffSlot;

    /// <summary>
    /// The rect is in global coordinates, taken from the panel's current layout.
    /// </summary>
    public Rect2 StaffPanelRect => _staffPanel.GetGlobalRect();
}
