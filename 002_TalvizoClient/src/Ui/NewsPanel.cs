/*
 * Builds a full-screen patch-notes modal in code once the node enters the tree: a dimming layer,
 * then a centered panel with a title, a scrolling list of entry sections and a close button.
 * Entries and version come only through the constructor and are read in _Ready, so they must be
 * set before the node is added. The button and the cancel action both go through Close, which
 * notifies listeners and then frees the node.
 */
using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;

namespace Talvizo.Client.Ui;

/// <summary>
/// Patch-notes modal: one section per news entry. ui_cancel or the button closes it
/// and raises <see cref="Closed"/>.
/// </summary>
public partial class NewsPanel : Control
{
    private readonly IReadOnlyList<NewsEntry> _entries;
    private readonly string _version;

    public event Action? Closed;

    /// <summary>
    /// Gives an empty list and an empty version, so the title falls back to "What's new" and no
    /// sections are built.
    /// </summary>
    public NewsPanel() : this(Array.Empty<NewsEntry>(), "") { }

    public NewsPanel(IReadOnlyList<NewsEntry> entries, string version)
    {
        _entries = entries;
        _version = version;
    }

    public int EntriesShown => _entries.Count;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get(); // inherited by the whole UI subtree

        // Added first so it draws behind the panel; Stop keeps clicks from reaching controls under
        // the modal.
        var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.45f), MouseFilter = MouseFilterEnum.Stop };
        AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(0.07f, 0.08f, 0.13f, 0.96f), UiTheme.Accent, 2, 16, 12));
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        panel.AddChild(column);

        var title = new Label
        {
            Text = _version.Length > 0 ? $"What's new in Talvizo {_version}" : "What's new",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", UiTheme.Accent);
        column.AddChild(title);

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(540, 280),
        };
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 4);
        // Puts a separator only between sections, so three entries get two separators.
        var first = true;
        foreach (var entry in _entries)
        {
            if (!first) body.AddChild(new HSeparator());
            first = false;
            var header = new HBoxContainer();
            var head = new Label { Text = entry.Title, SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            head.AddThemeFontSizeOverride("font_size", 17);
            header.AddChild(head);
            var date = new Label { Text = $"{entry.Version}  ·  {entry.Date}", VerticalAlignment = VerticalAlignment.Center };
            date.AddThemeColorOverride("font_color", UiTheme.Muted);
            header.AddChild(date);
            body.AddChild(header);
            foreach (var item in entry.Items)
            {
                var bullet = new Label
                {
                    Text = "•  " + item,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                };
                // Gives each wrapping label a width to wrap at inside the 540-wide scroll area,
                // whose horizontal scrolling is off.
                bullet.CustomMinimumSize = new Vector2(500, 0);
                body.AddChild(bullet);
            }
        }
        scroll.AddChild(body);
        column.AddChild(scroll);

        var button = new Button
        {
            Text = "Let's play!",
            CustomMinimumSize = new Vector2(160, 36),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            FocusMode = FocusModeEnum.None,
        };
        button.Pressed += Close;
        column.AddChild(button);

        // Ignore lets clicks outside the panel fall through to the dimming layer behind it, which
        // stops them.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.AddChild(panel);
        AddChild(center);
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            // Marked as handled before closing so no other node also reacts to the same cancel
            // press.
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    public void Close()
    {
        // Listeners run before QueueFree, while the node is still valid; the actual free happens
        // later in the frame.
        Closed?.Invoke();
        QueueFree();
    }
}
