// A plain stand-in for the Godot engine: Input (pressed keys, buttons and actions), the input event
// classes, and the input actions (the project's, from project.godot, and the engine's ui_* ones).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public static class Input
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<Key> _keys = new HashSet<Key>();
        private static readonly HashSet<MouseButton> _buttons = new HashSet<MouseButton>();
        private static readonly Dictionary<string, float> _actions = new Dictionary<string, float>();

        /// <summary>
        /// exactMatch is ignored in this stub, so any event bound to the action counts, while Godot
        /// with exactMatch also requires the modifier keys to match exactly; an action that is not
        /// defined gives false here without the error Godot logs.
        /// </summary>
        public static bool IsActionPressed(StringName action, bool exactMatch = false)
        {
            lock (_lock)
                return _actions.ContainsKey(action);
        }

        public static bool IsKeyPressed(Key keycode)
        {
            lock (_lock)
                return _keys.Contains(keycode);
        }

        public static void ActionPress(StringName action, float strength = 1)
        {
            lock (_lock)
                _actions[action] = strength;
        }

        public static void ActionRelease(StringName action)
        {
            lock (_lock)
                _actions.Remove(action);
        }

        /// <summary>Queues the event for the tree: it takes effect and is dispatched at the next frame.</summary>
        public static void ParseInputEvent(InputEvent @event)
        {
            // A null event is dropped silently in this stub, while Godot reports an error for a
            // null event.
            if (@event == null)
                return;
            SceneTree tree = SceneTree.Current;
            if (tree != null)
                tree.InputQueue.Enqueue(@event);
            else
                StandInApply(@event);
        }

        /// <summary>Updates the pressed keys, buttons and actions from an event being dispatched.</summary>
        internal static void StandInApply(InputEvent @event)
        {
            lock (_lock)
            {
                switch (@event)
                {
                    case InputEventKey key when !key.Echo:
                        if (key.Pressed)
                            _keys.Add(key.Keycode);
                        else
                            _keys.Remove(key.Keycode);
                        break;
                    case InputEventMouseButton button:
                        if (button.Pressed)
                            _buttons.Add(button.ButtonIndex);
                        else
                            _buttons.Remove(button.ButtonIndex);
                        break;
                    case InputEventAction action:
                        if (action.Pressed)
                            _actions[action.Action] = action.Strength;
                        else
                            _actions.Remove(action.Action);
                        return;
                }
                if (@event is InputEventKey { Echo: true })
                    return;
                foreach (string name in StandInInputMap.ActionsMatching(@event))
                {
                    if (@event.IsPressed())
                        _actions[name] = 1f;
                    else
                        _actions.Remove(name);
                }
            }
        }
    }

    /// <summary>The input actions: the project's (project.godot [input]) and the engine's built-in ui_* ones.</summary>
    internal static class StandInInputMap
    {
        /// <summary>
        /// Only a subset of Godot's built-in ui_* actions is listed, with keyboard bindings alone;
        /// Godot's defaults also bind joypad events and map ui_focus_prev to Shift+Tab rather than
        /// Backtab.
        /// </summary>
        private static readonly Dictionary<string, Key[]> _builtIn = new()
        {
            ["ui_accept"] = new[] { Key.Enter, Key.KpEnter, Key.Space },
            ["ui_select"] = new[] { Key.Space },
            ["ui_cancel"] = new[] { Key.Escape },
            ["ui_focus_next"] = new[] { Key.Tab },
            ["ui_focus_prev"] = new[] { Key.Backtab },
            ["ui_left"] = new[] { Key.Left },
            ["ui_right"] = new[] { Key.Right },
            ["ui_up"] = new[] { Key.Up },
            ["ui_down"] = new[] { Key.Down },
            ["ui_page_up"] = new[] { Key.Pageup },
            ["ui_page_down"] = new[] { Key.Pagedown },
            ["ui_home"] = new[] { Key.Home },
            ["ui_end"] = new[] { Key.End },
        };

        internal static bool HasAction(string action) => StandInProject.Actions.ContainsKey(action) || _builtIn.ContainsKey(action);

        internal static bool EventIsAction(InputEvent @event, string action)
        {
            if (@event is InputEventAction a)
                return a.Action == action;
            if (StandInProject.Actions.TryGetValue(action, out var bindings))
            {
                foreach (var bound in bindings)
                {
                    switch (@event)
                    {
                        case InputEventKey key when bound.Keycode != Key.None:
                            if (key.Keycode == bound.Keycode)
                                return true;
                            break;
                        case InputEventKey key when bound.PhysicalKeycode != Key.None:
                            // An event that only names its keycode stands for the same physical key.
                            if ((key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode) == bound.PhysicalKeycode)
                                return true;
                            break;
                        case InputEventMouseButton button when bound.Button != MouseButton.None:
                            if (button.ButtonIndex == bound.Button)
                                return true;
                            break;
                    }
                }
                return false;
            }
            return @event is InputEventKey k && _builtIn.TryGetValue(action, out Key[] keys) && keys.Contains(k.Keycode);
        }

        internal static IEnumerable<string> ActionsMatching(InputEvent @event) =>
            StandInProject.Actions.Keys.Concat(_builtIn.Keys).Distinct().Where(name => EventIsAction(@event, name)).ToList();
    }

    public partial class InputEvent : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        internal InputEvent()
        {
        }

        public int Device { get; set; }

        /// <summary>
        /// exactMatch is ignored here and in IsActionReleased, and modifier keys are never
        /// compared, unlike Godot, where exactMatch requires the modifiers to match exactly.
        /// </summary>
        public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
            IsPressed() && (allowEcho || !IsEcho()) && StandInInputMap.EventIsAction(this, action);

        public bool IsActionReleased(StringName action, bool exactMatch = false) =>
            !IsPressed() && StandInInputMap.EventIsAction(this, action);

        public bool IsPressed() => StandInPressed;

        public bool IsEcho() => this is InputEventKey { Echo: true };

        internal virtual bool StandInPressed => false;
    }

    public partial class InputEventAction : InputEvent
    {
        public StringName Action { get; set; } = new StringName();

        public bool Pressed { get; set; }

        public float Strength { get; set; } = 1f;

        internal override bool StandInPressed => Pressed;
    }

    public partial class InputEventFromWindow : InputEvent
    {
        internal InputEventFromWindow()
        {
        }

        public long WindowId { get; set; }
    }

    public partial class InputEventWithModifiers : InputEventFromWindow
    {
        internal InputEventWithModifiers()
        {
        }

        public bool AltPressed { get; set; }

        public bool ShiftPressed { get; set; }

        public bool CtrlPressed { get; set; }

        public bool MetaPressed { get; set; }
    }

    public partial class InputEventKey : InputEventWithModifiers
    {
        public bool Pressed { get; set; }

        public Key Keycode { get; set; }

        public Key PhysicalKeycode { get; set; }

        public long Unicode { get; set; }

        public bool Echo { get; set; }

        internal override bool StandInPressed => Pressed;
    }

    public partial class InputEventMouse : InputEventWithModifiers
    {
        internal InputEventMouse()
        {
        }

        public Vector2 Position { get; set; }

        public Vector2 GlobalPosition { get; set; }
    }

    public partial class InputEventMouseButton : InputEventMouse
    {
        public MouseButton ButtonIndex { get; set; }

        public bool Pressed { get; set; }

        public bool DoubleClick { get; set; }

        internal override bool StandInPressed => Pressed;
    }

    public partial class InputEventMouseMotion : InputEventMouse
    {
        public Vector2 Relative { get; set; }
    }

    public enum MouseButton : long
    {
        None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7,
        Xbutton1 = 8, Xbutton2 = 9,
    }

    public enum Key : long
    {
        None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308,
        Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314,
        Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320,
        Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326,
        Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331,
        F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338,
        F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343, F13 = 4194344, F14 = 4194345,
        F15 = 4194346, F16 = 4194347, F17 = 4194348, F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352,
        F22 = 4194353, F23 = 4194354, F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359,
        F29 = 4194360, F30 = 4194361, F31 = 4194362, F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366,
        KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436, KpAdd = 4194437,
        Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443, Kp6 = 4194444,
        Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Menu = 4194370, Hyper = 4194371, Help = 4194373,
        Back = 4194376, Forward = 4194377, Stop = 4194378, Refresh = 4194379, Volumedown = 4194380,
        Volumemute = 4194381, Volumeup = 4194382, Mediaplay = 4194388, Mediastop = 4194389,
        Mediaprevious = 4194390, Medianext = 4194391, Mediarecord = 4194392, Homepage = 4194393,
        Favorites = 4194394, Search = 4194395, Standby = 4194396, Openurl = 4194397, Launchmail = 4194398,
        Launchmedia = 4194399, Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403,
        Launch4 = 4194404, Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408,
        Launch9 = 4194409, Launcha = 4194410, Launchb = 4194411, Launchc = 4194412, Launchd = 4194413,
        Launche = 4194414, Launchf = 4194415, Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418,
        JisKana = 4194419, Unknown = 8388607, Space = 32, Exclam = 33, Quotedbl = 34, Numbersign = 35,
        Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39, Parenleft = 40, Parenright = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Key0 = 48, Key1 = 49,
        Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57, Colon = 58,
        Semicolon = 59, Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65, B = 66, C = 67,
        D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80,
        Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90, Bracketleft = 91,
        Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96, Braceleft = 123,
        Bar = 124, Braceright = 125, Asciitilde = 126, Yen = 165, Section = 167,
    }
}
