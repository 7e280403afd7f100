/*
 * Edits the one-line text of a sign, door or portal tile. ShowTextEditor hides the other panels
 * and records the tile in _textTile. It also sets the title, hint and length limit. Save, Clear,
 * Enter or a direct SaveTileText call sends the trimmed text for that tile through
 * TileTextRequested and then closes the panel.
 */
using System;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud
{
    /// <summary>Saves a sign's or door's text.</summary>
    public event Action<TileTextSet>? TileTextRequested;

    public bool TextEditorVisible => _textPanel.Visible;

    private void BuildTileText(Control root)
    {
        // The "Title" label that MakePanel made is looked up by name so ShowTextEditor can retitle
        // it for each kind.
        _textPanel = MakePanel("Sign", out var body, CloseTextEditor);
        _textTitle = (Label)_textPanel.FindChild("Title", true, false)!;
        _textHint = new Label { Modulate = new Color(1, 1, 1, 0.7f) };
        body.AddChild(_textHint);
        _textEdit = new LineEdit
        {
            MaxLength = 120,
            CustomMinimumSize = new Vector2(320, 0),
        };
        // Pressing Enter in the box saves, just as the Save button does.
        _textEdit.TextSubmitted += _ => SaveTileText();
        body.AddChild(_textEdit);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        row.AddThemeConstantOverride("separation", 8);
        var save = new Button { Text = "Save", FocusMode = Control.FocusModeEnum.None };
        save.Pressed += () => SaveTileText();
        var clear = new Button { Text = "Clear", FocusMode = Control.FocusModeEnum.None };
        // Clear empties the box and saves at once, sending empty text for the tile.
        clear.Pressed += () => { _textEdit.Text = ""; SaveTileText(); };
        row.AddChild(save);
        row.AddChild(clear);
        body.AddChild(row);
        root.AddChild(_textPanel);
        _textPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>Opens the text box for the sign, door or portal at this tile,
    /// closing the other panels.</summary>
    public void ShowTextEditor(ushort x, ushort y, TileTextKind kind, string current, bool portal = false)
    {
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        _textTile = (x, y);
        bool door = kind == TileTextKind.Door;
        // The portal flag takes priority over kind for the title and the hint.
        _textTitle.Text = portal ? "Portal" : door ? "Door" : "Sign";
        _textHint.Text = portal
            ? "The world this portal leads to (walk into it to go):"
            : door
                ? "The world this door leads to (stand in it and punch it to go):"
                : "What the sign says (anyone can read it):";
        // The limit follows kind, not the portal flag: Door gets the world-name limit and every
        // other kind gets 120.
        _textEdit.MaxLength = door ? ProtocolConstants.MaxWorldNameChars : 120;
        _textEdit.Text = current;
        _textPanel.Visible = true;
        _textPanel.ResetSize();
        // Focus lets the player start typing straight away.
        _textEdit.GrabFocus();
    }

    /// <summary>Sends what's in the box (or `text`), and closes it.</summary>
    public void SaveTileText(string? text = null)
    {
        // A given text replaces the box first, so it is what gets trimmed and sent.
        if (text != null) _textEdit.Text = text;
        // The request goes out even when the text is empty or unchanged.
        TileTextRequested?.Invoke(new TileTextSet(_textTile.Item1, _textTile.Item2, _textEdit.Text.Trim()));
        CloseTextEditor();
    }

    public void CloseTextEditor()
    {
        _textPanel.Visible = false;
        // Releasing focus stops typed keys from going to the hidden box.
        _textEdit.ReleaseFocus();
    }
}
