// A plain stand-in for the Godot engine: Tween and its tweeners, stepped by the tree each frame.
// Properties are reached by their Godot names ("modulate:a" -> Modulate.A) on the C# classes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Godot
{
    public partial class Tween : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName Finished = "Finished";
        }

        public enum TransitionType : long
        {
            Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8,
            Bounce = 9, Back = 10, Spring = 11,
        }

        public enum EaseType : long
        {
            In = 0, Out = 1, InOut = 2, OutIn = 3,
        }

        private readonly Node _bound;
        private readonly List<List<Tweener>> _steps = new List<List<Tweener>>();
        private int _appendStep = -1;
        private bool _defaultParallel;
        private bool _parallelNext;
        private int _loops = 1;
        private int _loopsDone;
        private int _current;
        private bool _started;
        /// <summary>
        /// In this stub _running only turns false through Kill or on finishing, because there is no
        /// Pause, Play or Stop as Godot's Tween has.
        /// </summary>
        private bool _running = true;
        private bool _dead;
        private Action backing_Finished;

        internal Tween(Node bound)
        {
            _bound = bound;
        }

        public event Action Finished
        {
            add => backing_Finished += value;
            remove => backing_Finished -= value;
        }

        /// <summary>
        /// These are fixed because this stub has no SetTrans or SetEase on the tween itself, so a
        /// tweener without its own uses Linear and InOut, which are also Godot's defaults.
        /// </summary>
        internal TransitionType DefaultTrans => TransitionType.Linear;

        internal EaseType DefaultEase => EaseType.InOut;

        /// <summary>
        /// The property path is only checked when a value is written (SetIndexed prints an error
        /// and skips the write), so this always returns a tweener; Godot checks the path here in
        /// debug builds and returns null for a missing property.
        /// </summary>
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
            Append(new PropertyTweener(this, @object, property, finalVal, duration));

        public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

        public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

        public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
            Append(new MethodTweener(this, method, from, to, duration));

        public Tween SetParallel(bool parallel = true)
        {
            _defaultParallel = parallel;
            _parallelNext = parallel;
            return this;
        }

        public Tween Parallel()
        {
            _parallelNext = true;
            return this;
        }

        public Tween Chain()
        {
            _parallelNext = false;
            return this;
        }

        public Tween SetLoops(int loops = 0)
        {
            _loops = loops;
            return this;
        }

        public void Kill()
        {
            _running = false;
            _dead = true;
        }

        private T Append<T>(T tweener) where T : Tweener
        {
            if (_parallelNext && _appendStep >= 0)
                _appendStep = Math.Max(_appendStep, 0);
            else
                _appendStep++;
            _parallelNext = _defaultParallel;
            while (_steps.Count <= _appendStep)
                _steps.Add(new List<Tweener>());
            _steps[_appendStep].Add(tweener);
            return tweener;
        }

        /// <summary>One frame of the tween; false once it is over (finished, killed or its node freed).</summary>
        internal bool StandInStep(double delta)
        {
            if (_dead)
                return false;
            if (_bound != null)
            {
                if (!IsInstanceValid(_bound))
                {
                    Kill();
                    return false;
                }
                if (!_bound.IsInsideTree())
                    return true;
            }
            if (!_running)
                return true;
            if (!_started)
            {
                if (_steps.Count == 0)
                {
                    Console.Error.WriteLine("ERROR: Tween without commands, aborting.");
                    Kill();
                    return false;
                }
                _started = true;
                _current = 0;
                StartStep();
            }
            double rem = delta;
            int guard = 0;
            while (rem > 0 && _running && !_dead)
            {
                double stepDelta = rem;
                bool active = false;
                foreach (Tweener tweener in _steps[_current].ToArray())
                {
                    double temp = rem;
                    active = tweener.Step(ref temp) || active;
                    stepDelta = Math.Min(temp, stepDelta);
                }
                rem = stepDelta;
                if (active)
                    continue;
                _current++;
                if (_current < _steps.Count)
                {
                    StartStep();
                    continue;
                }
                _loopsDone++;
                if (_loopsDone == _loops)
                {
                    _running = false;
                    _dead = true;
                    EmitSignal(SignalName.Finished);
                    break;
                }
                _current = 0;
                StartStep();
                // A loop that takes no time at all would spin forever in one frame.
                if (++guard > 1000)
                    break;
            }
            return !_dead;
        }

        private void StartStep()
        {
            foreach (Tweener tweener in _steps[_current])
                tweener.Start();
        }

        internal static double Ease(double t, TransitionType trans, EaseType ease)
        {
            t = Math.Clamp(t, 0, 1);
            switch (ease)
            {
                case EaseType.In:
                    return In(t, trans);
                case EaseType.Out:
                    return 1 - In(1 - t, trans);
                case EaseType.InOut:
                    return t < 0.5 ? In(t * 2, trans) / 2 : 1 - In(2 - t * 2, trans) / 2;
                default:
                    return t < 0.5 ? (1 - In(1 - t * 2, trans)) / 2 : 0.5 + In(t * 2 - 1, trans) / 2;
            }
        }

        private static double In(double t, TransitionType trans)
        {
            switch (trans)
            {
                case TransitionType.Sine: return 1 - Math.Cos(t * Math.PI / 2);
                case TransitionType.Quad: return t * t;
                case TransitionType.Cubic: return t * t * t;
                case TransitionType.Quart: return t * t * t * t;
                case TransitionType.Quint: return t * t * t * t * t;
                case TransitionType.Expo: return t <= 0 ? 0 : Math.Pow(2, 10 * (t - 1));
                case TransitionType.Circ: return 1 - Math.Sqrt(1 - t * t);
                case TransitionType.Back:
                    const double s = 1.70158;
                    return t * t * ((s + 1) * t - s);
                // Elastic, Bounce and Spring fall through to linear in this stub, while Godot
                // gives each of them its own curve.
                default: return t;
            }
        }

        /// <summary>initial + (final - initial) * weight, per component, for the value types tweens move.</summary>
        internal static Variant Lerp(Variant from, Variant to, double w)
        {
            object a = from.Obj, b = to.Obj;
            switch (a)
            {
                case double x when b is double or long:
                    return x + (Convert.ToDouble(b) - x) * w;
                case long x when b is double or long:
                    return x + (Convert.ToDouble(b) - x) * w;
                case Vector2 x when b is Vector2 y:
                    return new Vector2((float)(x.X + (y.X - x.X) * w), (float)(x.Y + (y.Y - x.Y) * w));
                case Vector2I x when b is Vector2I y:
                    return new Vector2I((int)Math.Round(x.X + (y.X - x.X) * w), (int)Math.Round(x.Y + (y.Y - x.Y) * w));
                case Color x when b is Color y:
                    return new Color((float)(x.R + (y.R - x.R) * w), (float)(x.G + (y.G - x.G) * w),
                        (float)(x.B + (y.B - x.B) * w), (float)(x.A + (y.A - x.A) * w));
                default:
                    // Any other pair of types, such as Vector3, Rect2 or Quaternion, keeps the
                    // start value until the weight reaches 1 and then jumps to the end value,
                    // whereas Godot interpolates those types smoothly.
                    return w >= 1 ? to : from;
            }
        }

        /// <summary>Reads a property path ("modulate:a") of an object.</summary>
        internal static Variant GetIndexed(GodotObject target, NodePath path)
        {
            object value = PropertyOf(target.GetType(), path.GetName(0))?.GetValue(target);
            for (int i = 0; i < path.GetSubNameCount() && value != null; i++)
                value = MemberValue(value, path.GetSubName(i));
            return Variant.FromObject(value);
        }

        /// <summary>Writes a property path ("modulate:a") of an object.</summary>
        internal static void SetIndexed(GodotObject target, NodePath path, Variant value)
        {
            PropertyInfo property = PropertyOf(target.GetType(), path.GetName(0));
            if (property == null)
            {
                Console.Error.WriteLine($"ERROR: The tweened property \"{path}\" does not exist in {target.GetType().Name}.");
                return;
            }
            if (path.GetSubNameCount() == 0)
            {
                property.SetValue(target, value.ConvertTo(property.PropertyType));
                return;
            }
            // Nested struct members: read the chain, set the innermost, write back outwards.
            var chain = new List<object> { property.GetValue(target) };
            for (int i = 0; i < path.GetSubNameCount() - 1; i++)
                chain.Add(MemberValue(chain[^1], path.GetSubName(i)));
            object inner = value.Obj;
            for (int i = path.GetSubNameCount() - 1; i >= 0; i--)
                inner = WithMember(chain[i], path.GetSubName(i), inner);
            property.SetValue(target, inner);
        }

        private static PropertyInfo PropertyOf(Type type, string godotName)
        {
            string name = StandIn.Pascal(godotName);
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, StandIn.AnyInstance | BindingFlags.DeclaredOnly);
                if (p != null)
                    return p;
            }
            return null;
        }

        private static MemberInfo MemberOf(Type type, string godotName)
        {
            string name = StandIn.Pascal(godotName);
            return (MemberInfo)type.GetField(name, StandIn.AnyInstance) ?? type.GetProperty(name, StandIn.AnyInstance);
        }

        private static object MemberValue(object owner, string godotName) => MemberOf(owner.GetType(), godotName) switch
        {
            FieldInfo f => f.GetValue(owner),
            PropertyInfo p => p.GetValue(owner),
            _ => null,
        };

        private static object WithMember(object owner, string godotName, object value)
        {
            switch (MemberOf(owner.GetType(), godotName))
            {
                case FieldInfo f:
                    f.SetValue(owner, Variant.FromObject(value).ConvertTo(f.FieldType));
                    break;
                case PropertyInfo p:
                    p.SetValue(owner, Variant.FromObject(value).ConvertTo(p.PropertyType));
                    break;
            }
            return owner;
        }
    }

    public partial class Tweener : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
        }

        internal Tweener()
        {
        }

        internal double Elapsed;
        internal bool Done;

        internal virtual void Start()
        {
            Elapsed = 0;
            Done = false;
        }

        /// <summary>Advances by delta; true while still running, else false with delta set to the time left over.</summary>
        internal virtual bool Step(ref double delta) => false;

        internal bool Finish(ref double leftover, double over)
        {
            Done = true;
            leftover = over;
            return false;
        }
    }

    public partial class PropertyTweener : Tweener
    {
        private readonly Tween _tween;
        private readonly GodotObject _target;
        private readonly NodePath _property;
        private readonly Variant _final;
        private readonly double _duration;
        private Variant? _from;
        private Variant _initial;
        private double _delay;
        private bool _takeAfterDelay;
        private Tween.TransitionType? _trans;
        private Tween.EaseType? _ease;

        internal PropertyTweener(Tween tween, GodotObject target, NodePath property, Variant finalVal, double duration)
        {
            _tween = tween;
            _target = target;
            _property = property;
            _final = finalVal;
            _duration = duration;
        }

        public PropertyTweener From(Variant value)
        {
            _from = value;
            return this;
        }

        public PropertyTweener SetDelay(double delay)
        {
            _delay = delay;
            return this;
        }

        public PropertyTweener SetTrans(Tween.TransitionType trans)
        {
            _trans = trans;
            return this;
        }

        public PropertyTweener SetEase(Tween.EaseType ease)
        {
            _ease = ease;
            return this;
        }

        internal override void Start()
        {
            base.Start();
            if (!IsInstanceValid(_target))
                return;
            _initial = _from ?? Tween.GetIndexed(_target, _property);
            _takeAfterDelay = _from == null && _delay > 0;
        }

        internal override bool Step(ref double delta)
        {
            if (Done)
                return false;
            if (!IsInstanceValid(_target))
                return Finish(ref delta, delta);
            Elapsed += delta;
            if (Elapsed < _delay)
            {
                delta = 0;
                return true;
            }
            if (_takeAfterDelay)
            {
                _initial = Tween.GetIndexed(_target, _property);
                _takeAfterDelay = false;
            }
            double time = Math.Min(Elapsed - _delay, _duration);
            if (time < _duration)
            {
                double w = Tween.Ease(time / _duration, _trans ?? _tween.DefaultTrans, _ease ?? _tween.DefaultEase);
                Tween.SetIndexed(_target, _property, Tween.Lerp(_initial, _final, w));
                delta = 0;
                return true;
            }
            Tween.SetIndexed(_target, _property, _final);
            return Finish(ref delta, Elapsed - _delay - _duration);
        }
    }

    public partial class IntervalTweener : Tweener
    {
        private readonly double _time;

        internal IntervalTweener(double time)
        {
            _time = time;
        }

        internal override bool Step(ref double delta)
        {
            if (Done)
                return false;
            Elapsed += delta;
            if (Elapsed < _time)
            {
                delta = 0;
                return true;
            }
            return Finish(ref delta, Elapsed - _time);
        }
    }

    public partial class CallbackTweener : Tweener
    {
        private readonly Callable _callback;
        private double _delay;

        internal CallbackTweener(Callable callback)
        {
            _callback = callback;
        }

        public CallbackTweener SetDelay(double delay)
        {
            _delay = delay;
            return this;
        }

        internal override bool Step(ref double delta)
        {
            if (Done)
                return false;
            Elapsed += delta;
            if (Elapsed < _delay)
            {
                delta = 0;
                return true;
            }
            try
            {
                _callback.Call();
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
            return Finish(ref delta, Elapsed - _delay);
        }
    }

    public partial class MethodTweener : Tweener
    {
        private readonly Tween _tween;
        private readonly Callable _method;
        private readonly Variant _from;
        private readonly Variant _to;
        private readonly double _duration;
        private double _delay;
        private Tween.TransitionType? _trans;
        private Tween.EaseType? _ease;

        internal MethodTweener(Tween tween, Callable method, Variant from, Variant to, double duration)
        {
            _tween = tween;
            _method = method;
            _from = from;
            _to = to;
            _duration = duration;
        }

        public MethodTweener SetDelay(double delay)
        {
            _delay = delay;
            return this;
        }

        public MethodTweener SetTrans(Tween.TransitionType trans)
        {
            _trans = trans;
            return this;
        }

        public MethodTweener SetEase(Tween.EaseType ease)
        {
            _ease = ease;
            return this;
        }

        internal override bool Step(ref double delta)
        {
            if (Done)
                return false;
            Elapsed += delta;
            if (Elapsed < _delay)
            {
                delta = 0;
                return true;
            }
            double time = Math.Min(Elapsed - _delay, _duration);
            if (time < _duration)
            {
                double w = Tween.Ease(time / _duration, _trans ?? _tween.DefaultTrans, _ease ?? _tween.DefaultEase);
                CallWith(Tween.Lerp(_from, _to, w));
                delta = 0;
                return true;
            }
            CallWith(_to);
            return Finish(ref delta, Elapsed - _delay - _duration);
        }

        private void CallWith(Variant value)
        {
            try
            {
                _method.Call(value);
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
        }
    }
}
