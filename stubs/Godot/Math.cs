// A plain stand-in for the Godot engine: the 2D math value types and Mathf, with the engine's arithmetic.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Godot
{
    /// <summary>Godot's scalar helpers (single and double precision).</summary>
    public static class Mathf
    {
        public const float Tau = 6.2831855f;
        public const float Pi = 3.1415927f;
        private const float Epsilon = 1e-06f;
        private const float DegToRadConst = Pi / 180.0f;
        private const float RadToDegConst = 180.0f / Pi;

        public static float Abs(float s) => Math.Abs(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static float Round(float s) => MathF.Round(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static float Exp(float s) => MathF.Exp(s);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;

        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

        public static float MoveToward(float from, float to, float delta) =>
            Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

        public static float PosMod(float a, float b)
        {
            float c = a % b;
            if ((c < 0 && b > 0) || (c > 0 && b < 0))
                c += b;
            return c;
        }
        public static float DegToRad(float deg) => deg * DegToRadConst;
        public static float RadToDeg(float rad) => rad * RadToDegConst;
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889f;

        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b)
                return true;
            float tolerance = Epsilon * Math.Abs(a);
            if (tolerance < Epsilon)
                tolerance = Epsilon;
            return Math.Abs(a - b) < tolerance;
        }

        internal static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);
        public static Vector2 Up => new Vector2(0, -1);
        public static Vector2 Down => new Vector2(0, 1);

        public static Vector2 FromAngle(float angle) => new Vector2(MathF.Cos(angle), MathF.Sin(angle));

        public readonly float Angle() => MathF.Atan2(Y, X);

        public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
        public readonly float LengthSquared() => X * X + Y * Y;
        public readonly float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));
        public readonly float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);

        public readonly Vector2 Normalized()
        {
            float lengthsq = LengthSquared();
            if (lengthsq == 0)
                return new Vector2(0, 0);
            float length = MathF.Sqrt(lengthsq);
            return new Vector2(X / length, Y / length);
        }

        public readonly Vector2 Clamp(Vector2 min, Vector2 max) =>
            new Vector2(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));

        public readonly Vector2 Lerp(Vector2 to, float weight) =>
            new Vector2(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));

        public readonly Vector2 LimitLength(float length = 1.0f)
        {
            Vector2 v = this;
            float l = Length();
            if (l > 0 && length < l)
            {
                v /= l;
                v *= length;
            }
            return v;
        }

        public readonly Vector2 MoveToward(Vector2 to, float delta)
        {
            Vector2 v = this;
            Vector2 vd = to - v;
            float len = vd.Length();
            if (len <= delta || len < 1e-06f)
                return to;
            return v + vd / len * delta;
        }

        public readonly Vector2 Orthogonal() => new Vector2(Y, -X);

        public readonly Vector2 Rotated(float angle)
        {
            (float sin, float cos) = MathF.SinCos(angle);
            return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
        }

        public readonly Vector2 Round() => new Vector2(MathF.Round(X), MathF.Round(Y));

        public static Vector2 operator +(Vector2 left, Vector2 right) => new Vector2(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new Vector2(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator -(Vector2 vec) => new Vector2(-vec.X, -vec.Y);
        public static Vector2 operator *(Vector2 vec, float scale) => new Vector2(vec.X * scale, vec.Y * scale);
        public static Vector2 operator *(float scale, Vector2 vec) => new Vector2(vec.X * scale, vec.Y * scale);
        public static Vector2 operator *(Vector2 left, Vector2 right) => new Vector2(left.X * right.X, left.Y * right.Y);
        public static Vector2 operator /(Vector2 vec, float divisor) => new Vector2(vec.X / divisor, vec.Y / divisor);
        public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new Vector2(vec.X / divisorv.X, vec.Y / divisorv.Y);
        public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
        public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

        public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
        public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => ToString(null);

        public readonly string ToString(string format) =>
            $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static Vector2I Zero => new Vector2I(0, 0);

        public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
        public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
        public static implicit operator Vector2(Vector2I value) => new Vector2(value.X, value.Y);

        public override readonly bool Equals(object obj) => obj is Vector2I other && Equals(other);
        public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => $"({X}, {Y})";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect2 : IEquatable<Rect2>
    {
        private Vector2 _position;
        private Vector2 _size;

        public Rect2(Vector2 position, Vector2 size)
        {
            _position = position;
            _size = size;
        }

        public Rect2(float x, float y, float width, float height)
        {
            _position = new Vector2(x, y);
            _size = new Vector2(width, height);
        }

        public Vector2 Position
        {
            readonly get => _position;
            set => _position = value;
        }

        public Vector2 Size
        {
            readonly get => _size;
            set => _size = value;
        }

        public Vector2 End
        {
            readonly get => _position + _size;
            set => _size = value - _position;
        }

        public readonly Vector2 GetCenter() => _position + _size * 0.5f;

        public readonly Rect2 Grow(float by) =>
            new Rect2(_position.X - by, _position.Y - by, _size.X + by * 2, _size.Y + by * 2);

        public readonly bool HasPoint(Vector2 point)
        {
            if (point.X < _position.X || point.Y < _position.Y)
                return false;
            if (point.X >= _position.X + _size.X || point.Y >= _position.Y + _size.Y)
                return false;
            return true;
        }

        public readonly bool Encloses(Rect2 b) =>
            b._position.X >= _position.X && b._position.Y >= _position.Y &&
            b._position.X + b._size.X <= _position.X + _size.X &&
            b._position.Y + b._size.Y <= _position.Y + _size.Y;

        public readonly bool Intersects(Rect2 b, bool includeBorders = false)
        {
            if (includeBorders)
            {
                if (_position.X > b._position.X + b._size.X || _position.X + _size.X < b._position.X)
                    return false;
                if (_position.Y > b._position.Y + b._size.Y || _position.Y + _size.Y < b._position.Y)
                    return false;
            }
            else
            {
                if (_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X)
                    return false;
                if (_position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y)
                    return false;
            }
            return true;
        }

        // Grows the rect to include the point (Rect2.Expand in the engine); used by Transform2D * Rect2.
        internal readonly Rect2 ExpandTo(Vector2 to)
        {
            Vector2 begin = _position;
            Vector2 end = _position + _size;
            if (to.X < begin.X) begin.X = to.X;
            if (to.Y < begin.Y) begin.Y = to.Y;
            if (to.X > end.X) end.X = to.X;
            if (to.Y > end.Y) end.Y = to.Y;
            return new Rect2(begin, end - begin);
        }

        public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
        public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

        public override readonly bool Equals(object obj) => obj is Rect2 other && Equals(other);
        public readonly bool Equals(Rect2 other) => _position.Equals(other._position) && _size.Equals(other._size);
        public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
        public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect2I : IEquatable<Rect2I>
    {
        private Vector2I _position;
        private Vector2I _size;

        public Rect2I(Vector2I position, Vector2I size)
        {
            _position = position;
            _size = size;
        }

        public Rect2I(int x, int y, int width, int height)
        {
            _position = new Vector2I(x, y);
            _size = new Vector2I(width, height);
        }

        public Vector2I Position
        {
            readonly get => _position;
            set => _position = value;
        }

        public Vector2I Size
        {
            readonly get => _size;
            set => _size = value;
        }

        public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
        public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);

        public override readonly bool Equals(object obj) => obj is Rect2I other && Equals(other);
        public readonly bool Equals(Rect2I other) => _position.Equals(other._position) && _size.Equals(other._size);
        public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
        public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
    }

    /// <summary>A 2x3 affine transform: basis columns X and Y, and Origin.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Transform2D : IEquatable<Transform2D>
    {
        public Vector2 X;
        public Vector2 Y;
        public Vector2 Origin;

        public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
        {
            X = xAxis;
            Y = yAxis;
            Origin = originPos;
        }

        public Transform2D(float rotation, Vector2 origin)
        {
            (float sin, float cos) = MathF.SinCos(rotation);
            X = new Vector2(cos, sin);
            Y = new Vector2(-sin, cos);
            Origin = origin;
        }

        public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
        {
            (float rotationSin, float rotationCos) = MathF.SinCos(rotation);
            (float rotationSkewSin, float rotationSkewCos) = MathF.SinCos(rotation + skew);
            X = new Vector2(rotationCos * scale.X, rotationSin * scale.X);
            Y = new Vector2(-rotationSkewSin * scale.Y, rotationSkewCos * scale.Y);
            Origin = origin;
        }

        public readonly Vector2 Scale
        {
            get
            {
                float detSign = Math.Sign(X.X * Y.Y - X.Y * Y.X);
                return new Vector2(X.Length(), detSign * Y.Length());
            }
        }

        public static Transform2D Identity => new Transform2D(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

        private readonly float Tdotx(Vector2 with) => X.X * with.X + Y.X * with.Y;
        private readonly float Tdoty(Vector2 with) => X.Y * with.X + Y.Y * with.Y;
        private readonly Vector2 BasisXform(Vector2 v) => new Vector2(Tdotx(v), Tdoty(v));

        public readonly Transform2D AffineInverse()
        {
            float det = X.X * Y.Y - X.Y * Y.X;
            if (det == 0)
                throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
            Transform2D inv = this;
            inv.X = new Vector2(Y.Y, -X.Y) / det;
            inv.Y = new Vector2(-Y.X, X.X) / det;
            inv.Origin = inv.BasisXform(-inv.Origin);
            return inv;
        }

        public readonly Transform2D Scaled(Vector2 scale)
        {
            Transform2D copy = this;
            copy.X *= scale;
            copy.Y *= scale;
            copy.Origin *= scale;
            return copy;
        }

        public static Transform2D operator *(Transform2D left, Transform2D right)
        {
            left.Origin = left * right.Origin;
            float x0 = left.Tdotx(right.X);
            float x1 = left.Tdoty(right.X);
            float y0 = left.Tdotx(right.Y);
            float y1 = left.Tdoty(right.Y);
            left.X = new Vector2(x0, x1);
            left.Y = new Vector2(y0, y1);
            return left;
        }

        public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
            new Vector2(transform.Tdotx(vector), transform.Tdoty(vector)) + transform.Origin;

        public static Rect2 operator *(Transform2D transform, Rect2 rect)
        {
            Vector2 pos = transform * rect.Position;
            Vector2 toX = transform.X * rect.Size.X;
            Vector2 toY = transform.Y * rect.Size.Y;
            return new Rect2(pos, Vector2.Zero).ExpandTo(pos + toX).ExpandTo(pos + toY).ExpandTo(pos + toX + toY);
        }

        public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
        public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);

        public override readonly bool Equals(object obj) => obj is Transform2D other && Equals(other);
        public readonly bool Equals(Transform2D other) => X.Equals(other.X) && Y.Equals(other.Y) && Origin.Equals(other.Origin);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
        public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
    }

    /// <summary>The engine's PCG32 random number generator.</summary>
    public class RandomNumberGenerator : RefCounted
    {
        private const ulong DefaultInc = 1442695040888963407UL;
        private ulong _state;
        private ulong _inc = DefaultInc;
        private ulong _seed;

        public RandomNumberGenerator()
        {
            // The engine seeds a new generator from the clock, so two generators give different streams.
            Seed = (ulong)DateTime.UtcNow.Ticks ^ (ulong)Environment.TickCount64 ^ (ulong)System.Threading.Interlocked.Increment(ref _made);
        }

        private static long _made;

        public ulong Seed
        {
            get => _seed;
            set
            {
                _seed = value;
                _state = 0;
                _inc = (DefaultInc << 1) | 1u;
                Next();
                _state += value;
                Next();
            }
        }

        private uint Next()
        {
            ulong oldstate = _state;
            _state = oldstate * 6364136223846793005UL + _inc;
            uint xorshifted = (uint)(((oldstate >> 18) ^ oldstate) >> 27);
            int rot = (int)(oldstate >> 59);
            return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
        }

        private uint Bounded(uint bound)
        {
            if (bound == 0)
                return 0;
            uint threshold = (uint)(-bound) % bound;
            for (;;)
            {
                uint r = Next();
                if (r >= threshold)
                    return r % bound;
            }
        }

        public float Randf() => (float)Math.ScaleB(Next(), -32);

        public float RandfRange(float from, float to) => Randf() * (to - from) + from;

        public int RandiRange(int from, int to)
        {
            if (from == to)
                return from;
            uint bounds = (uint)Math.Abs(to - from) + 1;
            return (int)Bounded(bounds) + Math.Min(from, to);
        }
    }
}
