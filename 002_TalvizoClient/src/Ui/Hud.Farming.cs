using System;
using Godot;
using static Godot.Control;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>
/// Trouble notices: Inverted Day's "Inverted!" countdown on your
/// screen, shared by everyone who's farming out.
/// </summary>
public partial class Hud
{
    public string InvertedShown => _inverted.Visible ? _inverted.Text : "";

    private void BuildFarming(Control root)
    {
        _inverted = new Label
        {
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _inverted.AddThemeFontSizeOverride("font_size", 18);
        _inverted.AddThemeColorOverride("font_color", new Color(0.5f, 1f, 0.82f));
        _inverted.AddThemeConstantOverride("outline_size", 6);
        _inverted.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.12f, 0.1f));
        root.AddChild(_inverted);
        // Sits 96 px from the top so it stays below the event banner at 34 px.
        _inverted.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop, LayoutPresetMode.Minsize, 96);
    }

    /// <summary>Everyone is farming out, for this many more seconds.</summary>
    public void ShowInverted(ushort seconds)
    {
        _invertedLeft = seconds;
        // Zero seconds hides the notice at once.
        _inverted.Visible = seconds > 0;
        RefreshInverted();
    }

    private void RefreshInverted()
    {
        // Rounded up like the event banner: 59.5 s shows 1:00.
        int left = (int)Math.Ceiling(Math.Max(0, _invertedLeft));
        _inverted.Text = $"Inverted!  {left / 60}:{left % 60:00}";
    }

    private void ProcessFarming(double delta)
    {
        if (!_inverted.Visible)
        {
            return;
        }
        _invertedLeft -= delta;
        if (_invertedLeft <= 0)
        {
            // Hidden locally at zero; ShowInverted is what brings it back.
            _inverted.Visible = false;   // the server says when the next Inversion is
            return;
        }
        RefreshInverted();
    }
}
