// A plain stand-in for the Godot engine: reads res://project.godot as the engine does at start, for the
// settings the stand-in uses (the project name, its custom user folder, the input actions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Godot
{
    internal static class StandInProject
    {
        /// <summary>One event bound to an action: a key (by keycode or physical keycode) or a mouse button.</summary>
        internal readonly record struct Binding(Key Keycode, Key PhysicalKeycode, MouseButton Button);

        private static readonly object _lock = new object();
        private static string _loadedFrom;
        private static Dictionary<string, string> _settings = new Dictionary<string, string>();
        private static Dictionary<string, List<Binding>> _actions = new Dictionary<string, List<Binding>>();

        /// <summary>A setting's raw text ("application/config/name"), or null.</summary>
        internal static string Setting(string name)
        {
            Load();
            return _settings.TryGetValue(name, out string value) ? value : null;
        }

        internal static Dictionary<string, List<Binding>> Actions
        {
            get
            {
                Load();
                return _actions;
            }
        }

        private static void Load()
        {
            string file = Path.Combine(StandIn.ResourceRoot ?? "", "project.godot");
            lock (_lock)
            {
                if (_loadedFrom == file)
                    return;
                _loadedFrom = file;
                var settings = new Dictionary<string, string>();
                var actions = new Dictionary<string, List<Binding>>();
                if (File.Exists(file))
                    Parse(File.ReadAllText(file), settings, actions);
                _settings = settings;
                _actions = actions;
            }
        }

        private static void Parse(string text, Dictionary<string, string> settings, Dictionary<string, List<Binding>> actions)
        {
            string section = "";
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith(';'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // A value in braces or brackets runs on until its closing line.
                if ((value.StartsWith('{') && !value.EndsWith('}')) || (value.StartsWith('[') && !value.EndsWith(']')))
                {
                    char close = value[0] == '{' ? '}' : ']';
                    var sb = new System.Text.StringBuilder(value);
                    while (++i < lines.Length)
                    {
                        sb.Append('\n').Append(lines[i]);
                        if (lines[i].Trim() == close.ToString())
                            break;
                    }
                    value = sb.ToString();
                }
                // Values stay raw text with only outer quotes trimmed, where Godot parses each
                // into a typed value.
                if (section == "input")
                    actions[key] = Bindings(value);
                else
                    settings[(section.Length > 0 ? section + "/" : "") + key] = value.Trim('"');
            }
        }

        private static List<Binding> Bindings(string value)
        {
            var bindings = new List<Binding>();
            string[] objects = value.Split("Object(");
            for (int i = 1; i < objects.Length; i++)
            {
                string chunk = objects[i];
                long Field(string name)
                {
                    Match m = Regex.Match(chunk, "\"" + name + "\":(-?\\d+)");
                    return m.Success ? long.Parse(m.Groups[1].Value) : 0;
                }
                // Only key and mouse-button events are kept, with their codes alone. Modifiers and
                // other event types, such as joypad ones, are dropped, unlike in Godot.
                if (chunk.StartsWith("InputEventKey,"))
                    bindings.Add(new Binding((Key)Field("keycode"), (Key)Field("physical_keycode"), MouseButton.None));
                else if (chunk.StartsWith("InputEventMouseButton,"))
                    bindings.Add(new Binding(Key.None, Key.None, (MouseButton)Field("button_index")));
            }
            return bindings;
        }
    }
}
