// A plain stand-in for the Godot engine: LineEdit and TextEdit. While focused they take typed characters,
// Backspace, Delete, Left/Right/Home/End and Enter from key events (the host types with EmulateType/EmulateEnter).
using System;

namespace Godot
{
    public class LineEdit : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName TextChanged = "TextChanged";
            public static readonly StringName TextSubmitted = "TextSubmitted";
        }

        public delegate void TextChangedEventHandler(string newText);

        public delegate void TextSubmittedEventHandler(string newText);

        private TextChangedEventHandler backing_TextChanged;
        private TextSubmittedEventHandler backing_TextSubmitted;

        public event TextChangedEventHandler TextChanged
        {
            add => backing_TextChanged += value;
            remove => backing_TextChanged -= value;
        }

        public event TextSubmittedEventHandler TextSubmitted
        {
            add => backing_TextSubmitted += value;
            remove => backing_TextSubmitted -= value;
        }

        private string _text = "";
        private int _caret;
        private int _maxLength;
        private bool _editing;

        public LineEdit()
        {
            FocusMode = FocusModeEnum.All;
            MouseDefaultCursorShape = CursorShape.Ibeam;
        }

        /// <summary>Setting the text raises no TextChanged and puts the caret at the start, as in the engine.</summary>
        public string Text
        {
            get => _text;
            set
            {
                _text = "";
                _caret = 0;
                InsertAtCaret(value ?? "");
                _caret = 0;
                QueueRedraw();
            }
        }

        public string PlaceholderText { get; set; } = "";
        public bool Editable { get; set; } = true;
        public bool Secret { get; set; }
        public bool ClearButtonEnabled { get; set; }

        public int CaretColumn
        {
            get => _caret;
            set => _caret = Math.Clamp(value, 0, _text.Length);
        }

        /// <summary>At most this many characters (0: no limit); setting it cuts longer text.</summary>
        public int MaxLength
        {
            get => _maxLength;
            set
            {
                if (value < 0)
                {
                    GD.PushError("Condition \"p_max_length < 0\" is true.");
                    return;
                }
                _maxLength = value;
                if (_maxLength > 0 && _text.Length > _maxLength)
                {
                    _text = _text.Substring(0, _maxLength);
                    _caret = Math.Min(_caret, _text.Length);
                }
            }
        }

        private void InsertAtCaret(string inserted)
        {
            if (_maxLength > 0)
            {
                int available = Math.Max(0, _maxLength - _text.Length);
                // Characters past MaxLength are cut without the text_change_rejected signal that
                // Godot raises.
                if (inserted.Length > available)
                    inserted = inserted.Substring(0, available);
            }
            _text = _text.Insert(_caret, inserted);
            _caret += inserted.Length;
        }

        internal override void StandInFocusEntered()
        {
            base.StandInFocusEntered();
            if (Editable)
                _editing = true;
        }

        internal override void StandInFocusExited()
        {
            base.StandInFocusExited();
            _editing = false;
        }

        /// <summary>What a left click in the field does: it takes the focus and starts editing (if Editable).</summary>
        internal void EmulateClick()
        {
            GrabFocus();
            if (HasFocus() && Editable)
                _editing = true;
        }

        /// <summary>Types the text a character at a time as key presses do, raising TextChanged for each
        /// character that went in. Returns false when the field doesn't take typing (not editing or not
        /// editable).</summary>
        internal bool EmulateType(string typed)
        {
            if (!_editing || !Editable)
                return false;
            foreach (char c in typed ?? "")
                TypeChar(c);
            return true;
        }

        /// <summary>Enter: raises TextSubmitted with the text and leaves edit mode (keeping focus); Enter
        /// while not editing starts editing again.</summary>
        internal void EmulateEnter()
        {
            if (!_editing)
            {
                if (Editable)
                    _editing = true;
                return;
            }
            EmitSignal(SignalName.TextSubmitted, _text);
            _editing = false;
        }

        private void TypeChar(char c)
        {
            int before = _text.Length;
            InsertAtCaret(c.ToString());
            if (_text.Length != before)
                EmitSignal(SignalName.TextChanged, _text);
        }

        internal override void StandInGuiInputNative(InputEvent @event)
        {
            if (!(@event is InputEventKey key) || !key.Pressed)
                return;
            Key code = key.Keycode;
            if (code == Key.Enter || code == Key.KpEnter)
            {
                EmulateEnter();
                AcceptEvent();
                return;
            }
            if (!_editing)
                return;
            switch (code)
            {
                // There is no selection, so Backspace always removes the single character before
                // the caret.
                case Key.Backspace:
                    if (Editable && _caret > 0)
                    {
                        _text = _text.Remove(_caret - 1, 1);
                        _caret--;
                        EmitSignal(SignalName.TextChanged, _text);
                    }
                    AcceptEvent();
                    return;
                case Key.Delete:
                    if (Editable && _caret < _text.Length)
                    {
                        _text = _text.Remove(_caret, 1);
                        EmitSignal(SignalName.TextChanged, _text);
                    }
                    AcceptEvent();
                    return;
                // Modifiers are ignored: Ctrl+Left moves one character and Shift selects nothing,
                // unlike Godot.
                case Key.Left:
                    CaretColumn = _caret - 1;
                    AcceptEvent();
                    return;
                case Key.Right:
                    CaretColumn = _caret + 1;
                    AcceptEvent();
                    return;
                case Key.Home:
                    CaretColumn = 0;
                    AcceptEvent();
                    return;
                case Key.End:
                    CaretColumn = _text.Length;
                    AcceptEvent();
                    return;
            }
            if (key.Unicode >= 32 && code != Key.Delete)
            {
                if (Editable)
                {
                    foreach (char c in char.ConvertFromUtf32((int)key.Unicode))
                        TypeChar(c);
                }
                AcceptEvent();
            }
        }
    }

    public class TextEdit : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName TextChanged = "TextChanged";
        }

        public enum LineWrappingMode : long
        {
            None = 0,
            Boundary = 1
        }

        private Action backing_TextChanged;

        public event Action TextChanged
        {
            add => backing_TextChanged += value;
            remove => backing_TextChanged -= value;
        }

        private string _text = "";
        private int _caret;

        public TextEdit()
        {
            FocusMode = FocusModeEnum.All;
            MouseDefaultCursorShape = CursorShape.Ibeam;
        }

        /// <summary>Setting the text raises no TextChanged and puts the caret at the start.</summary>
        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                _caret = 0;
                QueueRedraw();
            }
        }

        public string PlaceholderText { get; set; } = "";
        public LineWrappingMode WrapMode { get; set; } = LineWrappingMode.None;

        /// <summary>Types the text at the caret, raising TextChanged per character.</summary>
        internal bool EmulateType(string typed)
        {
            foreach (char c in typed ?? "")
                Insert(c.ToString());
            return true;
        }

        /// <summary>Enter in a TextEdit starts a new line.</summary>
        internal void EmulateEnter() => Insert("\n");

        private void Insert(string inserted)
        {
            _text = _text.Insert(_caret, inserted);
            _caret += inserted.Length;
            EmitSignal(SignalName.TextChanged);
        }

        internal override void StandInGuiInputNative(InputEvent @event)
        {
            if (!(@event is InputEventKey key) || !key.Pressed)
                return;
            // Only Enter and Backspace are handled. Arrows, Home, End and Delete do nothing, so
            // the caret cannot be moved by keys, unlike Godot's TextEdit.
            switch (key.Keycode)
            {
                case Key.Enter:
                case Key.KpEnter:
                    EmulateEnter();
                    AcceptEvent();
                    return;
                case Key.Backspace:
                    // Unlike LineEdit here, there is no Editable check, so a TextEdit always takes
                    // typing.
                    if (_caret > 0)
                    {
                        _text = _text.Remove(_caret - 1, 1);
                        _caret--;
                        EmitSignal(SignalName.TextChanged);
                    }
                    AcceptEvent();
                    return;
            }
            if (key.Unicode >= 32)
            {
                Insert(char.ConvertFromUtf32((int)key.Unicode));
                AcceptEvent();
            }
        }
    }
}
