// A plain stand-in for the Godot engine: the main loop (SceneTree), its timers, and the tree's root
// Window / Viewport. One frame runs: multiplayer poll, queued input, physics frame, process frame,
// tweens, timers, deferred calls (and awaited continuations), queued frees, drawing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Godot
{
    public partial class MainLoop : GodotObject
    {
        public new class MethodName : GodotObject.MethodName
        {
        }

        public new class SignalName : GodotObject.SignalName
        {
        }

        internal MainLoop()
        {
        }
    }

    public partial class SceneTree : MainLoop
    {
        public new class MethodName : MainLoop.MethodName
        {
        }

        public new class SignalName : MainLoop.SignalName
        {
            public static readonly StringName ProcessFrame = "ProcessFrame";
            public static readonly StringName PhysicsFrame = "PhysicsFrame";
        }

        private const double FrameSeconds = 1.0 / 60.0;

        [ThreadStatic] private static SceneTree _stepping;
        [ThreadStatic] private static SceneTree _lastOnThread;
        private static SceneTree _last;
        private static readonly ConcurrentQueue<Action> _orphanDeferred = new ConcurrentQueue<Action>();

        private readonly MainThreadContext _context;
        private MainThreadContext _steppingContext;
        private readonly MultiplayerApi _multiplayer;
        private readonly ConcurrentQueue<Action> _deferred = new ConcurrentQueue<Action>();
        private readonly List<Node> _deleteQueue = new List<Node>();
        private readonly List<SceneTreeTimer> _timers = new List<SceneTreeTimer>();
        private readonly List<Tween> _tweens = new List<Tween>();
        private bool _quit;
        private bool _finished;

        /// <summary>Input events parsed for this tree (Input.ParseInputEvent), dispatched at the next frame.</summary>
        internal readonly ConcurrentQueue<InputEvent> InputQueue = new ConcurrentQueue<InputEvent>();

        private Action backing_ProcessFrame;
        private Action backing_PhysicsFrame;

        public event Action ProcessFrame
        {
            add => backing_ProcessFrame += value;
            remove => backing_ProcessFrame -= value;
        }

        public event Action PhysicsFrame
        {
            add => backing_PhysicsFrame += value;
            remove => backing_PhysicsFrame -= value;
        }

        /// <summary>Builds the tree with its root Window ("root") and makes it the current one on this thread.</summary>
        internal SceneTree()
        {
            _last = this;
            _lastOnThread = this;
            _context = MainThreadContext.Install();
            _multiplayer = new MultiplayerApi(this);
            Root = new Window { Name = "root", Size = new Vector2I(1152, 648) };
            Root.PropagateEnterTree(this);
            Root.PropagateReady();
        }

        /// <summary>
        /// The tree being stepped on this thread, else the last one made on this thread, else the last
        /// one made.
        /// </summary>
        internal static SceneTree Current => _stepping ?? _lastOnThread ?? _last;

        /// <summary>The code Quit was called with.</summary>
        internal int ExitCode { get; private set; }

        /// <summary>Frames stepped so far.</summary>
        internal long FrameCount { get; private set; }

        public Window Root { get; }

        public Node CurrentScene { get; set; }

        public MultiplayerApi GetMultiplayer(NodePath forPath = null) => _multiplayer;

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var timer = new SceneTreeTimer(timeSec, processInPhysics);
            _timers.Add(timer);
            return timer;
        }

        public void Quit(int exitCode = 0)
        {
            _quit = true;
            ExitCode = exitCode;
        }

        internal void AddTween(Tween tween) => _tweens.Add(tween);

        internal void QueueDelete(Node node)
        {
            lock (_deleteQueue)
                _deleteQueue.Add(node);
        }

        /// <summary>Runs the action at the deferred-call point of the owner's tree (or the current tree).</summary>
        internal static void Defer(GodotObject owner, Action action)
        {
            SceneTree tree = (owner as Node)?.StandInTree ?? Current;
            if (tree != null)
                tree._deferred.Enqueue(action);
            else
                _orphanDeferred.Enqueue(action);
        }

        /// <summary>
        /// Runs frames at 60 a second of real time until Quit, calling perFrame before each frame, and
        /// returns the exit code.
        /// </summary>
        internal int Run(Action<SceneTree> perFrame = null) =>
            Run(tree =>
            {
                perFrame?.Invoke(tree);
                return true;
            });

        /// <summary>
        /// The same loop, but it also stops (leaving the tree as it is) once perFrame returns false.
        /// </summary>
        internal int Run(Func<SceneTree, bool> perFrame)
        {
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (true)
            {
                SceneTree previous = _stepping;
                _stepping = this;
                bool more;
                try
                {
                    more = perFrame == null || perFrame(this);
                }
                finally
                {
                    _stepping = previous;
                }
                if (!more || !Step(FrameSeconds))
                    break;
                frames++;
                TimeSpan ahead = TimeSpan.FromSeconds(frames * FrameSeconds) - clock.Elapsed;
                if (ahead > TimeSpan.Zero)
                    Thread.Sleep(ahead);
                else if (ahead < TimeSpan.FromSeconds(-0.25))
                {
                    // Far behind (a slow frame): carry on from now instead of racing to catch up.
                    clock.Restart();
                    frames = 0;
                }
            }
            return ExitCode;
        }

        /// <summary>True once Quit was called.</summary>
        internal bool IsQuitting => _quit;

        /// <summary>Runs one frame; false once Quit was called (the tree is then torn down).</summary>
        internal bool Step(double delta)
        {
            if (_finished)
                return false;
            SceneTree previous = _stepping;
            _stepping = this;
            _steppingContext = MainThreadContext.Install();
            try
            {
                FrameCount++;
                try
                {
                    _multiplayer.Poll();
                }
                catch (Exception e)
                {
                    StandIn.ReportException(e);
                }
                DispatchInput();

                EmitSignal(SignalName.PhysicsFrame);
                ProcessNodes(physics: true, delta);
                StepTimers(delta, physics: true);

                EmitSignal(SignalName.ProcessFrame);
                ProcessNodes(physics: false, delta);
                StepTweens(delta);
                StepTimers(delta, physics: false);

                FlushDeferred();
                FlushDeletes();
                CanvasItem.StandInDrawFrame(this);

                if (_quit)
                {
                    Finish();
                    return false;
                }
                return true;
            }
            finally
            {
                _stepping = previous;
            }
        }

        private List<Node> TreeOrder()
        {
            var nodes = new List<Node>();
            Root.CollectTreeOrder(nodes);
            return nodes;
        }

        private void ProcessNodes(bool physics, double delta)
        {
            Node.Callbacks callback = physics ? Node.Callbacks.PhysicsProcess : Node.Callbacks.Process;
            List<Node> nodes = TreeOrder().Where(n => (n.Overridden & callback) != 0).ToList();
            // Lower priority first, tree order among equals (a stable sort).
            if (nodes.Any(n => n.ProcessPriority != 0))
                nodes = nodes.OrderBy(n => n.ProcessPriority).ToList();
            foreach (Node node in nodes)
            {
                if (node.StandInTree != this || node.StandInFreed)
                    continue;
                try
                {
                    if (physics)
                        node._PhysicsProcess(delta);
                    else
                        node._Process(delta);
                }
                catch (Exception e)
                {
                    StandIn.ReportException(e);
                }
            }
        }

        private void DispatchInput()
        {
            while (InputQueue.TryDequeue(out InputEvent @event))
            {
                Input.StandInApply(@event);
                if (@event is InputEventMouse mouse)
                    Root.StandInMousePosition = mouse.Position;
                Root.StandInResetInputHandled();

                Offer(Node.Callbacks.Input, node => node._Input(@event));
                if (!Root.IsInputHandled())
                {
                    try
                    {
                        Control.StandInGuiInput(Root, @event);
                    }
                    catch (Exception e)
                    {
                        StandIn.ReportException(e);
                    }
                }
                Offer(Node.Callbacks.UnhandledInput, node => node._UnhandledInput(@event));
            }
        }

        /// <summary>One input stage: the nodes overriding that callback, in reverse tree order, until one
        /// marks the input handled.</summary>
        private void Offer(Node.Callbacks callback, Action<Node> call)
        {
            List<Node> reversed = TreeOrder();
            reversed.Reverse();
            foreach (Node node in reversed)
            {
                if (Root.IsInputHandled())
                    break;
                if (node.StandInTree != this || (node.Overridden & callback) == 0)
                    continue;
                try
                {
                    call(node);
                }
                catch (Exception e)
                {
                    StandIn.ReportException(e);
                }
            }
        }

        private void StepTweens(double delta)
        {
            foreach (Tween tween in _tweens.ToArray())
            {
                bool alive;
                try
                {
                    alive = tween.StandInStep(delta);
                }
                catch (Exception e)
                {
                    StandIn.ReportException(e);
                    alive = false;
                }
                if (!alive)
                    _tweens.Remove(tween);
            }
        }

        private void StepTimers(double delta, bool physics)
        {
            foreach (SceneTreeTimer timer in _timers.ToArray())
            {
                if (timer.ProcessInPhysics != physics)
                    continue;
                timer.TimeLeft -= delta;
                if (timer.TimeLeft > 0)
                    continue;
                timer.TimeLeft = 0;
                _timers.Remove(timer);
                timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
        }

        private void FlushDeferred()
        {
            // New calls queued while flushing run in the same flush, as the engine's message queue does.
            for (int guard = 0; guard < 100000; guard++)
            {
                if (_deferred.TryDequeue(out Action action) || _orphanDeferred.TryDequeue(out action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        StandIn.ReportException(e);
                    }
                }
                else if (!_steppingContext.RunOne() && (_context == _steppingContext || !_context.RunOne()))
                    break;
            }
        }

        private void FlushDeletes()
        {
            while (true)
            {
                Node[] queued;
                lock (_deleteQueue)
                {
                    if (_deleteQueue.Count == 0)
                        return;
                    queued = _deleteQueue.ToArray();
                    _deleteQueue.Clear();
                }
                foreach (Node node in queued)
                    node.StandInFree();
            }
        }

        /// <summary>The end of the run: the queued frees, then every node leaves the tree, the peer closes.</summary>
        private void Finish()
        {
            _finished = true;
            FlushDeletes();
            Root.PropagateExitTree();
            _tweens.Clear();
            _timers.Clear();
            _multiplayer.StandInClose();
            foreach (Node child in Root.GetChildren(true))
                child.StandInFree();
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        public new class MethodName : RefCounted.MethodName
        {
        }

        public new class SignalName : RefCounted.SignalName
        {
            public static readonly StringName Timeout = "Timeout";
        }

        private Action backing_Timeout;

        internal SceneTreeTimer(double timeSec, bool processInPhysics)
        {
            TimeLeft = timeSec;
            ProcessInPhysics = processInPhysics;
        }

        internal bool ProcessInPhysics { get; }

        public double TimeLeft { get; set; }

        public event Action Timeout
        {
            add => backing_Timeout += value;
            remove => backing_Timeout -= value;
        }
    }

    public partial class Viewport : Node
    {
        public new class MethodName : Node.MethodName
        {
        }

        public new class SignalName : Node.SignalName
        {
            public static readonly StringName SizeChanged = "SizeChanged";
        }

        public enum DefaultCanvasItemTextureFilter : long
        {
            Nearest = 0,
            Linear = 1,
            LinearWithMipmaps = 2,
            NearestWithMipmaps = 3,
            Max = 4,
        }

        private Action backing_SizeChanged;
        private World2D _world2D;
        private bool _inputHandled;

        /// <summary>The focused control (set by Control.GrabFocus/ReleaseFocus).</summary>
        internal Control StandInFocusOwner;

        /// <summary>The last mouse position the host's input gave.</summary>
        internal Vector2 StandInMousePosition;

        /// <summary>The control under the pointer. With no layout to find it from the mouse position, the
        /// host names it as it points; null is none (the world).</summary>
        internal Control StandInPointed;

        /// <summary>The GUI's mouse state: the hovered control, the control a left press went to, and
        /// the drag (its data, preview, the motion since the press and whether a drag was tried).</summary>
        internal Control StandInHovered;
        internal Control StandInMouseFocus;
        internal Variant StandInDragData;
        internal Control StandInDragPreview;
        internal Vector2 StandInDragAccum;
        internal bool StandInDragAttempted;

        internal Viewport()
        {
        }

        public event Action SizeChanged
        {
            add => backing_SizeChanged += value;
            remove => backing_SizeChanged -= value;
        }

        public World2D World2D
        {
            get => _world2D ??= new World2D();
            set => _world2D = value;
        }

        public bool TransparentBg { get; set; }

        public bool Snap2DTransformsToPixel { get; set; }

        public uint CanvasCullMask { get; set; } = 0xFFFFFFFF;

        public DefaultCanvasItemTextureFilter CanvasItemDefaultTextureFilter { get; set; } = DefaultCanvasItemTextureFilter.Linear;

        public Transform2D CanvasTransform { get; set; } = Transform2D.Identity;

        public Transform2D GetCanvasTransform() => CanvasTransform;

        /// <summary>The viewport's size in pixels (Window and SubViewport give theirs).</summary>
        internal virtual Vector2 StandInSize => Vector2.Zero;

        public Rect2 GetVisibleRect() => new Rect2(Vector2.Zero, StandInSize);

        public ViewportTexture GetTexture() => ViewportTexture.StandInOf(this);

        public Vector2 GetMousePosition() => StandInMousePosition;

        public Control GuiGetFocusOwner() => IsInstanceValid(StandInFocusOwner) ? StandInFocusOwner : null;

        public void GuiReleaseFocus() => StandInFocusOwner = null;

        /// <summary>The hovered control, until it leaves the tree or hides (as the engine lets go of it then).</summary>
        public Control GuiGetHoveredControl() =>
            IsInstanceValid(StandInHovered) && StandInHovered.IsVisibleInTree() ? StandInHovered : null;

        public bool GuiIsDragging() => StandInDragData.VariantType != Variant.Type.Nil;

        public void SetInputAsHandled() => _inputHandled = true;

        public bool IsInputHandled() => _inputHandled;

        internal void StandInResetInputHandled() => _inputHandled = false;

        public void UpdateMouseCursorState()
        {
        }
    }

    public partial class Window : Viewport
    {
        public new class MethodName : Viewport.MethodName
        {
        }

        public new class SignalName : Viewport.SignalName
        {
        }

        private Vector2I _size = new Vector2I(100, 100);

        public Vector2I Size
        {
            get => _size;
            set
            {
                if (_size == value)
                    return;
                _size = value;
                EmitSignal(SignalName.SizeChanged);
            }
        }

        public bool Visible { get; set; } = true;

        public string Title { get; set; } = "";

        public bool Exclusive { get; set; }

        internal override Vector2 StandInSize => new Vector2(_size.X, _size.Y);

        public void PopupCentered(Vector2I? minsize = null)
        {
            if (minsize is Vector2I min)
                Size = new Vector2I(Math.Max(_size.X, min.X), Math.Max(_size.Y, min.Y));
            Visible = true;
        }

        public void Show() => Visible = true;

        public void Hide() => Visible = false;
    }

    public partial class SubViewport : Viewport
    {
        public new class MethodName : Viewport.MethodName
        {
        }

        public new class SignalName : Viewport.SignalName
        {
        }

        public enum UpdateMode : long
        {
            Disabled = 0,
            Once = 1,
            WhenVisible = 2,
            WhenParentVisible = 3,
            Always = 4,
        }

        private Vector2I _size = new Vector2I(512, 512);

        public Vector2I Size
        {
            get => _size;
            set
            {
                if (_size == value)
                    return;
                _size = value;
                EmitSignal(SignalName.SizeChanged);
            }
        }

        public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;

        internal override Vector2 StandInSize => new Vector2(_size.X, _size.Y);
    }

    /// <summary>
    /// The main thread's synchronization context, as the engine installs one: awaited continuations
    /// posted to it run on the thread that steps the tree, at the deferred-call point of a frame.
    /// </summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        [ThreadStatic] private static MainThreadContext _forThread;

        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();
        private readonly Thread _thread = Thread.CurrentThread;

        /// <summary>This thread's context, installed as its SynchronizationContext.</summary>
        internal static MainThreadContext Install()
        {
            _forThread ??= new MainThreadContext();
            _forThread.MakeCurrent();
            return _forThread;
        }

        internal void MakeCurrent()
        {
            if (Thread.CurrentThread == _thread && SynchronizationContext.Current != this)
                SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _thread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Post(s =>
            {
                try
                {
                    d(s);
                }
                finally
                {
                    done.Set();
                }
            }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs one posted continuation; false when there was none.</summary>
        internal bool RunOne()
        {
            if (!_queue.TryDequeue(out var item))
                return false;
            try
            {
                item.Callback(item.State);
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
            return true;
        }
    }
}
