// A plain stand-in for the Godot engine: FileAccess, DirAccess, ConfigFile (Godot's cfg text format)
// and ProjectSettings' path mapping, working on real files (res:// = the project folder, user:// =
// the user data folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot
{
    public partial class FileAccess : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        public enum ModeFlags : long
        {
            Read = 1,
            Write = 2,
            ReadWrite = 3,
            WriteRead = 7,
        }

        private FileStream _stream;

        private FileAccess(FileStream stream)
        {
            _stream = stream;
        }

        public static FileAccess Open(string path, ModeFlags flags)
        {
            string file = StandIn.Globalize(path);
            try
            {
                FileStream stream = flags switch
                {
                    ModeFlags.Read => new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
                    ModeFlags.Write => new FileStream(file, FileMode.Create, System.IO.FileAccess.Write, FileShare.Read),
                    ModeFlags.ReadWrite => new FileStream(file, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read),
                    _ => new FileStream(file, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.Read),
                };
                return new FileAccess(stream);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static bool FileExists(string path) => File.Exists(StandIn.Globalize(path));

        public static string GetFileAsString(string path)
        {
            try
            {
                return File.ReadAllText(StandIn.Globalize(path), new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"ERROR: Can't open file from path '{path}'.");
                return "";
            }
        }

        public bool StoreString(string @string)
        {
            if (_stream == null)
                return false;
            byte[] bytes = Encoding.UTF8.GetBytes(@string ?? "");
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
            return true;
        }

        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }
    }

    public partial class DirAccess : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        private DirAccess()
        {
        }

        public static Error RemoveAbsolute(string path)
        {
            string target = StandIn.Globalize(path);
            try
            {
                if (File.Exists(target))
                    File.Delete(target);
                else if (Directory.Exists(target))
                    Directory.Delete(target);
                else
                    return Error.Failed;
                return Error.Ok;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Error.Failed;
            }
        }
    }

    public static class ProjectSettings
    {
        public static string GlobalizePath(string path) => StandIn.Globalize(path);

        public static string LocalizePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("res://") || path.StartsWith("user://"))
                return path;
            string full = Path.GetFullPath(path);
            string res = Path.GetFullPath(StandIn.ResourceRoot).TrimEnd('/') + "/";
            if (full.StartsWith(res, StringComparison.Ordinal))
                return "res://" + full.Substring(res.Length);
            string user = Path.GetFullPath(OS.GetUserDataDir()).TrimEnd('/') + "/";
            if (full.StartsWith(user, StringComparison.Ordinal))
                return "user://" + full.Substring(user.Length);
            return path;
        }
    }

    public partial class ConfigFile : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        // Sections and keys keep the order they were first set in, as the engine writes them.
        private readonly List<(string Section, List<(string Key, Variant Value)> Keys)> _sections = new();

        public void SetValue(string section, string key, Variant value)
        {
            int s = _sections.FindIndex(x => x.Section == section);
            if (value.VariantType == Variant.Type.Nil)
            {
                // Setting null erases the key (and the section once it is empty).
                if (s < 0)
                    return;
                _sections[s].Keys.RemoveAll(k => k.Key == key);
                if (_sections[s].Keys.Count == 0)
                    _sections.RemoveAt(s);
                return;
            }
            if (s < 0)
            {
                _sections.Add((section, new List<(string, Variant)>()));
                s = _sections.Count - 1;
            }
            var keys = _sections[s].Keys;
            int k = keys.FindIndex(x => x.Key == key);
            if (k < 0)
                keys.Add((key, value));
            else
                keys[k] = (key, value);
        }

        public Variant GetValue(string section, string key, Variant @default = default)
        {
            var found = _sections.FirstOrDefault(x => x.Section == section).Keys?.FirstOrDefault(x => x.Key == key);
            if (found is { } pair && pair.Key != null)
                return pair.Value;
            if (@default.VariantType == Variant.Type.Nil)
                Console.Error.WriteLine($"ERROR: Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
            return @default;
        }

        public Error Load(string path)
        {
            string file = StandIn.Globalize(path);
            if (!File.Exists(file))
                return Error.FileNotFound;
            string text;
            try
            {
                text = File.ReadAllText(file, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Error.FileCantOpen;
            }
            _sections.Clear();
            try
            {
                var reader = new VariantText(text);
                string section = "";
                while (true)
                {
                    reader.SkipSpaceAndComments();
                    if (reader.AtEnd)
                        break;
                    if (reader.Peek == '[')
                    {
                        section = reader.ReadSectionHeader();
                        continue;
                    }
                    string key = reader.ReadKey();
                    Variant value = reader.ReadValue();
                    SetValue(section, key, value);
                }
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine($"ERROR: ConfigFile parse error at {path}: {e.Message}.");
                return Error.ParseError;
            }
            return Error.Ok;
        }

        public Error Save(string path)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _sections.Count; i++)
            {
                if (i > 0)
                    sb.Append('\n');
                if (_sections[i].Section.Length > 0)
                    sb.Append('[').Append(_sections[i].Section.Replace("]", "\\]")).Append("]\n\n");
                foreach (var (key, value) in _sections[i].Keys)
                    sb.Append(key).Append('=').Append(VariantText.Write(value).Replace("\n", "\\n")).Append('\n');
            }
            try
            {
                File.WriteAllText(StandIn.Globalize(path), sb.ToString(), new UTF8Encoding(false));
                return Error.Ok;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Error.FileCantOpen;
            }
        }
    }

    /// <summary>Godot's text form of values (as in .cfg files): writing and reading.</summary>
    internal sealed class VariantText
    {
        private readonly string _text;
        private int _pos;

        internal VariantText(string text)
        {
            _text = text;
        }

        internal bool AtEnd => _pos >= _text.Length;

        internal char Peek => _text[_pos];

        internal static string Write(Variant value)
        {
            switch (value.Obj)
            {
                case null: return "null";
                case bool b: return b ? "true" : "false";
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case double d: return Real(d);
                case string s: return Quote(s);
                case StringName sn: return "&" + Quote(sn);
                case NodePath np: return "NodePath(" + Quote(np) + ")";
                case string[] a: return "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")";
                case byte[] a: return "PackedByteArray(" + string.Join(", ", a) + ")";
                case int[] a: return "PackedInt32Array(" + string.Join(", ", a) + ")";
                case long[] a: return "PackedInt64Array(" + string.Join(", ", a) + ")";
                case float[] a: return "PackedFloat32Array(" + string.Join(", ", a.Select(x => Real(x))) + ")";
                case Vector2 v: return $"Vector2({Real(v.X)}, {Real(v.Y)})";
                case Vector2I v: return $"Vector2i({v.X}, {v.Y})";
                case Color c: return $"Color({Real(c.R)}, {Real(c.G)}, {Real(c.B)}, {Real(c.A)})";
                // Any type not listed, such as arrays, dictionaries or Vector3, is written as a
                // quoted string of its ToString text, so loading it back gives a string; Godot
                // writes these types in their own constructor form.
                default: return Quote(value.ToString());
            }
        }

        private static string Real(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsPositiveInfinity(d)) return "inf";
            if (double.IsNegativeInfinity(d)) return "inf_neg";
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            return s.Contains('.') || s.Contains('E') ? s.Replace("E", "e") : s + ".0";
        }

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        internal void SkipSpaceAndComments()
        {
            while (!AtEnd)
            {
                char c = Peek;
                if (char.IsWhiteSpace(c))
                    _pos++;
                else if (c == ';' || c == '#')
                {
                    while (!AtEnd && Peek != '\n')
                        _pos++;
                }
                else
                    break;
            }
        }

        internal string ReadSectionHeader()
        {
            _pos++;
            var sb = new StringBuilder();
            while (!AtEnd && Peek != ']')
            {
                if (Peek == '\\' && _pos + 1 < _text.Length && _text[_pos + 1] == ']')
                    _pos++;
                sb.Append(_text[_pos++]);
            }
            if (AtEnd)
                throw new FormatException("unterminated section header");
            _pos++;
            return sb.ToString();
        }

        internal string ReadKey()
        {
            if (Peek == '"')
            {
                string quoted = ReadString();
                SkipInline();
                Expect('=');
                return quoted;
            }
            int start = _pos;
            while (!AtEnd && Peek != '=' && Peek != '\n')
                _pos++;
            if (AtEnd || Peek != '=')
                throw new FormatException("expected '=' after a key");
            string key = _text.Substring(start, _pos - start).Trim();
            _pos++;
            return key;
        }

        internal Variant ReadValue()
        {
            SkipInline();
            if (AtEnd)
                throw new FormatException("expected a value");
            char c = Peek;
            if (c == '"')
                return ReadString();
            if (c == '&')
            {
                _pos++;
                return new StringName(ReadString());
            }
            if (c == '-' || c == '+' || c == '.' || char.IsDigit(c))
                return ReadNumber();
            string word = ReadWord();
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null": return default;
                case "nan": return double.NaN;
                case "inf": return double.PositiveInfinity;
                case "inf_neg": return double.NegativeInfinity;
            }
            SkipInline();
            Expect('(');
            var args = new List<Variant>();
            SkipSpaceAndComments();
            while (!AtEnd && Peek != ')')
            {
                args.Add(ReadValue());
                SkipSpaceAndComments();
                if (!AtEnd && Peek == ',')
                {
                    _pos++;
                    SkipSpaceAndComments();
                }
            }
            Expect(')');
            double N(int i) => args[i].AsDouble();
            switch (word)
            {
                case "PackedStringArray": return args.Select(a => a.AsString()).ToArray();
                case "PackedByteArray": return args.Select(a => (byte)a.AsInt64()).ToArray();
                case "PackedInt32Array": return args.Select(a => a.AsInt32()).ToArray();
                case "PackedInt64Array": return args.Select(a => a.AsInt64()).ToArray();
                case "PackedFloat32Array": return args.Select(a => a.AsSingle()).ToArray();
                case "Vector2": return new Vector2((float)N(0), (float)N(1));
                case "Vector2i": return new Vector2I((int)N(0), (int)N(1));
                case "Color": return new Color((float)N(0), (float)N(1), (float)N(2), args.Count > 3 ? (float)N(3) : 1f);
                case "NodePath": return new NodePath(args[0].AsString());
                case "StringName": return new StringName(args[0].AsString());
                // Constructors other than these, and array or dictionary literals, end in a parse
                // error here, whereas Godot's parser reads every variant type.
                default: throw new FormatException($"unknown value type '{word}'");
            }
        }

        private void SkipInline()
        {
            while (!AtEnd && (Peek == ' ' || Peek == '\t' || Peek == '\r'))
                _pos++;
        }

        private void Expect(char c)
        {
            if (AtEnd || Peek != c)
                throw new FormatException($"expected '{c}'");
            _pos++;
        }

        private string ReadWord()
        {
            int start = _pos;
            while (!AtEnd && (char.IsLetterOrDigit(Peek) || Peek == '_'))
                _pos++;
            if (_pos == start)
                throw new FormatException($"unexpected '{Peek}'");
            return _text.Substring(start, _pos - start);
        }

        private Variant ReadNumber()
        {
            int start = _pos;
            while (!AtEnd && (char.IsLetterOrDigit(Peek) || Peek == '.' || Peek == '-' || Peek == '+'))
                _pos++;
            string number = _text.Substring(start, _pos - start);
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                return l;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            throw new FormatException($"bad number '{number}'");
        }

        private string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (!AtEnd && Peek != '"')
            {
                char c = _text[_pos++];
                if (c == '\\' && !AtEnd)
                {
                    char e = _text[_pos++];
                    // Only n, t and r are translated; any other escaped character, including the u
                    // of a backslash-u sequence, is kept as itself, while Godot also decodes
                    // Unicode and further control escapes.
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                }
                else
                    sb.Append(c);
            }
            Expect('"');
            return sb.ToString();
        }
    }
}
