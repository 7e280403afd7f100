/*
 * Builds a full-screen pause overlay in code when the node becomes ready, with three pages stacked
 * in one panel: the main buttons, the settings and the bug report. After ShowSettings or
 * ShowBugReport runs, exactly one page is visible. Open, Close and Back all go through
 * ShowSettings(false), so the menu comes back to the main page. Every settings control writes into
 * the shared ClientSettings, then applies and saves it on each change. Bug reports are checked and
 * trimmed before BugReported is raised, and the leave, respawn and log-out buttons hide the menu
 * before raising their events.
 */
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>
/// The in-game pause menu: carries the settings and the bug report. Built once in code.
/// </summary>
public partial class PauseMenu : Control
{
    // Offered in the report box, in plain words for the players.
    private static readonly (BugKind Kind, string Label)[] BugKinds =
    {
        (BugKind.Gameplay, "Gameplay (moving, breaking, building)"),
        (BugKind.ItemsOrTrading, "Items, store or trading"),
        (BugKind.WorldsOrLocks, "Worlds, doors or locks"),
        (BugKind.ChatOrPlayers, "Chat or other players"),
        (BugKind.Graphics, "Graphics or sound"),
        (BugKind.Crash, "Crash or freeze"),
        (BugKind.Other, "Something else"),
    };

    /// <summary>
    /// Null when built through the parameterless constructor, yet _Ready and Changed dereference
    /// it, so settings must be supplied before the node enters the tree.
    /// </summary>
    private readonly ClientSettings? _settings;
    private VBoxContainer _main = null!;
    private VBoxContainer _options = null!;
    private VBoxContainer _report = null!;
    private OptionButton _bugKind = null!;
    private TextEdit _bugWhat = null!;
    private TextEdit _bugSteps = null!;
    private LineEdit _bugWhen = null!;
    private Label _bugHint = null!;
    private HSlider _master = null!;
    private HSlider _effects = null!;
    private HSlider _music = null!;
    private CheckBox _fullscreen = null!;

    /// <summary>The thank-you line, shown once reports of the player have been fixed.</summary>
    private Label _bugThanks = null!;

    public PauseMenu() : this(null) { }

    public PauseMenu(ClientSettings? settings) => _settings = settings;

    public event System.Action? LeaveRequested;

    /// <summary>Asks for a fresh body at the spawn - for players who fell through the
    /// world or otherwise got stuck.</summary>
    public event System.Action? RespawnRequested;

    /// <summary>
    /// Raises the event directly without closing the menu, unlike the Respawn button.
    /// </summary>
    public void RequestRespawnForTest() => RespawnRequested?.Invoke();

    public event System.Action? LogOutRequested;

    /// <summary>A player's bug report: what they picked (wording mapped to a
    /// <see cref="BugKind"/>), what happened, how and when.</summary>
    public event System.Action<BugKind, string, string, string>? BugReported;

    public bool IsOpen => Visible;

    /// <summary>
    /// Both checks are needed because the page flags describe the last page shown, not whether the
    /// menu is on screen.
    /// </summary>
    public bool ShowingSettings => Visible && _options.Visible;

    public bool ShowingBugReport => Visible && _report.Visible;

    public override void _Ready()
    {
        // Starts hidden until Open; Stop keeps mouse clicks on the overlay from reaching controls
        // beneath it.
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // The dimming rect ignores the mouse so input is stopped by the root control, not by this
        // child.
        AddChild(new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.45f),
            AnchorRight = 1f,
            AnchorBottom = 1f,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        var centre = new CenterContainer { AnchorRight = 1f, AnchorBottom = 1f, MouseFilter = MouseFilterEnum.Ignore };
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(240, 0) };
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 8);

        _main = new VBoxContainer();
        _main.AddThemeConstantOverride("separation", 6);
        _main.AddChild(Title("Paused"));
        _main.AddChild(MakeButton("Resume", Close));
        // Close runs first, so the menu is already hidden and back on its main page when
        // subscribers act.
        _main.AddChild(MakeButton("Respawn", () => { Close(); RespawnRequested?.Invoke(); }));
        _main.AddChild(MakeButton("Settings", () => ShowSettings(true)));
        _main.AddChild(MakeButton("Report a bug", ShowBugReport));
        _main.AddChild(MakeButton("Leave world", () => { Close(); LeaveRequested?.Invoke(); }));
        _main.AddChild(MakeButton("Log out", () => { Close(); LogOutRequested?.Invoke(); }));

        _options = new VBoxContainer { Visible = false };
        _options.AddThemeConstantOverride("separation", 6);
        _options.AddChild(Title("Settings"));
        // Each slider change writes the matching setting and then calls Changed, so every step of
        // a drag is applied and saved.
        _master = Slider(_options, "Master volume", _settings!.MasterVolume, v => { _settings.MasterVolume = v; Changed(); });
        _effects = Slider(_options, "Effects volume", _settings.EffectsVolume, v => { _settings.EffectsVolume = v; Changed(); });
        _music = Slider(_options, "Music (menus)", _settings.MusicVolume, v => { _settings.MusicVolume = v; Changed(); });
        _fullscreen = new CheckBox { Text = "Fullscreen", ButtonPressed = _settings.Fullscreen, FocusMode = FocusModeEnum.None };
        _fullscreen.Toggled += on => { _settings.Fullscreen = on; Changed(); };
        _options.AddChild(_fullscreen);
        _options.AddChild(MakeButton("Back", () => ShowSettings(false)));

        _report = new VBoxContainer { Visible = false, CustomMinimumSize = new Vector2(380, 0) };
        _report.AddThemeConstantOverride("separation", 4);
        _report.AddChild(Title("Report a bug"));
        _bugThanks = new Label
        {
            Visible = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(380, 0),
        };
        _bugThanks.AddThemeColorOverride("font_color", UiTheme.Accent);
        _report.AddChild(_bugThanks);
        _report.AddChild(new Label { Text = "What kind of bug?" });
        _bugKind = new OptionButton { FocusMode = FocusModeEnum.None };
        // The labels are added in BugKinds order; that order is what maps an item's index back to
        // its kind.
        foreach (var (_, label) in BugKinds)
        {
            _bugKind.AddItem(label);
        }

        _report.AddChild(_bugKind);
        _report.AddChild(new Label { Text = "What happened?" });
        _bugWhat = Box("What went wrong, and what you expected instead.");
        _report.AddChild(_bugWhat);
        _report.AddChild(new Label { Text = "How did it happen? (the steps, if you know them)" });
        _bugSteps = Box("e.g. I stood on the water, jumped, and fell through the floor.");
        _report.AddChild(_bugSteps);
        _report.AddChild(new Label { Text = "When did it happen?" });
        // MaxLength caps this field as it is typed, which is why SendBugReport cuts only the other
        // two texts.
        _bugWhen = new LineEdit { PlaceholderText = "e.g. just now, or yesterday evening", MaxLength = BugReportRequest.MaxWhen };
        _report.AddChild(_bugWhen);
        _bugHint = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0) };
        _bugHint.AddThemeColorOverride("font_color", UiTheme.Accent);
        _report.AddChild(_bugHint);
        var reportButtons = new HBoxContainer();
        reportButtons.AddThemeConstantOverride("separation", 6);
        var send = MakeButton("Send report", SendBugReport);
        send.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // ShowSettings(false) also hides the report page, so Back leads to the main buttons, not
        // to the settings.
        var back = MakeButton("Back", () => ShowSettings(false));
        back.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        reportButtons.AddChild(send);
        reportButtons.AddChild(back);
        _report.AddChild(reportButtons);

        stack.AddChild(_main);
        stack.AddChild(_options);
        stack.AddChild(_report);
        panel.AddChild(stack);
        centre.AddChild(panel);
        AddChild(centre);
    }

    public void Open()
    {
        // Each opening starts on the main page, whichever page was last shown.
        ShowSettings(false);
        Visible = true;
    }

    public void Close()
    {
        Visible = false;
        // Resetting the page here makes ShowingSettings and ShowingBugReport false once the menu
        // is closed.
        ShowSettings(false);
    }

    /// <summary>Steps back out of the open page; closes the menu once back at the buttons.</summary>
    public void Back()
    {
        // From either sub-page the first Back returns to the main buttons, and a second Back
        // closes the menu.
        if (_options.Visible || _report.Visible)
        {
            ShowSettings(false);
            return;
        }

        Close();
    }

    public void ShowSettings(bool show)
    {
        _main.Visible = !show;
        _options.Visible = show;
        _report.Visible = false;
    }

    /// <summary>How many of the player's reports have been fixed, as shown.</summary>
    public int BugsHelpedShown { get; private set; }

    /// <summary>
    /// A count of zero or less hides the line. A count of 1 gets the singular sentence, and 3 reads
    /// "better 3 times".
    /// </summary>
    public void ShowBugsHelped(int count)
    {
        BugsHelpedShown = count;
        _bugThanks.Text = count == 1
            ? "One of your reports has helped make the game better. Thank you!"
            : $"Your reports have helped make the game better {count} times. Thank you!";
        _bugThanks.Visible = count > 0;
    }

    public void ShowBugReport()
    {
        // All fields and the hint are cleared each time, so an unsent draft is dropped when the
        // page is opened again.
        _main.Visible = _options.Visible = false;
        _report.Visible = true;
        _bugKind.Selected = 0;
        _bugWhat.Text = _bugSteps.Text = _bugWhen.Text = _bugHint.Text = "";
        // The focus call is deferred, so it runs after the current visibility changes have been
        // processed.
        _bugWhat.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>Fills in and sends a report the way a player would (tests and scripted runs).</summary>
    public void SendBugReportForTest(int kind, string what, string steps, string when)
    {
        // ShowBugReport clears everything first, and the given values are then written over it;
        // kind is a raw index into BugKinds.
        ShowBugReport();
        _bugKind.Selected = kind;
        _bugWhat.Text = what;
        _bugSteps.Text = steps;
        _bugWhen.Text = when;
        SendBugReport();
    }

    private void SendBugReport()
    {
        var what = _bugWhat.Text.Trim();
        // If the text is blank after trimming, only the hint is shown and the page stays open with
        // nothing sent.
        if (what.Length == 0)
        {
            _bugHint.Text = "Tell us what happened first.";
            return;
        }

        const int max = BugReportRequest.MaxText;
        // A trimmed text longer than MaxText keeps only its first MaxText characters.
        string Cut(string s) => s.Length <= max ? s : s[..max];
        // Selected is -1 when no item is chosen; Max turns that into 0, which is Gameplay.
        var kind = BugKinds[System.Math.Max(0, _bugKind.Selected)].Kind;
        // The when text is only trimmed here, because its length is already capped by the
        // LineEdit.
        BugReported?.Invoke(kind, Cut(what), Cut(_bugSteps.Text.Trim()), _bugWhen.Text.Trim());
        Close();
    }

    private static TextEdit Box(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        CustomMinimumSize = new Vector2(380, 64),
        WrapMode = TextEdit.LineWrappingMode.Boundary,
    };

    /// <summary>
    /// Setting Value raises ValueChanged when the value differs, so the setting is stored and saved
    /// as if the player had dragged the slider.
    /// </summary>
    public void SetMasterVolume(float v) => _master.Value = v;

    public void SetEffectsVolume(float v) => _effects.Value = v;

    public void SetMusicVolume(float v) => _music.Value = v;

    private void Changed()
    {
        // Apply puts the values into effect first, and Save then stores them.
        _settings!.Apply();
        _settings.Save();
    }

    private static Label Title(string text)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", 20);
        label.AddThemeColorOverride("font_color", UiTheme.Accent);
        return label;
    }

    private static Button MakeButton(string text, System.Action pressed)
    {
        var button = new Button { Text = text, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 28) };
        button.Pressed += pressed;
        return button;
    }

    private static HSlider Slider(VBoxContainer parent, string label, float value, System.Action<float> changed)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(120, 0) });
        // The range is 0 to 1 in steps of 0.05, so a stored value such as 0.5 maps onto one of the
        // slider's 21 positions.
        var slider = new HSlider
        {
            MinValue = 0,
            MaxValue = 1,
            Step = 0.05,
            Value = value,
            CustomMinimumSize = new Vector2(110, 18),
            FocusMode = FocusModeEnum.None,
        };
        // The slider reports a double, which is narrowed to float for the settings.
        slider.ValueChanged += v => changed((float)v);
        row.AddChild(slider);
        parent.AddChild(row);
        return slider;
    }
}
