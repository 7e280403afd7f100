using Godot;

namespace Talvizo.Client.Ui;

/// Shown when the link to the server drops mid-game: a connection-lost panel over the
/// scenery backdrop with a Cancel button. The status label counts reconnect attempts.
public partial class ReconnectScreen : Control
{
    private Label _status = null!;

    /// Cancel pressed.
    public event System.Action? CancelRequested;

    private readonly string _reason;
    public ReconnectScreen() : this("") { }
    public ReconnectScreen(string reason) { _reason = reason; }

    public string StatusText => _status.Text;

    public override void _Ready()
    {
        // Fills the parent so the backdrop and the centred panel span the whole screen.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();
        // Added before the holder so the backdrop is drawn first and the panel sits over it.
        AddChild(new TitleBackdrop());

        var holder = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        var box = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        box.AddThemeConstantOverride("separation", 12);
        box.AddChild(new Label { Text = "Connection lost", HorizontalAlignment = HorizontalAlignment.Center });
        box.AddChild(new Label { Text = _reason, HorizontalAlignment = HorizontalAlignment.Center });
        // Kept in a field so ShowAttempt and StatusText can reach the label later; both need
        // _Ready to have run first.
        _status = new Label { Text = "Reconnecting…", HorizontalAlignment = HorizontalAlignment.Center };
        box.AddChild(_status);
        var cancel = new Button { Text = "Cancel" };
        cancel.Pressed += () => CancelRequested?.Invoke();
        box.AddChild(cancel);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(300, 0) };
        panel.AddChild(box);
        holder.AddChild(panel);
        AddChild(holder);
    }

    /// Attempt > 1 is shown so a long outage reads as working, not frozen.
    public void ShowAttempt(int attempt)
    {
        // Attempt 1 shows the plain text; from 2 on the count is added, e.g. attempt 3 reads
        // "Reconnecting… (attempt 3)".
        _status.Text = attempt == 1 ? "Reconnecting…" : $"Reconnecting… (attempt {attempt})";
    }
}
