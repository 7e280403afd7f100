using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Client.Ui;

/// Surgery: the operation screen. Each tool gets one picture button; the screen shows the story,
/// the readings and the last step's result, and how the case ended once it is over.
public partial class Hud
{
#if false // Out of the build: a copy of ToolSlot; the one built is in Hud.Records.cs.
    /// One tool slot: the picture button and what the screen learns about it.
    private sealed class ToolSlot(SurgeryTool tool, string id, Button button, TextureRect icon, Label count, Label name)
    {
        public SurgeryTool Tool { get; } = tool;
        public string Id { get; } = id;
        public Button Button { get; } = button;
        public TextureRect Icon { get; } = icon;
        public Label Count { get; } = count;
        public Label Name { get; } = name;
    }
#endif

    // What the screen shows, read back as text.
    public bool SurgeryVisible => _surgeryPanel!.Visible;
    /// <summary>
    /// With no case at all this is false, not true, so HideSurgery keeps nothing and closes nothing
    /// by mistake.
    /// </summary>
    public bool SurgeryEnded => _surgery is not null && _surgery.Outcome is not SurgeryOutcome.None;

    /// The last step's words, as the screen shows them.
    public string SurgerySubtitleShown => _surgerySubtitle!.Text;
    public string SurgeryResultShown => _surgeryResult!.Text;
    /// <summary>
    /// While the end label is hidden this reads back empty, not the text left over from an earlier
    /// case.
    /// </summary>
    public string SurgeryEndShown => _surgeryEnd!.Visible ? _surgeryEnd.Text : "";
    public IReadOnlyList<string> SurgeryReadingsShown => _surgeryReadingsShown;
    /// <summary>
    /// A tool with no slot reads as not enabled, and its count reads back as an empty string.
    /// </summary>
    public bool SurgeryToolEnabled(SurgeryTool tool) => _surgeryTools.FirstOrDefault(s => s.Tool == tool) is { Button: var b } && !b.Disabled;
    public string SurgeryToolCountShown(SurgeryTool tool) => _surgeryTools.FirstOrDefault(s => s.Tool == tool)?.Count.Text ?? "";
    public int SurgeryToolSlots => _surgeryTools.Count;

    /// Where a tool's button is on the screen, or an empty rect if there is no slot for it.
    public Rect2 SurgeryToolRect(SurgeryTool tool)
        => _surgeryTools.FirstOrDefault(s => s.Tool == tool)?.Button.GetGlobalRect() ?? default;

    // The patient card: title, readings and result, joined for reading back.
    public bool SurgeryPatientVisible => _patientBox!.Visible;

    /// <summary>
    /// The card's text reads back empty while it is hidden, so a leftover title or readings from an
    /// earlier case never show up.
    /// </summary>
    public string SurgeryPatientText =>
        !_patientBox!.Visible ? "" : $"{_patientTitle!.Text} | {_patientReadings!.Text} | {_patientResult!.Text}";

    public Rect2 SurgeryPatientRect => _patientBox!.GetGlobalRect();

    /// Where the whole screen is.
    public Rect2 SurgeryPanelRect => _surgeryPanel!.GetGlobalRect();

    /// The surgical tools the catalog offers, by tool then by id; rebuilds the tool buttons.
    public void SetSurgeryTools(ItemCatalog items)
    {
        // Only items that have a surgical tool are kept. They are ordered by tool, then by id
        // using ordinal comparison, so the button order stays the same whatever order the catalog
        // lists them in. One tool can get several slots when several items share it.
        _surgeryToolItems = items.Items
            .Where(i => i.SurgeryTool is not null)
            .Select(i => (Tool: i.SurgeryTool!.Value, Id: i.Id))
            .OrderBy(t => t.Tool).ThenBy(t => t.Id, System.StringComparer.Ordinal)
            .ToList();
        BuildSurgeryToolSlots();
    }

    /// The operation screen, and the patient card floating over the ship.
    private void BuildSurgery(Control root)
    {
        _surgeryPanel = new PanelContainer { Visible = false };
        _surgeryPanel.AddThemeStyleboxOverride("panel", MakeStyle(UiTheme.Panel, SurgeryTeal * 0.85f, 2));
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "top", "right", "bottom" })
            margin.AddThemeConstantOverride($"margin_{side}", 10);

        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 6);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        _surgeryIcon = new TextureRect
        {
            CustomMinimumSize = new(32, 32),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        head.AddChild(_surgeryIcon);
        var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        titles.AddThemeConstantOverride("separation", 0);
        var title = new Label { Name = "Title", Text = "Surgery" };
        title.AddThemeFontSizeOverride("font_size", 18);
        title.AddThemeColorOverride("font_color", SurgeryTeal);
        titles.AddChild(title);
        _surgerySubtitle = new Label();
        _surgerySubtitle.AddThemeFontSizeOverride("font_size", 11);
        _surgerySubtitle.AddThemeColorOverride("font_color", UiTheme.Muted);
        titles.AddChild(_surgerySubtitle);
        head.AddChild(titles);
        var closeButton = new Button
        {
            Text = "X",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            TooltipText = "Give up (or close, once it's over)"
        };
        closeButton.Pressed += CloseOrGiveUpSurgery;
        // The hint is built here but placed in the bottom row further down, not in the head.
        _surgeryHint = new Label
        {
            Text = "Pick a tool to use it. Greyed tools are ones you have none of.",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center
        };
        _surgeryHint.AddThemeFontSizeOverride("font_size", 10);
        _surgeryHint.AddThemeColorOverride("font_color", UiTheme.Muted);
        head.AddChild(closeButton);
        column.AddChild(head);

        _surgeryStory = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0) };
        _surgeryStory.AddThemeColorOverride("font_color", new Color(0.86f, 0.88f, 0.94f));
        column.AddChild(_surgeryStory);

        // Readings are laid out four to a row.
        _surgeryReadings = new GridContainer { Columns = 4 };
        _surgeryReadings.AddThemeConstantOverride("h_separation", 10);
        _surgeryReadings.AddThemeConstantOverride("v_separation", 2);
        var readingsBox = new PanelContainer();
        readingsBox.AddThemeStyleboxOverride("panel",
            UiTheme.Box(new Color(0.03f, 0.05f, 0.07f, 0.6f), new Color(0.2f, 0.3f, 0.34f), 1, 8, 4));
        readingsBox.AddChild(_surgeryReadings);
        column.AddChild(readingsBox);

        _surgeryResultBox = new PanelContainer();
        _surgeryResultBox.AddThemeStyleboxOverride("panel",
            UiTheme.Box(new Color(0.08f, 0.2f, 0.2f, 0.85f), SurgeryTeal, 1, 8, 5));
        _surgeryResult = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0) };
        _surgeryResult.AddThemeColorOverride("font_color", new Color(0.88f, 1f, 0.97f));
        _surgeryResultBox.AddChild(_surgeryResult);
        column.AddChild(_surgeryResultBox);

        // Up to nine tool buttons per row; more tools wrap onto further rows.
        _surgeryToolGrid = new GridContainer { Columns = 9, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        _surgeryToolGrid.AddThemeConstantOverride("h_separation", 4);
        _surgeryToolGrid.AddThemeConstantOverride("v_separation", 4);
        column.AddChild(_surgeryToolGrid);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        buttons.AddChild(_surgeryHint);
        _surgeryEnd = new Label { Visible = false, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _surgeryEnd.AddThemeFontSizeOverride("font_size", 22);
        _surgeryEnd.AddThemeConstantOverride("outline_size", 6);
        _surgeryEnd.AddThemeColorOverride("font_outline_color", new Color(0.02f, 0.04f, 0.05f));
        buttons.AddChild(_surgeryEnd);
        _surgeryGiveUp = new Button { Text = "Give up", FocusMode = Control.FocusModeEnum.None, TooltipText = "Stop operating (the tools you used stay spent)" };
        _surgeryGiveUp.AddThemeStyleboxOverride("normal", UiTheme.Box(new Color(0.42f, 0.1f, 0.1f), new Color(0.75f, 0.25f, 0.22f), 2, 8, 4));
        _surgeryGiveUp.AddThemeStyleboxOverride("hover", UiTheme.Box(new Color(0.55f, 0.13f, 0.12f), Bad, 2, 8, 4));
        _surgeryGiveUp.AddThemeStyleboxOverride("pressed", UiTheme.Box(new Color(0.32f, 0.07f, 0.07f), Bad, 2, 8, 4));
        _surgeryGiveUp.AddThemeColorOverride("font_color", new Color(1f, 0.86f, 0.84f));
        _surgeryGiveUp.AddThemeColorOverride("font_hover_color", Colors.White);
        _surgeryGiveUp.Pressed += () => SurgeryGiveUpRequested?.Invoke();
        buttons.AddChild(_surgeryGiveUp);
        _surgeryClose = new Button { Text = "Close", FocusMode = Control.FocusModeEnum.None, Visible = false };
        _surgeryClose.Pressed += HideSurgery;
        buttons.AddChild(_surgeryClose);
        column.AddChild(buttons);

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Auto, VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        scroll.AddChild(column);
        margin.AddChild(scroll);
        _surgeryPanel.AddChild(margin);
        // The panel, its scroll and its column are recorded together, presumably so the shared
        // fitting code can size the scroll to its content.
        _fitted.Add((_surgeryPanel, scroll, column));
        root.AddChild(_surgeryPanel);
        // The preset is applied only after the panel joins the tree under root, so it is anchored
        // to the middle of root.
        _surgeryPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        BuildSurgeryPatientBox(root);
    }

    /// The patient card, floating over the ship: title, a reminder to stay, readings and result.
    private void BuildSurgeryPatientBox(Control root)
    {
        // Every part of the card ignores the mouse, so clicks over it reach the game underneath.
        _patientBox = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _patientBox.AddThemeStyleboxOverride("panel",
            UiTheme.Box(UiTheme.Panel, SurgeryTeal * 0.85f, 2, 10, 6));
        var body = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 2);

        _patientTitle = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        _patientTitle.AddThemeColorOverride("font_color", SurgeryTeal);
        body.AddChild(_patientTitle);
        var stay = new Label { Name = "Stay", Text = "Stay in the bed until it's done!", MouseFilter = Control.MouseFilterEnum.Ignore };
        stay.AddThemeFontSizeOverride("font_size", 11);
        stay.AddThemeColorOverride("font_color", UiTheme.Accent);
        body.AddChild(stay);
        _patientReadings = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        _patientReadings.AddThemeFontSizeOverride("font_size", 11);
        body.AddChild(_patientReadings);
        _patientResult = new Label
        {
            MouseFilter = Control.MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(240, 0)
        };
        _patientResult.AddThemeFontSizeOverride("font_size", 11);
        _patientResult.AddThemeColorOverride("font_color", new Color(0.86f, 0.88f, 0.94f));
        body.AddChild(_patientResult);

        _patientBox.AddChild(body);
        root.AddChild(_patientBox);
        // The card sits at the top left with an 8 pixel margin, sized to its content.
        _patientBox.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopLeft, Control.LayoutPresetMode.Minsize, 8);
    }

    /// One button slot per selected tool, each showing the tool's own sprite, its name, and how
    /// many you carry. Built once per set of tools, read by every step afterwards.
    private void BuildSurgeryToolSlots()
    {
        // Slots are rebuilt from scratch whenever the tool set changes, so the old buttons are
        // freed and the list emptied first; otherwise stale buttons would stay in the grid next to
        // the new ones.
        foreach (var slot in _surgeryTools) slot.Button.QueueFree();
        _surgeryTools.Clear();

        foreach (var (tool, id) in _surgeryToolItems)
        {
            var button = new Button
            {
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(76, CardHeight),
                TooltipText = _nameOf(id) + ": " + ToolBlurb(tool),
                ClipContents = true
            };
            var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            stack.Alignment = BoxContainer.AlignmentMode.Center;
            stack.AddThemeConstantOverride("separation", 1);
            // The stack fills the button with a 3 pixel inset; the count label is added after it,
            // so it draws on top in the top right corner.
            stack.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.KeepSize, 3);
            var icon = new TextureRect
            {
                CustomMinimumSize = new Vector2(32, 32),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                Texture = _assets?.GetSprite(id)
            };
            stack.AddChild(icon);
            var label = new Label
            {
                Text = _nameOf(id),
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                CustomMinimumSize = new Vector2(68f, 0)
            };
            label.AddThemeFontSizeOverride("font_size", 9);
            stack.AddChild(label);
            button.AddChild(stack);
            var count = new Label
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            count.AddThemeFontSizeOverride("font_size", 10);
            count.AddThemeColorOverride("font_color", UiTheme.Accent);
            count.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 4);
            // Growing from the start keeps the count's right edge pinned as its text gets wider.
            count.GrowHorizontal = Control.GrowDirection.Begin;
            button.AddChild(count);

            // The tool is copied into a local that the handler captures, so each button raises its
            // own tool.
            var used = tool;
            button.Pressed += () =>
            {
                // A press only goes through while a case is in progress; after the end, or with no
                // case at all, the buttons do nothing even if they still look enabled.
                if (_surgery is { Outcome: SurgeryOutcome.None }) SurgeryToolRequested?.Invoke(used);
            };
            _surgeryToolGrid!.AddChild(button);
            _surgeryTools.Add(new ToolSlot(tool, id, button, icon, count, label));
        }

        // New slots start with no counts or enabled state, so they are filled in straight away
        // from the current case, if there is one.
        RefreshSurgeryTools();
    }

    /// Opens the screen on a case, or updates it in place (the ward pushes one as each step lands:
    /// closing and reopening it every time would flash and throw away what the player could have
    /// read between steps).
    public void ShowSurgery(SurgeryShown shown)
    {
        // A new case, an earlier step, or a screen opened afresh starts the seen lines over.
        if (!_surgeryPanel!.Visible || _surgery is null || _surgery.Outcome != SurgeryOutcome.None
            || _surgery.Patient != shown.Patient || _surgery.Case != shown.Case || shown.Step < _surgery.Step)
            _surgeryLines.Clear();

        _surgery = shown;
        // The ward sign if there is one, else the gauze pack.
        if (_assets != null)
            _surgeryIcon!.Texture = _assets.HasSprite("block.ward_sign") ? _assets.GetSprite("block.ward_sign") : _assets.GetSprite("item.gauze_pack");
        _surgerySubtitle!.Text = $"on {shown.Patient} · {SurgeryRules.NameOf(shown.Case)} · step {shown.Step}";
        _surgeryStory!.Text = shown.Story;
        // An empty result means no step has been taken yet, so the player is prompted to pick a
        // tool instead.
        _surgeryResult!.Text = shown.Result.Length > 0 ? shown.Result : "Pick a tool to begin.";
        _surgeryResultBox!.Visible = true;

        FillSurgeryReadings(shown.Readings);

        // Anything other than None counts as ended, including outcomes the switch below does
        // not name, which show as "Called off".
        var ended = shown.Outcome != SurgeryOutcome.None;
        _surgeryEnd!.Visible = ended;
        if (ended)
        {
            var (text, color) = shown.Outcome switch
            {
                SurgeryOutcome.Saved => ("Saved!", Good),
                SurgeryOutcome.Lost => ("Lost", Bad),
                SurgeryOutcome.GaveUp => ("Gave up", Worrying),
                _ => ("Called off", UiTheme.Muted)
            };
            _surgeryEnd.Text = text;
            // The colour is set again on every ended update, so a case that ends differently from
            // the last one shown never keeps the old colour.
            _surgeryEnd.AddThemeColorOverride("font_color", color);
        }

        // Give up and Close swap places: exactly one of them shows, depending on whether the case
        // has ended.
        _surgeryGiveUp!.Visible = !ended;
        _surgeryClose!.Visible = ended;
        _surgeryHint!.Visible = !ended;
        _surgeryHint.Text = shown.Practice
            ? "Practice is free: pick any tool, nothing is used up. The dummy wears out when you're done."
            : "Pick a tool to use it. Greyed tools are ones you have none of.";
        RefreshSurgeryTools();

        // The other panels are only hidden when the screen first opens; updates that land while it
        // is already open leave them alone and keep the current size.
        if (!_surgeryPanel.Visible)
        {
            HideStore();
            HideLock();
            HideSocial();
            _surgeryPanel.Visible = true;
            // Sized to its content again.
            _surgeryPanel.ResetSize();
        }
    }

    /// Closes the screen. Safe to call when it is already shut.
    public void HideSurgery()
    {
        _surgeryPanel!.Visible = false;
        // An ended case is dropped on close, so SurgeryEnded reads false afterwards. A case still
        // in progress is kept, so hiding the screen mid-operation does not lose it.
        if (SurgeryEnded) _surgery = null;
    }

    private void CloseOrGiveUpSurgery()
    {
        // The same X button means give up while the case runs and close once it is over; with no
        // case at all it just closes.
        if (_surgery is { Outcome: SurgeryOutcome.None }) SurgeryGiveUpRequested?.Invoke();
        else HideSurgery();
    }

    /// What a tool is for, in a tooltip's words.
    private static string ToolBlurb(SurgeryTool tool) => tool switch
    {
        SurgeryTool.Gauze => "Press on a bleeding wound to slow it. Warm gauze helps frozen skin.",
        SurgeryTool.Cleanse => "Spray a dirty wound clean.",
        SurgeryTool.Calm => "Calm the patient: groggy and in a little less pain.",
        SurgeryTool.Suture => "Put a stitch in a clean cut.",
        SurgeryTool.Scalpel => "Cut out what shouldn't be there. Calm them first.",
        SurgeryTool.Splint => "Set and splint a broken bone. Calm them first.",
        SurgeryTool.BurnGel => "Cool and soothe burns.",
        SurgeryTool.Antivenom => "Clear venom from the blood.",
        SurgeryTool.Paddles => "Start a stopped heart. Never on a beating one!",
        _ => ""
    };
}
