// A plain stand-in for the Godot engine: Theme, ThemeDB, style boxes, fonts (with approximate metrics of the
// default font, no glyphs) and the text enums.
using System;
using System.Collections.Generic;

namespace Godot
{
    public enum HorizontalAlignment : long
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Fill = 3
    }

    public enum VerticalAlignment : long
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Fill = 3
    }

    public enum InlineAlignment : long
    {
        TopTo = 0,
        CenterTo = 1,
        BaselineTo = 3,
        BottomTo = 2,
        ToTop = 0,
        ToCenter = 4,
        ToBaseline = 8,
        ToBottom = 12,
        Top = 0,
        Center = 5,
        Bottom = 14,
        ImageMask = 3,
        TextMask = 12
    }

    /// <summary>Only the text enums the client names; the text server itself is not stood in.</summary>
    public class TextServer : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        internal TextServer()
        {
        }

        public enum Direction : long
        {
            Auto = 0,
            Ltr = 1,
            Rtl = 2,
            Inherited = 3
        }

        public enum Orientation : long
        {
            Horizontal = 0,
            Vertical = 1
        }

        [Flags]
        public enum JustificationFlag : long
        {
            None = 0,
            Kashida = 1,
            WordBound = 2,
            TrimEdgeSpaces = 4,
            AfterLastTab = 8,
            ConstrainEllipsis = 16,
            SkipLastLine = 32,
            SkipLastLineWithVisibleChars = 64,
            DoNotSkipSingleLine = 128
        }

        public enum AutowrapMode : long
        {
            Off = 0,
            Arbitrary = 1,
            Word = 2,
            WordSmart = 3
        }

        [Flags]
        public enum LineBreakFlag : long
        {
            None = 0,
            Mandatory = 1,
            WordBound = 2,
            GraphemeBound = 4,
            Adaptive = 8,
            TrimEdgeSpaces = 16,
            TrimIndent = 32
        }

        public enum OverrunBehavior : long
        {
            NoTrimming = 0,
            TrimChar = 1,
            TrimWord = 2,
            TrimEllipsis = 3,
            TrimWordEllipsis = 4
        }
    }

    public class Theme : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        /// <summary>
        /// Only colors, constants and style boxes are stored, and this stub has no public way to
        /// read them back, unlike Godot's Theme, which has Get and Has methods for each kind of
        /// item.
        /// </summary>
        private readonly Dictionary<(string, string), Color> _colors = new Dictionary<(string, string), Color>();
        private readonly Dictionary<(string, string), int> _constants = new Dictionary<(string, string), int>();
        private readonly Dictionary<(string, string), StyleBox> _styleboxes = new Dictionary<(string, string), StyleBox>();

        public void SetColor(StringName name, StringName themeType, Color color) =>
            _colors[(name.ToString(), themeType.ToString())] = color;

        public void SetConstant(StringName name, StringName themeType, int constant) =>
            _constants[(name.ToString(), themeType.ToString())] = constant;

        public void SetStylebox(StringName name, StringName themeType, StyleBox texture) =>
            _styleboxes[(name.ToString(), themeType.ToString())] = texture;

        internal bool StandInColor(string name, string themeType, out Color color) =>
            _colors.TryGetValue((name, themeType), out color);
    }

    public static class ThemeDB
    {
        private static Font s_fallbackFont;

        /// <summary>The engine's default font (a blank FontFile with the default font's metrics).</summary>
        public static Font FallbackFont
        {
            get => s_fallbackFont ??= new FontFile();
            set => s_fallbackFont = value;
        }
    }

    public class StyleBox : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
    }

    public class StyleBoxEmpty : StyleBox
    {
        public new class MethodName : StyleBox.MethodName
        {
        }

        public new class SignalName : StyleBox.SignalName
        {
        }
    }

    public class StyleBoxFlat : StyleBox
    {
        public new class MethodName : StyleBox.MethodName
        {
        }

        public new class SignalName : StyleBox.SignalName
        {
        }

        public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1);
        public bool DrawCenter { get; set; } = true;
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f, 1);
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
        public bool AntiAliasing { get; set; } = true;
    }

    /// <summary>A font. There are no glyphs here: sizes follow the default font's proportions (line height
    /// about 1.36 em, an average advance of 0.57 em, spaces 0.26 em).</summary>
    public class Font : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        internal Font()
        {
        }

        internal virtual float StandInEmbolden => 0f;

        internal float StandInLineHeight(int fontSize) => MathF.Round(fontSize * 1.362f);

        internal float StandInWidth(string line, int fontSize)
        {
            float width = 0;
            foreach (char c in line)
            {
                if (char.IsLowSurrogate(c))
                    continue;
                width += (c == ' ' ? 0.26f : 0.57f + StandInEmbolden * 0.05f) * fontSize;
            }
            return MathF.Ceiling(width);
        }

        public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1.0f, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        {
            float w = StandInWidth(text ?? "", fontSize);
            // Only a Fill alignment with a positive width changes the result here; the
            // justification flags, direction and orientation are ignored, whereas Godot hands them
            // to its text server when shaping the string.
            if (width > 0 && alignment == HorizontalAlignment.Fill)
                w = width;
            return new Vector2(w, StandInLineHeight(fontSize));
        }

        public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1.0f, int fontSize = 16, int maxLines = -1, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        {
            List<string> lines = StandInLines(text ?? "", width, fontSize, brkFlags);
            if (maxLines > 0 && lines.Count > maxLines)
                lines.RemoveRange(maxLines, lines.Count - maxLines);
            float w = 0;
            foreach (string line in lines)
                w = Math.Max(w, StandInWidth(line, fontSize));
            return new Vector2(w, lines.Count * StandInLineHeight(fontSize));
        }

        /// <summary>Breaks text at newlines (Mandatory) and, within width, between words (WordBound).</summary>
        internal List<string> StandInLines(string text, float width, int fontSize, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound)
        {
            var lines = new List<string>();
            string[] paragraphs = (brkFlags & TextServer.LineBreakFlag.Mandatory) != 0 ? text.Split('\n') : new[] { text.Replace('\n', ' ') };
            foreach (string paragraph in paragraphs)
            {
                // GraphemeBound without WordBound is treated like WordBound in this stub: lines
                // break only at spaces, and a word wider than width stays whole on one overlong
                // line, where Godot would break it between graphemes.
                if (width <= 0 || (brkFlags & (TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.GraphemeBound)) == 0)
                {
                    lines.Add(paragraph);
                    continue;
                }
                string current = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && StandInWidth(candidate, fontSize) > width)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = candidate;
                    }
                }
                lines.Add(current);
            }
            return lines;
        }
    }

    public class FontFile : Font
    {
        public new class MethodName : Font.MethodName
        {
        }

        public new class SignalName : Font.SignalName
        {
        }
    }

    public class FontVariation : Font
    {
        public new class MethodName : Font.MethodName
        {
        }

        public new class SignalName : Font.SignalName
        {
        }

        /// <summary>
        /// BaseFont is stored but never read, since every font here measures with the same built-in
        /// proportions; a Godot FontVariation takes its glyphs and metrics from its base font.
        /// </summary>
        public Font BaseFont { get; set; }
        public float VariationEmbolden { get; set; }

        internal override float StandInEmbolden => VariationEmbolden;
    }
}
