// A plain stand-in for the Godot engine: GodotObject (calls and signals by name, meta, validity),
// RefCounted, Resource, signal awaiting, the engine's attributes and the Error enum.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot
{
    public enum Error : long
    {
        Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5,
        OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10,
        FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15,
        FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20,
        QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26,
        ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
        AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35,
        CompilationFailed = 36, MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40,
        InvalidDeclaration = 41, DuplicateSymbol = 42, ParseError = 43, Busy = 44, Skip = 45, Help = 46,
        Bug = 47, PrinterOnFire = 48,
    }

    public enum PropertyHint : long
    {
        None = 0, Range = 1, Enum = 2, EnumSuggestion = 3, ExpEasing = 4, Link = 5, Flags = 6,
        Layers2DRender = 7, Layers2DPhysics = 8, Layers2DNavigation = 9, Layers3DRender = 10,
        Layers3DPhysics = 11, Layers3DNavigation = 12, LayersAvoidance = 37, File = 13, Dir = 14,
        GlobalFile = 15, GlobalDir = 16, ResourceType = 17, MultilineText = 18, Expression = 19,
        PlaceholderText = 20, ColorNoAlpha = 21, ObjectId = 22, TypeString = 23, NodePathToEditedNode = 24,
        ObjectTooBig = 25, NodePathValidTypes = 26, SaveFile = 27, GlobalSaveFile = 28, IntIsObjectid = 29,
        IntIsPointer = 30, ArrayType = 31, DictionaryType = 38, LocaleId = 32, LocalizableString = 33,
        NodeType = 34, HideQuaternionEdit = 35, Password = 36, ToolButton = 39, Oneshot = 40, Max = 42,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "")
        {
            Hint = hint;
            HintString = hintString;
        }

        public PropertyHint Hint { get; }

        public string HintString { get; }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ScriptPathAttribute : Attribute
    {
        public ScriptPathAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute
    {
    }

    public class GodotObject : IDisposable
    {
        public class MethodName
        {
        }

        public class SignalName
        {
        }

        public class PropertyName
        {
        }

        private static long _lastInstanceId;
        private static readonly ConcurrentDictionary<(Type, string), FieldInfo> _backingFields = new();

        private readonly ulong _instanceId = (ulong)Interlocked.Increment(ref _lastInstanceId);
        private Dictionary<string, Variant> _meta;
        private List<(string Signal, Callable Callable, uint Flags)> _connections;
        private List<(string Signal, SignalAwaiter Awaiter)> _awaiters;

        /// <summary>Set once the object was freed: IsInstanceValid answers false from then on.</summary>
        internal bool StandInFreed;

        public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.StandInFreed;

        public ulong GetInstanceId() => _instanceId;

        public void Free() => StandInFree();

        /// <summary>Frees the object now; Node overrides this to leave the tree and free its children.</summary>
        internal virtual void StandInFree()
        {
            StandInFreed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public virtual void _Notification(int what)
        {
        }

        /// <summary>
        /// The reversed argument is ignored and only the override of _Notification is called; in
        /// Godot every class level receives the notification, and reversed flips that order.
        /// </summary>
        public void Notification(int what, bool reversed = false) => _Notification(what);

        public void SetMeta(StringName name, Variant value)
        {
            _meta ??= new Dictionary<string, Variant>();
            if (value.VariantType == Variant.Type.Nil)
                _meta.Remove(name);
            else
                _meta[name] = value;
        }

        public Variant GetMeta(StringName name, Variant @default = default)
        {
            // A missing name with no default gives null silently here; Godot also prints an error
            // in that case.
            return _meta != null && _meta.TryGetValue(name, out Variant value) ? value : @default;
        }

        public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

        public bool IsQueuedForDeletion() => StandInQueuedForDeletion;

        internal bool StandInQueuedForDeletion;

        public Variant Call(StringName method, params Variant[] args) => StandIn.CallByName(this, method, args);

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            string name = method;
            SceneTree.Defer(this, () =>
            {
                if (IsInstanceValid(this))
                    StandIn.CallByName(this, name, args);
            });
            return default;
        }

        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            _connections ??= new List<(string, Callable, uint)>();
            string name = StandIn.Pascal(signal);
            // Flag 8 (reference counted) is not honoured: a second identical connection is always
            // refused, whereas Godot accepts it under that flag and counts the connections.
            if (_connections.Exists(c => c.Signal == name && c.Callable.Same(callable)))
            {
                Console.Error.WriteLine($"ERROR: Signal '{signal}' is already connected to that callable.");
                return Error.InvalidParameter;
            }
            _connections.Add((name, callable, flags));
            return Error.Ok;
        }

        public void Disconnect(StringName signal, Callable callable)
        {
            string name = StandIn.Pascal(signal);
            // Disconnecting a callable that is not connected does nothing here; Godot prints an
            // error.
            _connections?.RemoveAll(c => c.Signal == name && c.Callable.Same(callable));
        }

        public bool IsConnected(StringName signal, Callable callable)
        {
            string name = StandIn.Pascal(signal);
            return _connections != null && _connections.Exists(c => c.Signal == name && c.Callable.Same(callable));
        }

        /// <summary>
        /// Raises the signal: the delegate in the field "backing_" + name, then the connected callables,
        /// then completes the ToSignal awaiters waiting on it.
        /// </summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            string name = StandIn.Pascal(signal);
            args ??= Array.Empty<Variant>();
            FieldInfo field = BackingField(GetType(), name);
            if (field?.GetValue(this) is Delegate handlers)
            {
                foreach (Delegate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        StandIn.InvokeDelegate(handler, args);
                    }
                    catch (Exception e)
                    {
                        StandIn.ReportException(e);
                    }
                }
            }
            if (_connections != null)
            {
                foreach (var connection in _connections.ToArray())
                {
                    if (connection.Signal != name)
                        continue;
                    const uint deferred = 1, oneShot = 4;
                    if ((connection.Flags & oneShot) != 0)
                        _connections.Remove(connection);
                    if ((connection.Flags & deferred) != 0)
                    {
                        connection.Callable.CallDeferred(args);
                        continue;
                    }
                    try
                    {
                        connection.Callable.Call(args);
                    }
                    catch (Exception e)
                    {
                        StandIn.ReportException(e);
                    }
                }
            }
            if (_awaiters != null)
            {
                var waiting = _awaiters.FindAll(a => a.Signal == name);
                if (waiting.Count > 0)
                {
                    _awaiters.RemoveAll(a => a.Signal == name);
                    foreach (var (_, awaiter) in waiting)
                        awaiter.Complete(args);
                }
            }
            // Ok is returned even when no signal of that name exists; Godot reports an error and
            // returns Unavailable in that case.
            return Error.Ok;
        }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal, this);

        internal void StandInAwait(StringName signal, SignalAwaiter awaiter)
        {
            _awaiters ??= new List<(string, SignalAwaiter)>();
            _awaiters.Add((StandIn.Pascal(signal), awaiter));
        }

        private static FieldInfo BackingField(Type type, string signal)
        {
            return _backingFields.GetOrAdd((type, signal), key =>
            {
                string fieldName = "backing_" + key.Item2;
                for (Type t = key.Item1; t != null; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(fieldName, StandIn.AnyInstance | BindingFlags.DeclaredOnly);
                    if (f != null && typeof(Delegate).IsAssignableFrom(f.FieldType))
                        return f;
                }
                return null;
            });
        }
    }

    public class RefCounted : GodotObject
    {
        public new class MethodName : GodotObject.MethodName
        {
        }

        public new class SignalName : GodotObject.SignalName
        {
        }
    }

    public class Resource : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName Changed = "Changed";
        }

        private Action backing_Changed;

        public event Action Changed
        {
            add => backing_Changed += value;
            remove => backing_Changed -= value;
        }

        public string ResourcePath { get; set; } = "";

        public string ResourceName { get; set; } = "";

        public void EmitChanged() => EmitSignal(SignalName.Changed);
    }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }

        TResult GetResult();
    }

    public interface IAwaitable<out TResult>
    {
        IAwaiter<TResult> GetAwaiter();
    }

    /// <summary>Completes on the next emission of the signal; the continuation runs inside that emission.</summary>
    public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
    {
        private bool _completed;
        private Variant[] _result;
        private Action _continuation;

        public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
        {
            source.StandInAwait(signal, this);
        }

        public bool IsCompleted => _completed;

        public void OnCompleted(Action continuation)
        {
            _continuation = continuation;
        }

        public Variant[] GetResult() => _result;

        public IAwaiter<Variant[]> GetAwaiter() => this;

        internal void Complete(Variant[] args)
        {
            _completed = true;
            _result = args;
            Action continuation = _continuation;
            _continuation = null;
            if (continuation == null)
                return;
            try
            {
                continuation();
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
        }
    }
}
