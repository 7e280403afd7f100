/*
 * A full-screen Control whose _Ready builds a centred panel with a heading, a status label, a
 * 0–100 progress bar and a hidden Back button. Callers drive it through ShowProgress, ShowDone and
 * ShowFailed, which only rewrite the label, the bar and Back's visibility. These methods,
 * StatusText and ProgressShown read fields created in _Ready, so they must run after the node is
 * ready.
 */
using System;
using Godot;
using Talvizo.Client.Ui;

namespace Talvizo.Client.Ui;

/// <summary>The "grab the latest version" window — the simple path for people who don't
/// know what a patch file is. It shows the download's progress, then either success or
/// what went wrong, with a way back.</summary>
public partial class UpdateScreen : Control
{
    private readonly string _build;
    private Label _status = null!;
    private ProgressBar _bar = null!;
    private Button _back = null!;

    public event Action? BackRequested;

    public UpdateScreen() : this("") { }

    public UpdateScreen(string build) => _build = build;

    public string StatusText => _status.Text;
    public double ProgressShown => _bar.Value;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();
        AddChild(new TitleBackdrop());
        AddChild(UiTheme.VersionTag());

        // Anchoring to the full rect lets the CenterContainer centre the panel over the whole
        // screen.
        var wrap = new CenterContainer { AnchorRight = 1f, AnchorBottom = 1f };
        var box = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            CustomMinimumSize = new Vector2(320f, 0f),
        };
        box.AddThemeConstantOverride("separation", 12);

        box.AddChild(new Label { Text = "A new version of Talvizo is out", HorizontalAlignment = HorizontalAlignment.Center });
        _status = new Label
        {
            Text = "Checking your game files…",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        box.AddChild(_status);

        _bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            ShowPercentage = true,
            CustomMinimumSize = new Vector2(300f, 20f),
        };
        box.AddChild(_bar);

        _back = new Button { Text = "Back", Visible = false };
        // Back stays hidden until ShowFailed reveals it, so this event is only reachable after a
        // failure.
        _back.Pressed += () => BackRequested?.Invoke();
        box.AddChild(_back);

        var panel = new PanelContainer();
        panel.AddChild(box);
        wrap.AddChild(panel);
        AddChild(wrap);
    }

    /// <summary>Progress as the patch downloads.</summary>
    public void ShowProgress(long done, long all)
    {
        // Percent of bytes received; for example 5 of 20 gives 25. A total of zero or less means
        // nothing to download, so the bar shows full and no division happens.
        _bar.Value = all > 0 ? 100.0 * done / all : 100.0;
        // Bytes are shown in MB (1048576 = 1024×1024) with one decimal, so 1572864 shows as 1.5.
        _status.Text = all > 0
            ? $"Downloading the update… {done / 1048576.0:0.0} of {all / 1048576.0:0.0} MB"
            : "Your files are already up to date.";
    }

    public void ShowDone()
    {
        _bar.Value = 100;
        _status.Text = "Updated! Starting the new version…";
    }

    public void ShowFailed(string why)
    {
        _status.Text = "The update didn't work: " + why;
        _back.Visible = true;
    }
}
