// A plain stand-in for the Godot engine: Color (RGBA floats, HTML codes, named colours) and Colors.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Color : IEquatable<Color>
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a = 1.0f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color(Color c, float a = 1.0f)
        {
            R = c.R;
            G = c.G;
            B = c.B;
            A = a;
        }

        /// <summary>From 0xRRGGBBAA.</summary>
        public Color(uint rgba)
        {
            A = (rgba & 0xFF) / 255.0f;
            rgba >>= 8;
            B = (rgba & 0xFF) / 255.0f;
            rgba >>= 8;
            G = (rgba & 0xFF) / 255.0f;
            rgba >>= 8;
            R = (rgba & 0xFF) / 255.0f;
        }

        /// <summary>From an HTML colour code or a colour name (the names of <see cref="Colors"/>).</summary>
        public Color(string code)
        {
            if (HtmlIsValid(code))
                this = FromHtml(code);
            else
                this = Named(code);
        }

        public int R8
        {
            readonly get => (int)Math.Round(R * 255.0f);
            set => R = value / 255.0f;
        }

        public int G8
        {
            readonly get => (int)Math.Round(G * 255.0f);
            set => G = value / 255.0f;
        }

        public int B8
        {
            readonly get => (int)Math.Round(B * 255.0f);
            set => B = value / 255.0f;
        }

        public int A8
        {
            readonly get => (int)Math.Round(A * 255.0f);
            set => A = value / 255.0f;
        }

        public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

        public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) =>
            new Color(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

        public static Color FromHtml(ReadOnlySpan<char> rgba)
        {
            Color c;
            if (rgba.Length == 0)
                throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Length is 0.");
            if (rgba[0] == '#')
                rgba = rgba.Slice(1);

            bool isShorthand = rgba.Length < 5;
            bool alpha;
            if (rgba.Length == 8)
                alpha = true;
            else if (rgba.Length == 6)
                alpha = false;
            else if (rgba.Length == 4)
                alpha = true;
            else if (rgba.Length == 3)
                alpha = false;
            else
                throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code. Length is {rgba.Length}, but a length of 6 or 8 is expected: {rgba}");

            c.A = 1.0f;
            if (isShorthand)
            {
                c.R = ParseCol4(rgba, 0) / 15f;
                c.G = ParseCol4(rgba, 1) / 15f;
                c.B = ParseCol4(rgba, 2) / 15f;
                if (alpha)
                    c.A = ParseCol4(rgba, 3) / 15f;
            }
            else
            {
                c.R = ParseCol8(rgba, 0) / 255f;
                c.G = ParseCol8(rgba, 2) / 255f;
                c.B = ParseCol8(rgba, 4) / 255f;
                if (alpha)
                    c.A = ParseCol8(rgba, 6) / 255f;
            }

            if (c.R < 0)
                throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Red part is not valid hexadecimal: " + rgba.ToString());
            if (c.G < 0)
                throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Green part is not valid hexadecimal: " + rgba.ToString());
            if (c.B < 0)
                throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Blue part is not valid hexadecimal: " + rgba.ToString());
            if (c.A < 0)
                throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Alpha part is not valid hexadecimal: " + rgba.ToString());
            return c;
        }

        private static bool HtmlIsValid(ReadOnlySpan<char> color)
        {
            if (color.IsEmpty)
                return false;
            if (color[0] == '#')
                color = color.Slice(1);
            int len = color.Length;
            if (!(len == 3 || len == 4 || len == 6 || len == 8))
                return false;
            for (int i = 0; i < len; i++)
            {
                if (!Uri.IsHexDigit(color[i]))
                    return false;
            }
            return true;
        }

        private static Color Named(string name)
        {
            string key = name.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("'", "").Replace(".", "");
            // Looks the name up by reflection over the properties of Colors, ignoring case. That
            // class here has only Black, Transparent and White, so any other name, such as "red",
            // throws. Godot knows its whole named-colour table.
            PropertyInfo found = typeof(Colors).GetProperty(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (found == null)
                throw new ArgumentOutOfRangeException(nameof(name), $"Invalid Color Name: {name}");
            return (Color)found.GetValue(null);
        }

        private static int ParseCol4(ReadOnlySpan<char> str, int index)
        {
            char character = str[index];
            if (character >= '0' && character <= '9')
                return character - '0';
            if (character >= 'a' && character <= 'f')
                return character + (10 - 'a');
            if (character >= 'A' && character <= 'F')
                return character + (10 - 'A');
            return -1;
        }

        private static int ParseCol8(ReadOnlySpan<char> str, int index) =>
            ParseCol4(str, index) * 16 + ParseCol4(str, index + 1);

        public readonly Color Darkened(float amount)
        {
            Color res = this;
            res.R *= 1.0f - amount;
            res.G *= 1.0f - amount;
            res.B *= 1.0f - amount;
            return res;
        }

        public readonly Color Lightened(float amount)
        {
            Color res = this;
            res.R += (1.0f - res.R) * amount;
            res.G += (1.0f - res.G) * amount;
            res.B += (1.0f - res.B) * amount;
            return res;
        }

        public readonly Color Lerp(Color to, float weight) => new Color(
            Mathf.Lerp(R, to.R, weight),
            Mathf.Lerp(G, to.G, weight),
            Mathf.Lerp(B, to.B, weight),
            Mathf.Lerp(A, to.A, weight));

        public readonly bool IsEqualApprox(Color other) =>
            Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) &&
            Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

        public static Color operator +(Color left, Color right)
        {
            left.R += right.R;
            left.G += right.G;
            left.B += right.B;
            left.A += right.A;
            return left;
        }

        public static Color operator *(Color color, float scale)
        {
            color.R *= scale;
            color.G *= scale;
            color.B *= scale;
            color.A *= scale;
            return color;
        }

        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);

        public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
        public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

        public override readonly string ToString() =>
            $"({R.ToString(CultureInfo.InvariantCulture)}, {G.ToString(CultureInfo.InvariantCulture)}, " +
            $"{B.ToString(CultureInfo.InvariantCulture)}, {A.ToString(CultureInfo.InvariantCulture)})";
    }

    /// <summary>Named colours.</summary>
    public static class Colors
    {
        /// <summary>
        /// Only three named colours exist in this stub, while Godot's Colors class defines well
        /// over a hundred.
        /// </summary>
        public static Color Black => new Color(0f, 0f, 0f, 1f);
        public static Color Transparent => new Color(1f, 1f, 1f, 0f);
        public static Color White => new Color(1f, 1f, 1f, 1f);
    }
}
