using Godot;
using Talvizo.Shared.Content;

namespace Talvizo.Client.Ui;

/// <summary>The screens share one look and one colour palette, in the bold pixel-art
/// register of the rest of the game.</summary>
public static class UiTheme
{
    public static readonly Color Ink = new(0.93f, 0.94f, 0.97f);
    public static readonly Color Muted = new(0.62f, 0.66f, 0.76f);
    public static readonly Color Accent = new(1f, 0.86f, 0.42f) ;
    public static readonly Color Panel = new(0.05f, 0.06f, 0.10f, 0.78f);
    // A touch more see-through than the panels.
    public static readonly Color Glass = new(0.05f, 0.06f, 0.10f, 0.72f);
    public static readonly Color Edge = new(0.35f, 0.37f, 0.48f);

    /// <summary>The chat's colours, kept here with the rest of the palette.</summary>
    public static class Chat
    {
        /// <summary>What people say: the same white as <see cref="Ink"/>.</summary>
        public static readonly Color Text = Ink;

        public static readonly Color Megaphone = new(0.42f, 0.77f, 1f);
        public static readonly Color MegaphoneWorld = new(1f, 0.82f, 0.3f);
        public static readonly Color PrivateIn = new(0.97f, 0.61f, 0.92f);
        public static readonly Color PrivateOut = new(0.88f, 0.62f, 0.82f);

        /// <summary>The game's own chatter, light enough to share the panel with what
        /// people say.</summary>
        public static readonly Color Info = new(0.76f, 0.79f, 0.85f);
        /// <summary>The quieter tier under <see cref="Info"/>.</summary>
        public static readonly Color Faint = new(0.62f, 0.64f, 0.69f);

        public static readonly Color Event = new(1f, 0.82f, 0.3f);

        /// <summary>The server system channel's colour.</summary>
        public static readonly Color Server = new(1f, 0.54f, 0.48f);

        /// <summary>Staff chat's colour.</summary>
        public static readonly Color Staff = new(0.76f, 0.66f, 1f);

        /// <summary>A thin, translucent dark backing behind the lines.</summary>
        public static readonly Color Backing = new(0.05f, 0.06f, 0.09f, 0.6f);

        public static readonly Color Shadow = new(0f, 0f, 0f, 0.8f);
    }

    /// <summary>The version, as a small floating tag anchored to the bottom-right corner,
    /// shown on every screen.</summary>
    public static Label VersionTag()
    {
        var build = GameBuild.Version;
        // An empty version string leaves the bare game name, with no trailing space.
        var tag = new Label { Name = "VersionTag", Text = build.Length > 0 ? "Talvizo " + build : "Talvizo" };
        // Ignoring the mouse keeps the tag, which sits over every screen, from swallowing clicks
        // on controls beneath it.
        tag.MouseFilter = Control.MouseFilterEnum.Ignore;
        tag.AddThemeFontSizeOverride("font_size", 11);
        tag.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.75f));
        // Anchored bottom-right with a 6-pixel margin at minimum size; growing towards the start
        // on both axes keeps longer text expanding up and left instead of off screen.
        tag.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize, 6);
        tag.GrowHorizontal = Control.GrowDirection.Begin;
        tag.GrowVertical = Control.GrowDirection.Begin;
        return tag;
    }

    private static Theme? _theme;

    /// <summary>
    /// Built once and cached, so every screen shares the same Theme instance; changes made to it
    /// show everywhere.
    /// </summary>
    public static Theme Get() => _theme ??= Build();

    public static StyleBoxFlat Box(Color fill, Color border, int width = 2, int padH = 8, int padV = 4)
    {
        var box = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = border,
            BorderWidthLeft = width, BorderWidthTop = width, BorderWidthRight = width, BorderWidthBottom = width,
        };
        box.ContentMarginLeft = padH; box.ContentMarginRight = padH;
        box.ContentMarginTop = padV; box.ContentMarginBottom = padV;
        // Anti-aliasing is off so borders stay hard-edged pixels in the pixel-art style.
        box.AntiAliasing = false;
        return box;
    }

    /// <summary>Builds the shared theme: labels, buttons, text fields, panels, tooltips,
    /// sliders and checkboxes, all flat and square in the palette above.</summary>
    private static Theme Build()
    {
        var theme = new Theme();
        theme.SetColor("font_color", "Label", Ink);
        theme.SetColor("font_shadow_color", "Label", new Color(0, 0, 0, 0.55f));
        theme.SetConstant("shadow_offset_x", "Label", 1);
        theme.SetConstant("shadow_offset_y", "Label", 1);

        theme.SetStylebox("normal", "Button", Box(new Color(0.16f, 0.18f, 0.26f), Edge));
        theme.SetStylebox("hover", "Button", Box(new Color(0.22f, 0.25f, 0.36f), Accent));
        theme.SetStylebox("pressed", "Button", Box(new Color(0.11f, 0.12f, 0.18f), Accent));
        theme.SetStylebox("disabled", "Button", Box(new Color(0.12f, 0.13f, 0.17f), new Color(0.22f, 0.23f, 0.29f)));
        // A transparent fill with a one-pixel amber frame draws only an outline over the button's
        // other state.
        theme.SetStylebox("focus", "Button", Box(new Color(0, 0, 0, 0), Accent, 1));
        theme.SetColor("font_color", "Button", Ink);
        theme.SetColor("font_hover_color", "Button", Accent);
        theme.SetColor("font_disabled_color", "Button", new Color(0.45f, 0.47f, 0.55f));

        theme.SetStylebox("normal", "LineEdit", Box(new Color(0.05f, 0.06f, 0.09f), Edge));
        // The transparent focus box is drawn over the normal box, so the field keeps its dark fill
        // and gains an amber border.
        theme.SetStylebox("focus", "LineEdit", Box(new Color(0, 0, 0, 0), Accent));
        theme.SetColor("font_color", "LineEdit", Ink);
        theme.SetColor("font_placeholder_color", "LineEdit", new Color(0.45f, 0.48f, 0.56f));
        theme.SetColor("caret_color", "LineEdit", Accent);

        theme.SetStylebox("panel", "PanelContainer", Box(Panel, Edge, padH: 12, padV: 10));

        // Tooltips in the game's own chrome rather than Godot's stock light grey card: a dark,
        // nearly opaque fill under a thin amber frame.
        theme.SetStylebox("panel", "TooltipPanel", Box(new Color(0.05f, 0.06f, 0.09f, 0.97f), Accent, 1, 6, 3));
        theme.SetColor("font_color", "TooltipLabel", Ink);

        // Sliders: a flat dark track with an Edge border, and amber grabber areas, brighter
        // when highlighted.
        theme.SetStylebox("slider", "HSlider", Box(new Color(0.05f, 0.06f, 0.09f), Edge, width: 1, padH: 0, padV: 3));
        // Multiplying the colour by 0.8 also scales alpha, so the resting grabber is dimmer and
        // slightly see-through next to the full Accent highlight.
        theme.SetStylebox("grabber_area", "HSlider", Box(Accent * 0.8f, Accent * 0.8f, width: 1, padH: 0, padV: 3));
        theme.SetStylebox("grabber_area_highlight", "HSlider", Box(Accent, Accent, width: 1, padH: 0, padV: 3));

        // CheckBox: every state gets an empty stylebox, so the stock control draws no panel
        // of its own, only a small content margin.
        string[] states = ["normal", "hover", "pressed", "hover_pressed", "focus", "disabled"];
        foreach (var state in states)
        {
            // No right margin is set, so only the left, top and bottom get the 2-pixel inset.
            theme.SetStylebox(state, "CheckBox", new StyleBoxEmpty { ContentMarginLeft = 2f, ContentMarginTop = 2f, ContentMarginBottom = 2f });
        }

        theme.SetColor("font_color", "CheckBox", Ink);
        // Only normal and hover text colours are set; other states fall back to the default theme.
        theme.SetColor("font_hover_color", "CheckBox", Accent);

        return theme;
    }
}
