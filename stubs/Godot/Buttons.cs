// A plain stand-in for the Godot engine: buttons. Signals are raised through EmitSignal as the engine does
// on a click (a left press and release through the GUI input path); the host's press step uses the internal
// EmulatePress.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class BaseButton : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "Pressed";
            public static readonly StringName ButtonUp = "ButtonUp";
            public static readonly StringName ButtonDown = "ButtonDown";
            public static readonly StringName Toggled = "Toggled";
        }

        public delegate void ToggledEventHandler(bool toggledOn);

        private Action backing_Pressed;
        private Action backing_ButtonUp;
        private Action backing_ButtonDown;
        private ToggledEventHandler backing_Toggled;

        public event Action Pressed
        {
            add => backing_Pressed += value;
            remove => backing_Pressed -= value;
        }

        public event Action ButtonUp
        {
            add => backing_ButtonUp += value;
            remove => backing_ButtonUp -= value;
        }

        public event Action ButtonDown
        {
            add => backing_ButtonDown += value;
            remove => backing_ButtonDown -= value;
        }

        public event ToggledEventHandler Toggled
        {
            add => backing_Toggled += value;
            remove => backing_Toggled -= value;
        }

        private bool _pressed;
        private bool _toggleMode;
        private bool _disabled;
        private bool _pressAttempt;

        public BaseButton()
        {
            FocusMode = FocusModeEnum.All;
        }

        public bool Disabled
        {
            get => _disabled;
            set
            {
                if (_disabled == value)
                    return;
                _disabled = value;
                QueueRedraw();
            }
        }

        public bool ToggleMode
        {
            get => _toggleMode;
            set
            {
                // Leaving toggle mode clears the pressed state silently in this stub. Godot
                // unpresses the button through its pressed setter instead, which raises Toggled
                // when the button was pressed.
                if (!value)
                    _pressed = false;
                _toggleMode = value;
            }
        }

        /// <summary>Pressed state of a toggle button; setting it raises Toggled when it changes.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                bool previous = _pressed;
                SetPressedNoSignal(value);
                if (_pressed == previous)
                    return;
                EmitSignal(SignalName.Toggled, _pressed);
            }
        }

        public void SetPressedNoSignal(bool pressed)
        {
            if (!_toggleMode || _pressed == pressed)
                return;
            _pressed = pressed;
            QueueRedraw();
        }

        public bool IsHovered() => IsInsideTree() && GetViewport().GuiGetHoveredControl() == this;

        /// <summary>What a left click on the button does (the engine's release action mode): ButtonDown, then
        /// for a toggle button the flip and Toggled, then Pressed, then ButtonUp. A disabled button ignores
        /// it; returns whether the button reacted.</summary>
        internal bool EmulatePress()
        {
            if (_disabled)
                return false;
            EmitSignal(SignalName.ButtonDown);
            StandInRelease();
            return true;
        }

        /// <summary>A left press and release through the GUI input path do what EmulatePress does.</summary>
        internal override void StandInGuiInputNative(InputEvent @event)
        {
            // Only a left mouse button presses the button in this stub. In Godot, a focused button
            // is also pressed by the ui_accept action, and the button mask can let other mouse
            // buttons press it.
            if (_disabled || !(@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse))
                return;
            if (mouse.Pressed)
            {
                _pressAttempt = true;
                EmitSignal(SignalName.ButtonDown);
            }
            else if (_pressAttempt)
            {
                _pressAttempt = false;
                StandInRelease();
            }
        }

        private void StandInRelease()
        {
            if (_toggleMode)
            {
                _pressed = !_pressed;
                EmitSignal(SignalName.Toggled, _pressed);
            }
            StandInPressed();
            EmitSignal(SignalName.Pressed);
            EmitSignal(SignalName.ButtonUp);
            QueueRedraw();
        }

        /// <summary>The button's own reaction to a press, before the Pressed signal.</summary>
        internal virtual void StandInPressed()
        {
        }
    }

    public class Button : BaseButton
    {
        public new class MethodName : BaseButton.MethodName
        {
        }

        public new class SignalName : BaseButton.SignalName
        {
        }

        private string _text = "";

        public Button()
        {
        }

        public string Text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value)
                    return;
                _text = value;
                StandInSizeChanged();
                QueueRedraw();
            }
        }

        public bool ClipText { get; set; }

        internal override Vector2 StandInContentMinimumSize()
        {
            Vector2 size = Vector2.Zero;
            if (!ClipText && _text.Length > 0)
                size = GetThemeFont("font").GetStringSize(_text, HorizontalAlignment.Left, -1, StandInThemeFontSize("font_size"));
            StyleBox box = StandInStylebox("normal");
            if (box != null)
            {
                size.X += Math.Max(0, box.ContentMarginLeft) + Math.Max(0, box.ContentMarginRight);
                size.Y += Math.Max(0, box.ContentMarginTop) + Math.Max(0, box.ContentMarginBottom);
            }
            return size;
        }
    }

    public class CheckBox : Button
    {
        public new class MethodName : Button.MethodName
        {
        }

        public new class SignalName : Button.SignalName
        {
        }

        public CheckBox()
        {
            ToggleMode = true;
        }
    }

    public class TextureButton : BaseButton
    {
        public new class MethodName : BaseButton.MethodName
        {
        }

        public new class SignalName : BaseButton.SignalName
        {
        }

        public enum StretchModeEnum : long
        {
            Scale = 0,
            Tile = 1,
            Keep = 2,
            KeepCentered = 3,
            KeepAspect = 4,
            KeepAspectCentered = 5,
            KeepAspectCovered = 6
        }

        public Texture2D TextureNormal { get; set; }
        public bool IgnoreTextureSize { get; set; }
        public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Keep;

        /// <summary>
        /// Only the normal texture sets the minimum size in this stub. Godot falls back to the
        /// pressed texture, then the hover texture, then the click mask when the normal texture is
        /// missing.
        /// </summary>
        internal override Vector2 StandInContentMinimumSize() =>
            IgnoreTextureSize || TextureNormal == null ? Vector2.Zero : TextureNormal.GetSize();
    }

    /// <summary>A button holding a list of items; the selected item's label is its text.</summary>
    public class OptionButton : Button
    {
        public new class MethodName : Button.MethodName
        {
        }

        public new class SignalName : Button.SignalName
        {
        }

        private readonly List<(string Label, int Id)> _items = new List<(string, int)>();
        private int _selected = -1;

        public OptionButton()
        {
        }

        public int Selected
        {
            get => _selected;
            set
            {
                if (value < -1 || value >= _items.Count)
                {
                    GD.PushError($"Index p_idx = {value} is out of bounds (popup->get_item_count() = {_items.Count}).");
                    return;
                }
                _selected = value;
                Text = value < 0 ? "" : _items[value].Label;
            }
        }

        public void AddItem(string label, int id = -1)
        {
            bool firstSelectable = _items.Count == 0;
            _items.Add((label, id == -1 ? _items.Count : id));
            if (firstSelectable)
                Selected = _items.Count - 1;
        }
    }
}
