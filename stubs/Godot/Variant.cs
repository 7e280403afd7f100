// A plain stand-in for the Godot engine: Variant (a boxed value with Godot's type tags), StringName,
// NodePath and Callable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot
{
    public partial struct Variant : IDisposable
    {
        public enum Type : long
        {
            Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8,
            Vector3 = 9, Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15,
            Aabb = 16, Basis = 17, Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22,
            Rid = 23, Object = 24, Callable = 25, Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29,
            PackedInt32Array = 30, PackedInt64Array = 31, PackedFloat32Array = 32, PackedFloat64Array = 33,
            PackedStringArray = 34, PackedVector2Array = 35, PackedVector3Array = 36, PackedColorArray = 37,
            PackedVector4Array = 38, Max = 39,
        }

        private readonly object _obj;

        private Variant(object normalized)
        {
            _obj = normalized;
        }

        /// <summary>The value held (ints as long, floats as double), or null for Nil.</summary>
        public object Obj => _obj;

        public Type VariantType => _obj switch
        {
            null => Type.Nil,
            bool => Type.Bool,
            long => Type.Int,
            double => Type.Float,
            string => Type.String,
            Godot.Vector2 => Type.Vector2,
            Godot.Vector2I => Type.Vector2I,
            Godot.Rect2 => Type.Rect2,
            Godot.Rect2I => Type.Rect2I,
            Godot.Transform2D => Type.Transform2D,
            Godot.Color => Type.Color,
            Godot.StringName => Type.StringName,
            Godot.NodePath => Type.NodePath,
            GodotObject => Type.Object,
            Godot.Callable => Type.Callable,
            Godot.Collections.Dictionary => Type.Dictionary,
            byte[] => Type.PackedByteArray,
            int[] => Type.PackedInt32Array,
            long[] => Type.PackedInt64Array,
            float[] => Type.PackedFloat32Array,
            double[] => Type.PackedFloat64Array,
            string[] => Type.PackedStringArray,
            Godot.Vector2[] => Type.PackedVector2Array,
            Godot.Color[] => Type.PackedColorArray,
            _ => Type.Object,
        };

        /// <summary>
        /// Does nothing in this stub. Godot's Variant frees the native value it wraps here.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>Wraps any C# value the way the engine stores it (integers as long, reals as double).</summary>
        internal static Variant FromObject(object value)
        {
            switch (value)
            {
                case null: return default;
                case Variant v: return v;
                case Enum e: return new Variant(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case int or short or sbyte or byte or ushort or uint or ulong or char:
                    return new Variant(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case float f: return new Variant((double)f);
                default: return new Variant(value);
            }
        }

        /// <summary>
        /// This stub accepts a value of any type and keeps it as it is, apart from the integer and
        /// float widening in FromObject. Godot's Variant.From only supports Variant-compatible
        /// types.
        /// </summary>
        public static Variant From<T>(in T from) => FromObject(from);

        public T As<T>() => (T)ConvertTo(typeof(T));

        /// <summary>The value as the asked C# type, converting between Godot's compatible types.</summary>
        internal object ConvertTo(System.Type t)
        {
            if (t == typeof(Variant))
                return this;
            if (t == typeof(object))
                return _obj;
            System.Type underlying = Nullable.GetUnderlyingType(t);
            if (_obj == null)
                return t.IsValueType && underlying == null ? Activator.CreateInstance(t) : null;
            if (underlying != null)
                t = underlying;
            if (t.IsInstanceOfType(_obj))
                return _obj;
            if (t.IsEnum)
                return Enum.ToObject(t, Convert.ToInt64(_obj is string s0 ? long.Parse(s0, CultureInfo.InvariantCulture) : _obj, CultureInfo.InvariantCulture));
            if (t == typeof(string))
                return ToString();
            if (t == typeof(StringName))
                return new StringName(ToString());
            if (t == typeof(NodePath))
                return new NodePath(ToString());
            if (_obj is Godot.Vector2I vi && t == typeof(Godot.Vector2))
                return new Godot.Vector2(vi.X, vi.Y);
            if (_obj is Godot.Vector2 vf && t == typeof(Godot.Vector2I))
                return new Godot.Vector2I((int)vf.X, (int)vf.Y);
            if (t.IsPrimitive && _obj is IConvertible)
            {
                if (_obj is string text)
                    return Convert.ChangeType(double.Parse(text, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                return Convert.ChangeType(_obj, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray && _obj is Array source)
            {
                System.Type element = t.GetElementType();
                var copy = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                    copy.SetValue(FromObject(source.GetValue(i)).ConvertTo(element), i);
                return copy;
            }
            throw new InvalidCastException($"Can't convert a Variant of type {VariantType} to {t.Name}.");
        }

        public override string ToString()
        {
            switch (_obj)
            {
                case null: return "<null>";
                case bool b: return b ? "true" : "false";
                case double d: return FormatReal(d);
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case string s: return s;
                case string[] arr: return "[" + string.Join(", ", arr.Select(x => "\"" + x + "\"")) + "]";
                case Array arr: return "[" + string.Join(", ", arr.Cast<object>().Select(x => FromObject(x).ToString())) + "]";
                default: return _obj.ToString();
            }
        }

        internal static string FormatReal(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsPositiveInfinity(d)) return "inf";
            if (double.IsNegativeInfinity(d)) return "-inf";
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            return s.Contains('.') || s.Contains('E') ? s : s + ".0";
        }

        public override bool Equals(object obj) => obj is Variant other && Equals(_obj, other._obj);

        public override int GetHashCode() => _obj?.GetHashCode() ?? 0;

        public bool AsBool() => (bool)ConvertTo(typeof(bool));
        public int AsInt32() => (int)ConvertTo(typeof(int));
        public long AsInt64() => (long)ConvertTo(typeof(long));
        public float AsSingle() => (float)ConvertTo(typeof(float));
        public double AsDouble() => (double)ConvertTo(typeof(double));
        public string AsString() => ToString();
        public StringName AsStringName() => (StringName)ConvertTo(typeof(StringName));
        public byte[] AsByteArray() => (byte[])ConvertTo(typeof(byte[]));
        public string[] AsStringArray() => (string[])ConvertTo(typeof(string[]));
        public Vector2 AsVector2() => (Vector2)ConvertTo(typeof(Vector2));
        public Vector2I AsVector2I() => (Vector2I)ConvertTo(typeof(Vector2I));
        public Color AsColor() => (Color)ConvertTo(typeof(Color));
        public GodotObject AsGodotObject() => (GodotObject)ConvertTo(typeof(GodotObject));

        public static implicit operator Variant(bool from) => new Variant(from);
        public static implicit operator Variant(int from) => new Variant((long)from);
        public static implicit operator Variant(long from) => new Variant(from);
        public static implicit operator Variant(float from) => new Variant((double)from);
        public static implicit operator Variant(double from) => new Variant(from);
        public static implicit operator Variant(string from) => new Variant(from);
        public static implicit operator Variant(byte[] from) => new Variant(from);
        public static implicit operator Variant(int[] from) => new Variant(from);
        public static implicit operator Variant(long[] from) => new Variant(from);
        public static implicit operator Variant(float[] from) => new Variant(from);
        public static implicit operator Variant(string[] from) => new Variant(from);
        public static implicit operator Variant(Vector2 from) => new Variant(from);
        public static implicit operator Variant(Vector2I from) => new Variant(from);
        public static implicit operator Variant(Rect2 from) => new Variant(from);
        public static implicit operator Variant(Rect2I from) => new Variant(from);
        public static implicit operator Variant(Transform2D from) => new Variant(from);
        public static implicit operator Variant(Color from) => new Variant(from);
        public static implicit operator Variant(Vector2[] from) => new Variant(from);
        public static implicit operator Variant(Color[] from) => new Variant(from);
        public static implicit operator Variant(GodotObject from) => new Variant(from);
        public static implicit operator Variant(StringName from) => new Variant(from);
        public static implicit operator Variant(NodePath from) => new Variant(from);
        public static implicit operator Variant(Callable from) => new Variant(from);
        public static implicit operator Variant(Godot.Collections.Dictionary from) => new Variant(from);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator float(Variant from) => from.AsSingle();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator byte[](Variant from) => from.AsByteArray();
        public static explicit operator string[](Variant from) => from.AsStringArray();
        public static explicit operator Vector2(Variant from) => from.AsVector2();
        public static explicit operator Vector2I(Variant from) => from.AsVector2I();
        public static explicit operator Color(Variant from) => from.AsColor();
        public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
        public static explicit operator StringName(Variant from) => from.AsStringName();
    }

    public sealed class StringName : IDisposable, IEquatable<StringName>
    {
        private readonly string _name;

        public StringName()
        {
            _name = "";
        }

        public StringName(string name)
        {
            _name = name ?? "";
        }

        public bool IsEmpty => _name.Length == 0;

        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);

        public static implicit operator string(StringName from) => from?._name;

        public override string ToString() => _name;

        public bool Equals(StringName other) => other is not null && other._name == _name;

        public override bool Equals(object obj) => obj is StringName other && Equals(other);

        public override int GetHashCode() => _name.GetHashCode();

        public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(StringName left, StringName right) => !(left == right);

        /// <summary>
        /// Does nothing in this stub. Godot's StringName releases its native name when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class NodePath : IDisposable, IEquatable<NodePath>
    {
        private readonly string _path;
        private readonly string[] _names;
        private readonly string[] _subNames;

        public NodePath()
            : this("")
        {
        }

        public NodePath(string path)
        {
            _path = path ?? "";
            int colon = _path.IndexOf(':');
            string names = colon < 0 ? _path : _path.Substring(0, colon);
            _names = names.Split('/', StringSplitOptions.RemoveEmptyEntries);
            _subNames = colon < 0 ? Array.Empty<string>() : _path.Substring(colon + 1).Split(':', StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsEmpty => _path.Length == 0;

        public bool IsAbsolute() => _path.StartsWith('/');

        public int GetNameCount() => _names.Length;

        public string GetName(int idx) => _names[idx];

        public int GetSubNameCount() => _subNames.Length;

        public string GetSubName(int idx) => _subNames[idx];

        public string GetConcatenatedNames() => (IsAbsolute() ? "/" : "") + string.Join("/", _names);

        public string GetConcatenatedSubNames() => string.Join(":", _subNames);

        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);

        public static implicit operator string(NodePath from) => from?._path;

        public override string ToString() => _path;

        public bool Equals(NodePath other) => other is not null && other._path == _path;

        public override bool Equals(object obj) => obj is NodePath other && Equals(other);

        public override int GetHashCode() => _path.GetHashCode();

        public static bool operator ==(NodePath left, NodePath right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(NodePath left, NodePath right) => !(left == right);

        /// <summary>
        /// Does nothing in this stub. Godot's NodePath releases its native path when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public readonly struct Callable
    {
        private readonly GodotObject _target;
        private readonly StringName _method;
        private readonly Delegate _delegate;

        public Callable(GodotObject target, StringName method)
        {
            _target = target;
            _method = method;
            _delegate = null;
        }

        private Callable(Delegate d)
        {
            _target = d?.Target as GodotObject;
            _method = d?.Method.Name;
            _delegate = d;
        }

        public GodotObject Target => _target;

        public StringName Method => _method;

        public Delegate Delegate => _delegate;

        public static Callable From(Action action) => new Callable(action);

        public static Callable From<T0>(Action<T0> action) => new Callable(action);

        public static Callable From<TResult>(Func<TResult> func) => new Callable(func);

        public Variant Call(params Variant[] args)
        {
            if (_delegate != null)
                return Variant.FromObject(StandIn.InvokeDelegate(_delegate, args));
            if (_target == null || _method == null)
                return default;
            return _target.Call(_method, args);
        }

        public void CallDeferred(params Variant[] args)
        {
            Callable self = this;
            SceneTree.Defer(_target, () => self.Call(args));
        }

        internal bool Same(Callable other)
        {
            if (_delegate != null || other._delegate != null)
                return Equals(_delegate, other._delegate);
            return ReferenceEquals(_target, other._target) && _method == other._method;
        }
    }
}
