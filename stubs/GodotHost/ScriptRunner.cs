// A plain stand-in for the Godot engine's start: the --script runner that stands in for the player's
// hands and eyes. One step a line, run in order as the game runs: wait, action, key, mouse, click,
// pick, drag, type, fill, press, dump, tree, quit. Input goes in through the engine's own Input API; as the
// engine stand-in has no layout to find a control under a point, pick and drag tell it which control the
// pointer is over.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Godot;

namespace GodotHost;

/// <summary>A script line that is not a step the runner knows, or has the wrong arguments.</summary>
public sealed class ScriptException : Exception
{
    public ScriptException(string message) : base(message)
    {
    }
}

public sealed class ScriptRunner
{
    /// <summary>The exit code of a run whose script failed.</summary>
    public const int FailureCode = 3;

    private sealed class Step
    {
        public int Line;
        public string Source;
        public string Verb;
        public string[] Args;
    }

    private readonly List<Step> _steps = new List<Step>();
    private readonly TextWriter _output;
    private readonly TextWriter _error;
    private readonly Stopwatch _clock = new Stopwatch();
    private int _next;
    private long _frame;
    private long _resumeFrame;
    private double _resumeAt;
    private Action _onResume;
    private Vector2? _mouse;

    /// <summary>Parses the whole script up front; a line that is no known step throws ScriptException.</summary>
    public ScriptRunner(IEnumerable<string> lines, TextWriter output = null, TextWriter error = null)
    {
        _output = output ?? Console.Out;
        _error = error ?? Console.Error;
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            _steps.Add(Parse(number, line));
        }
    }

    /// <summary>Set (to 3) once a step failed; the run ends with it.</summary>
    public int? ExitCode { get; private set; }

    /// <summary>True once every step has run and its input has been let go.</summary>
    public bool Done => ExitCode == null && _next >= _steps.Count && !Waiting;

    private bool Waiting => _onResume != null || _frame < _resumeFrame || _clock.Elapsed.TotalSeconds < _resumeAt;

    /// <summary>Called once a frame, before the tree runs that frame: runs the steps that are due.</summary>
    public void Frame(SceneTree tree)
    {
        if (ExitCode != null)
            return;
        _clock.Start();
        _frame++;
        if (_frame < _resumeFrame || _clock.Elapsed.TotalSeconds < _resumeAt)
            return;
        if (_onResume != null)
        {
            Action resume = _onResume;
            _onResume = null;
            resume();
        }
        while (_next < _steps.Count)
        {
            Step step = _steps[_next++];
            string problem;
            try
            {
                problem = Run(step, tree);
            }
            catch (Exception e)
            {
                problem = e.GetType().Name + ": " + e.Message;
            }
            if (problem != null)
            {
                _error.WriteLine($"GodotHost: script line {step.Line} ({step.Source}): {problem}");
                ExitCode = FailureCode;
                return;
            }
            if (_frame < _resumeFrame || _clock.Elapsed.TotalSeconds < _resumeAt)
                return;
        }
    }

    private static Step Parse(int number, string line)
    {
        int space = line.IndexOfAny(new[] { ' ', '\t' });
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        var step = new Step { Line = number, Source = line, Verb = verb };
        string Fail(string what) => $"script line {number} ({line}): {what}";

        if (verb == "type" || verb == "press")
        {
            if (rest.Length == 0)
                throw new ScriptException(Fail($"'{verb}' needs a text"));
            step.Args = new[] { rest };
            return step;
        }

        step.Args = Split(rest) ?? throw new ScriptException(Fail("a double quote is not closed"));
        int count = step.Args.Length;
        switch (verb)
        {
            case "wait":
                if (count != 1 || Seconds(step.Args[0]) < 0)
                    throw new ScriptException(Fail("usage: wait SECONDS"));
                break;
            case "action":
                if (count < 1 || count > 2 || (count == 2 && Seconds(step.Args[1]) < 0))
                    throw new ScriptException(Fail("usage: action NAME [SECONDS]"));
                break;
            case "key":
                if (count != 1)
                    throw new ScriptException(Fail("usage: key NAME"));
                if (KeyOf(step.Args[0]) == null)
                    throw new ScriptException(Fail($"no key named '{step.Args[0]}'"));
                break;
            case "mouse":
                if (count != 2 || !float.TryParse(step.Args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    || !float.TryParse(step.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    throw new ScriptException(Fail("usage: mouse X Y"));
                break;
            case "click":
                if (count > 1 || (count == 1 && ButtonOf(step.Args[0]) == MouseButton.None))
                    throw new ScriptException(Fail("usage: click [right|wheelup|wheeldown]"));
                break;
            case "pick":
                if (count < 1 || step.Args.Skip(1).Any(a => a != "double" && a != "right" && a != "shift"))
                    throw new ScriptException(Fail("usage: pick TARGET [double] [right] [shift]"));
                break;
            case "drag":
                if (count < 2 || count > 3 || (count == 3 && step.Args[2] != "shift"))
                    throw new ScriptException(Fail("usage: drag FROM TO [shift]"));
                break;
            case "fill":
                if (count != 2)
                    throw new ScriptException(Fail("usage: fill NAME TEXT (quote arguments with spaces)"));
                break;
            case "dump":
            case "tree":
            case "quit":
                if (count != 0)
                    throw new ScriptException(Fail($"'{verb}' takes no arguments"));
                break;
            default:
                throw new ScriptException(Fail($"unknown step '{verb}'"));
        }
        return step;
    }

    /// <summary>Splits arguments at spaces; an argument in double quotes may hold spaces. Null when a quote is left open.</summary>
    private static string[] Split(string text)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in text)
        {
            if (c == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (any)
                    args.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else
            {
                current.Append(c);
                any = true;
            }
        }
        if (quoted)
            return null;
        if (any)
            args.Add(current.ToString());
        return args.ToArray();
    }

    private static double Seconds(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? seconds : -1;

    /// <summary>A Godot key name (Enter, Escape, Tab, Space, A, 0, F1, ...), case ignored.</summary>
    private static Key? KeyOf(string name)
    {
        name = name.Replace(" ", "");
        if (name.Length == 1 && char.IsDigit(name[0]))
            name = "Key" + name;
        if (name.Length == 0 || !char.IsLetter(name[0]))
            return null;
        return Enum.TryParse(name, ignoreCase: true, out Key key) ? key : null;
    }

    /// <summary>Runs one step; returns what went wrong, or null.</summary>
    private string Run(Step step, SceneTree tree)
    {
        string[] args = step.Args;
        switch (step.Verb)
        {
            case "wait":
                _resumeAt = _clock.Elapsed.TotalSeconds + Seconds(args[0]);
                return null;

            case "action":
            {
                StringName action = args[0];
                Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true, Strength = 1f });
                Hold(args.Length > 1 ? Seconds(args[1]) : 0,
                    () => Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = false }));
                return null;
            }

            case "key":
            {
                Key key = KeyOf(args[0]).Value;
                Input.ParseInputEvent(new InputEventKey
                {
                    Keycode = key, PhysicalKeycode = key, Pressed = true, Unicode = UnicodeOf(key),
                });
                Hold(0, () => Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false }));
                return null;
            }

            case "mouse":
                // A point on the screen: no control is known to be under it.
                MoveMouse(tree, null, new Vector2(float.Parse(args[0], CultureInfo.InvariantCulture),
                    float.Parse(args[1], CultureInfo.InvariantCulture)));
                return null;

            case "click":
            {
                MouseButton button = args.Length > 0 ? ButtonOf(args[0]) : MouseButton.Left;
                Vector2 position = _mouse ?? tree.Root.GetMousePosition();
                MouseButtonEvent(button, true, position, false);
                Hold(0, () => MouseButtonEvent(button, false, position, false));
                return null;
            }

            case "pick":
            {
                Control target = FindTarget(tree, args[0], out string problem);
                if (target == null)
                    return problem;
                MouseButton button = args.Skip(1).Contains("right") ? MouseButton.Right : MouseButton.Left;
                bool shift = args.Skip(1).Contains("shift");
                Vector2 position = MoveMouse(tree, target, CenterOf(target));
                ShiftKey(shift, true);
                MouseButtonEvent(button, true, position, shift);
                if (args.Skip(1).Contains("double"))
                {
                    MouseButtonEvent(button, false, position, shift);
                    MouseButtonEvent(button, true, position, shift, doubleClick: true);
                }
                Hold(0, () =>
                {
                    MouseButtonEvent(button, false, position, shift);
                    ShiftKey(shift, false);
                });
                return null;
            }

            case "drag":
            {
                Control from = FindTarget(tree, args[0], out string problem);
                Control to = from == null ? null : FindTarget(tree, args[1], out problem);
                if (to == null)
                    return problem;
                bool shift = args.Length > 2;
                ShiftKey(shift, true);
                MouseButtonEvent(MouseButton.Left, true, MoveMouse(tree, from, CenterOf(from)), shift);
                Hold(0, () =>
                {
                    MouseButtonEvent(MouseButton.Left, false, MoveMouse(tree, to, CenterOf(to)), shift);
                    ShiftKey(shift, false);
                });
                return null;
            }

            case "type":
            {
                Control focus = tree.Root.GuiGetFocusOwner();
                bool typed;
                if (focus is LineEdit line && Shown(line))
                    typed = line.EmulateType(args[0]);
                else if (focus is TextEdit text && Shown(text))
                    typed = text.EmulateType(args[0]);
                else
                    return "no text field has the focus";
                return typed ? null : $"the focused {focus.GetType().Name} takes no typing";
            }

            case "fill":
            {
                Control found = FindField(tree, args[0]);
                if (found == null)
                    return $"no visible text field, number box or slider named \"{args[0]}\" (by its placeholder or the label before it)";
                if (found is Godot.Range range && !(found is SpinBox))
                {
                    // A slider: the hand drags it to the value.
                    if (!double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        return $"\"{args[1]}\" is not a number for the slider \"{args[0]}\"";
                    range.Value = value;
                    return null;
                }
                // A number box: typed into its field and entered.
                LineEdit field = found as LineEdit ?? ((SpinBox)found).GetLineEdit();
                field.EmulateClick();
                field.Text = "";
                if (!field.EmulateType(args[1]) && args[1].Length > 0)
                    return $"the text field \"{args[0]}\" takes no typing";
                if (found is SpinBox)
                    field.EmulateEnter();
                return null;
            }

            case "press":
            {
                List<BaseButton> buttons = Visible(tree).OfType<BaseButton>().ToList();
                // A text with line breaks is matched as dump shows it, with \n; a button with no text by its tooltip.
                bool Reads(BaseButton b) => TextOf(b) == args[0] || OneLine(TextOf(b)) == args[0]
                    || (TextOf(b).Length == 0 && b.TooltipText == args[0]);
                BaseButton target = buttons.FirstOrDefault(b => Reads(b) && !b.Disabled) ?? buttons.FirstOrDefault(Reads);
                if (target == null)
                {
                    string seen = string.Join(", ", buttons.Select(b => TextOf(b).Length > 0 ? TextOf(b) : b.TooltipText)
                        .Where(t => t.Length > 0).Select(Quote));
                    return $"no visible button \"{args[0]}\" (visible: {seen})";
                }
                if (target.Disabled)
                    return $"the button \"{args[0]}\" is disabled";
                return target.EmulatePress() ? null : $"the button \"{args[0]}\" ignored the press";
            }

            case "dump":
                Dump(tree.Root, 0);
                return null;

            case "tree":
                PrintTree(tree.Root, 0);
                return null;

            case "quit":
                tree.Quit();
                _next = _steps.Count;
                return null;
        }
        return $"unknown step '{step.Verb}'";
    }

    /// <summary>Holds an input for the given seconds, and at least until the next frame, then lets it go.</summary>
    private void Hold(double seconds, Action release)
    {
        _resumeFrame = _frame + 1;
        _resumeAt = _clock.Elapsed.TotalSeconds + seconds;
        _onResume = release;
    }

    private static MouseButton ButtonOf(string name) => name switch
    {
        "right" => MouseButton.Right,
        "wheelup" => MouseButton.WheelUp,
        "wheeldown" => MouseButton.WheelDown,
        _ => MouseButton.None,
    };

    /// <summary>Moves the mouse to the position, over the given control (null: none known); returns the position.</summary>
    private Vector2 MoveMouse(SceneTree tree, Control over, Vector2 position)
    {
        tree.Root.StandInPointed = over;
        Input.ParseInputEvent(new InputEventMouseMotion
        {
            Position = position,
            GlobalPosition = position,
            Relative = position - (_mouse ?? tree.Root.GetMousePosition()),
        });
        _mouse = position;
        return position;
    }

    private static void MouseButtonEvent(MouseButton button, bool pressed, Vector2 position, bool shift, bool doubleClick = false) =>
        Input.ParseInputEvent(new InputEventMouseButton
        {
            ButtonIndex = button, Pressed = pressed, DoubleClick = doubleClick, Position = position,
            GlobalPosition = position, ShiftPressed = shift,
        });

    /// <summary>Presses or lets go of Shift, when the step holds it.</summary>
    private static void ShiftKey(bool held, bool pressed)
    {
        if (held)
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift, PhysicalKeycode = Key.Shift, Pressed = pressed });
    }

    private static Vector2 CenterOf(Control control)
    {
        Rect2 rect = control.GetGlobalRect();
        return rect.Position + rect.Size / 2;
    }

    private static long UnicodeOf(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
            return char.ToLowerInvariant((char)key);
        if ((key >= Key.Key0 && key <= Key.Key9) || key == Key.Space)
            return (long)key;
        return 0;
    }

    /// <summary>Whether the player can see the node: no hidden CanvasItem, CanvasLayer or Window above it.</summary>
    private static bool Shown(Node node)
    {
        for (; node != null; node = node.GetParent())
        {
            if (!ShownItself(node))
                return false;
        }
        return true;
    }

    private static bool ShownItself(Node node) => node switch
    {
        CanvasItem item => item.Visible,
        CanvasLayer layer => layer.Visible,
        Window window => window.Visible,
        _ => true,
    };

    /// <summary>The nodes the player can see, in tree order.</summary>
    private static IEnumerable<Node> Visible(SceneTree tree)
    {
        var stack = new Stack<Node>();
        stack.Push(tree.Root);
        while (stack.Count > 0)
        {
            Node node = stack.Pop();
            if (!ShownItself(node))
                continue;
            yield return node;
            Node[] children = node.GetChildren(true).ToArray();
            for (int i = children.Length - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
    }

    /// <summary>The visible control the player means: `Type#N` (the Nth visible control of that type, from 1,
    /// in dump's order), else the first that reads the text (a Label, Button or RichTextLabel: the click lands
    /// on it or on the control around it that takes the mouse), else the first with that tooltip.</summary>
    private static Control FindTarget(SceneTree tree, string target, out string problem)
    {
        List<Control> shown = Visible(tree).OfType<Control>().ToList();
        problem = null;
        Match numbered = Regex.Match(target, @"^(\w+)#(\d+)$");
        if (numbered.Success)
        {
            List<Control> ofType = shown.Where(c => c.GetType().Name == numbered.Groups[1].Value).ToList();
            int n = int.Parse(numbered.Groups[2].Value, CultureInfo.InvariantCulture);
            if (n >= 1 && n <= ofType.Count)
                return ofType[n - 1];
            problem = $"there are {ofType.Count} visible {numbered.Groups[1].Value} controls, not {n}";
            return null;
        }
        bool Reads(Control c)
        {
            string text = c switch
            {
                Label label => label.Text,
                Button button => button.Text,
                RichTextLabel rich => rich.StandInParsedText,
                _ => null,
            };
            return text != null && (text == target || OneLine(text) == target);
        }
        Control found = shown.FirstOrDefault(Reads) ?? shown.FirstOrDefault(c => c.TooltipText == target);
        if (found == null)
            problem = $"no visible control reads \"{target}\" or has it as its tooltip";
        return found;
    }

    /// <summary>The visible LineEdit whose placeholder is the name, or the LineEdit or Range (SpinBox, slider)
    /// that follows a Label reading it in the same container.</summary>
    private static Control FindField(SceneTree tree, string name)
    {
        foreach (Node node in Visible(tree))
        {
            if (node is LineEdit field && field.PlaceholderText == name)
                return field;
            if (node is Label label && label.Text == name && node.GetParent() is Node parent)
            {
                Node[] siblings = parent.GetChildren(true).ToArray();
                Control next = siblings.Skip(Array.IndexOf(siblings, node) + 1)
                    .OfType<Control>().FirstOrDefault(c => (c is LineEdit || c is Godot.Range) && ShownItself(c));
                if (next != null)
                    return next;
            }
        }
        return null;
    }

    private static string TextOf(BaseButton button) => button is Button b ? b.Text ?? "" : "";

    /// <summary>Prints the visible controls, indented, with their type and text.</summary>
    private void Dump(Node node, int depth)
    {
        if (!ShownItself(node))
            return;
        bool printed = false;
        if (node is Control || (node is Window && node.GetParent() != null))
        {
            _output.WriteLine(new string(' ', depth * 2) + Describe(node));
            printed = true;
        }
        foreach (Node child in node.GetChildren(true))
            Dump(child, printed ? depth + 1 : depth);
    }

    private static string Describe(Node node)
    {
        string type = node.GetType().Name;
        switch (node)
        {
            case LineEdit line:
            {
                string shown = line.Secret ? new string('*', line.Text.Length) : line.Text;
                string placeholder = string.IsNullOrEmpty(line.PlaceholderText) ? "" : $" [{line.PlaceholderText}]";
                return $"{type} {Quote(shown)}{placeholder}";
            }
            case Button button:
            {
                string state = button.Disabled ? " (disabled)" : "";
                if (button.ToggleMode)
                    state += button.ButtonPressed ? " (on)" : " (off)";
                return button.Text.Length == 0 && button.TooltipText.Length > 0
                    ? $"{type}{Tip(button)}{state}"
                    : $"{type} {Quote(button.Text)}{state}";
            }
            case Label label:
                return $"{type} {Quote(label.Text)}";
            case RichTextLabel rich:
                return $"{type} {Quote(rich.StandInParsedText)}";
            case TextEdit text:
                return $"{type} {Quote(text.Text)}";
            case Godot.Range range:
                return $"{type} {range.Value.ToString(CultureInfo.InvariantCulture)}";
            case Window window:
                return $"{type} {Quote(window.Title)}";
            case Control control:
                return type + Tip(control);
            default:
                return type;
        }
    }

    /// <summary>A control's tooltip, shown where it shows no text.</summary>
    private static string Tip(Control control) =>
        string.IsNullOrEmpty(control.TooltipText) ? "" : $" tip={Quote(control.TooltipText)}";

    /// <summary>A text on one line, line breaks shown as \n.</summary>
    private static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", "\\n");

    private static string Quote(string text) => "\"" + OneLine(text) + "\"";

    /// <summary>Prints the whole node tree with names and types.</summary>
    private void PrintTree(Node node, int depth)
    {
        _output.WriteLine($"{new string(' ', depth * 2)}{node.Name} ({node.GetType().Name})");
        foreach (Node child in node.GetChildren(true))
            PrintTree(child, depth + 1);
    }
}
