// A plain stand-in for the Godot engine: Node and the scene tree's structure (children, names, paths,
// the enter/ready/exit lifecycle, queued frees, RPC calls). The frame loop itself is in SceneTree.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Godot.Collections;

namespace Godot
{
    public partial class Node : GodotObject
    {
        public new class MethodName : GodotObject.MethodName
        {
            public static readonly StringName QueueFree = "QueueFree";
        }

        public new class SignalName : GodotObject.SignalName
        {
        }

        public enum InternalMode : long
        {
            Disabled = 0,
            Front = 1,
            Back = 2,
        }

        public enum PhysicsInterpolationModeEnum : long
        {
            Inherit = 0,
            On = 1,
            Off = 2,
        }

        private static long _autoNames;

        private StringName _name = new StringName();
        private Node _parent;
        private readonly List<Node> _children = new List<Node>();
        private readonly Dictionary<string, Node> _childByName = new Dictionary<string, Node>();
        private bool _internal;
        private bool _readyDone;
        private bool _readyNotified;
        private Node _owner;

        /// <summary>The tree this node is in, or null.</summary>
        internal SceneTree StandInTree;

        /// <summary>Made from a scene (PackedScene.Instantiate): GetNode makes its authored children on demand.</summary>
        internal bool StandInFromScene;

        public StringName Name
        {
            get => _name;
            set
            {
                string name = ValidName(value);
                if (_parent != null && _parent._childByName.TryGetValue(_name, out Node same) && same == this)
                    _parent._childByName.Remove(_name);
                _name = name;
                _parent?.MakeNameUnique(this, true);
            }
        }

        public int ProcessPriority { get; set; }

        public PhysicsInterpolationModeEnum PhysicsInterpolationMode { get; set; }

        public MultiplayerApi Multiplayer => StandInTree?.GetMultiplayer();

        public virtual void _EnterTree()
        {
        }

        public virtual void _ExitTree()
        {
        }

        public virtual void _Ready()
        {
        }

        public virtual void _Process(double delta)
        {
        }

        public virtual void _PhysicsProcess(double delta)
        {
        }

        public virtual void _Input(InputEvent @event)
        {
        }

        public virtual void _UnhandledInput(InputEvent @event)
        {
        }

        /// <summary>Called right after the node is in the tree, before its _EnterTree (for the visual classes).</summary>
        internal virtual void StandInEnteredTree()
        {
        }

        /// <summary>Called after the node's _ExitTree, while it is still in the tree (for the visual classes).</summary>
        internal virtual void StandInExitingTree()
        {
        }

        public SceneTree GetTree() => StandInTree;

        public bool IsInsideTree() => StandInTree != null;

        public bool IsNodeReady() => _readyDone;

        public Viewport GetViewport()
        {
            if (StandInTree == null)
                return null;
            for (Node n = this; n != null; n = n._parent)
                if (n is Viewport viewport)
                    return viewport;
            return null;
        }

        public Node GetParent() => _parent;

        public T GetParent<T>() where T : class => (T)(object)_parent;

        /// <summary>
        /// This stub always returns false. Godot returns true when physics interpolation is turned
        /// on in the project and the node's mode resolves to on.
        /// </summary>
        public bool IsPhysicsInterpolatedAndEnabled() => false;

        /// <summary>
        /// The body is empty here. Godot makes the node skip interpolating from its previous
        /// transform, so a teleport does not blend across the next physics tick.
        /// </summary>
        public void ResetPhysicsInterpolation()
        {
        }

        public NodePath GetPath()
        {
            // Outside the tree this stub returns an empty path silently, while Godot returns it
            // with an error.
            if (StandInTree == null)
                return new NodePath();
            var names = new List<string>();
            for (Node n = this; n != null; n = n._parent)
                names.Add(n._name);
            names.Reverse();
            return new NodePath("/" + string.Join("/", names));
        }

        // ----- children -----

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node == this)
            {
                Console.Error.WriteLine("ERROR: Can't add a null node or a node as its own child.");
                return;
            }
            if (node._parent != null)
            {
                Console.Error.WriteLine($"ERROR: Can't add child '{node._name}' to '{_name}', already has a parent '{node._parent._name}'.");
                return;
            }
            node._internal = @internal != InternalMode.Disabled;
            if (@internal == InternalMode.Front)
                _children.Insert(_children.Count(c => c._internal), node);
            else
                _children.Add(node);
            node._parent = this;
            MakeNameUnique(node, forceReadableName);
            if (StandInTree != null)
            {
                node.PropagateEnterTree(StandInTree);
                // Added while this node is still entering: its own ready pass readies the child.
                if (_readyNotified)
                    node.PropagateReady();
            }
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this)
            {
                Console.Error.WriteLine($"ERROR: Cannot remove child node '{node?._name}' as it is not a child of this node.");
                return;
            }
            if (node.StandInTree != null)
                node.PropagateExitTree();
            _children.Remove(node);
            if (_childByName.TryGetValue(node._name, out Node same) && same == node)
                _childByName.Remove(node._name);
            node._parent = null;
            node._internal = false;
        }

        public Array<Node> GetChildren(bool includeInternal = false) =>
            new Array<Node>(includeInternal ? _children : _children.Where(c => !c._internal));

        public int GetChildCount(bool includeInternal = false) =>
            includeInternal ? _children.Count : _children.Count(c => !c._internal);

        public Node GetChild(int idx, bool includeInternal = false)
        {
            List<Node> list = includeInternal ? _children : _children.Where(c => !c._internal).ToList();
            if (idx < 0)
                idx += list.Count;
            if (idx < 0 || idx >= list.Count)
            {
                Console.Error.WriteLine($"ERROR: Index {idx} is out of bounds (child count {list.Count}).");
                return null;
            }
            return list[idx];
        }

        public int GetIndex(bool includeInternal = false)
        {
            if (_parent == null)
                return -1;
            return includeInternal ? _parent._children.IndexOf(this) : _parent._children.Where(c => !c._internal).ToList().IndexOf(this);
        }

        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode == null || childNode._parent != this)
            {
                Console.Error.WriteLine("ERROR: Can't move a node that is not a child of this node.");
                return;
            }
            List<Node> visible = _children.Where(c => !c._internal).ToList();
            if (toIndex < 0)
                toIndex += visible.Count;
            toIndex = Math.Clamp(toIndex, 0, Math.Max(0, visible.Count - 1));
            visible.Remove(childNode);
            visible.Insert(toIndex, childNode);
            List<Node> front = _children.TakeWhile(c => c._internal).ToList();
            List<Node> back = _children.Where(c => c._internal && !front.Contains(c)).ToList();
            _children.Clear();
            _children.AddRange(front);
            _children.AddRange(visible);
            _children.AddRange(back);
        }

        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            foreach (Node child in _children)
            {
                if (regex.IsMatch(child._name) && (!owned || child._owner != null))
                    return child;
            }
            if (recursive)
            {
                foreach (Node child in _children)
                {
                    Node found = child.FindChild(pattern, true, owned);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        public Node GetNode(NodePath path)
        {
            Node found = Resolve(path);
            if (found == null)
                Console.Error.WriteLine($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\").");
            return found;
        }

        public T GetNode<T>(NodePath path) where T : class
        {
            Node found = Resolve(path);
            // Godot never creates nodes on lookup, because a scene's children come with its
            // instance. This stub builds a missing one-name child of type T, owned by the scene's
            // owner or this node, but only for nodes made from a scene.
            if (found == null && StandInFromScene && path != null && !path.IsAbsolute() && path.GetNameCount() == 1
                && typeof(Node).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract
                && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                // The scene's authored child, made the first time the script asks for it.
                var child = (Node)Activator.CreateInstance(typeof(T));
                child._name = ValidName(path.GetName(0));
                child.StandInFromScene = true;
                child._owner = _owner ?? this;
                AddChild(child);
                found = child;
            }
            if (found == null)
                Console.Error.WriteLine($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\").");
            return (T)(object)found;
        }

        public Node GetNodeOrNull(NodePath path) => Resolve(path);

        public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path) as T;

        private Node Resolve(NodePath path)
        {
            if (path == null || path.IsEmpty)
                return null;
            Node current = this;
            if (path.IsAbsolute())
            {
                if (StandInTree == null)
                    return null;
                current = StandInTree.Root;
                if (path.GetNameCount() == 0 || path.GetName(0) != current._name)
                    return null;
                for (int i = 1; i < path.GetNameCount() && current != null; i++)
                    current = current.Step(path.GetName(i));
                return current;
            }
            for (int i = 0; i < path.GetNameCount() && current != null; i++)
                current = current.Step(path.GetName(i));
            return current;
        }

        private Node Step(string name)
        {
            if (name == ".")
                return this;
            if (name == "..")
                return _parent;
            // Only plain names, "." and ".." resolve here. A "%" unique-name step finds nothing,
            // since ValidName turns "%" into "_" in every stored name. Godot looks such a name up
            // among the unique nodes of the owner.
            return _childByName.TryGetValue(name, out Node child) ? child : null;
        }

        // ----- names -----

        private static string ValidName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            foreach (char bad in ".:@/\"%")
                name = name.Replace(bad, '_');
            return name;
        }

        /// <summary>The engine class the node is (the nearest class of this assembly), for generated names.</summary>
        private string EngineClassName()
        {
            Type t = GetType();
            while (t.Assembly != typeof(Node).Assembly)
                t = t.BaseType;
            return t.Name;
        }

        private void MakeNameUnique(Node child, bool readable)
        {
            string name = child._name;
            bool taken(string n) => _childByName.TryGetValue(n, out Node other) && other != child;
            if (name.Length > 0 && !taken(name))
            {
                _childByName[name] = child;
                return;
            }
            if (readable)
            {
                string stem = name.Length > 0 ? name : child.EngineClassName();
                string digits = new string(stem.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                string baseName = stem.Substring(0, stem.Length - digits.Length);
                long n = digits.Length > 0 ? long.Parse(digits) : 1;
                string candidate = stem;
                while (candidate.Length == 0 || taken(candidate))
                    candidate = baseName + (++n);
                child._name = candidate;
            }
            else
            {
                child._name = "@" + (name.Length > 0 ? name : child.EngineClassName()) + "@" + Interlocked.Increment(ref _autoNames);
            }
            _childByName[child._name] = child;
        }

        // ----- lifecycle -----

        internal void PropagateEnterTree(SceneTree tree)
        {
            StandInTree = tree;
            StandInEnteredTree();
            try
            {
                _EnterTree();
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
            foreach (Node child in _children.ToArray())
                if (child._parent == this && child.StandInTree == null)
                    child.PropagateEnterTree(tree);
        }

        internal void PropagateReady()
        {
            _readyNotified = true;
            foreach (Node child in _children.ToArray())
                if (child._parent == this && child.StandInTree != null)
                    child.PropagateReady();
            if (_readyDone || StandInTree == null)
                return;
            _readyDone = true;
            try
            {
                _Ready();
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
        }

        internal void PropagateExitTree()
        {
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                if (i < _children.Count && _children[i].StandInTree != null)
                    _children[i].PropagateExitTree();
            }
            try
            {
                _ExitTree();
            }
            catch (Exception e)
            {
                StandIn.ReportException(e);
            }
            StandInExitingTree();
            StandInTree = null;
            _readyNotified = false;
        }

        public void QueueFree()
        {
            if (StandInFreed || StandInQueuedForDeletion)
                return;
            StandInQueuedForDeletion = true;
            SceneTree tree = StandInTree ?? SceneTree.Current;
            if (tree != null)
                tree.QueueDelete(this);
            else
                StandInFree();
        }

        internal override void StandInFree()
        {
            if (StandInFreed)
                return;
            _parent?.RemoveChild(this);
            foreach (Node child in _children.ToArray())
            {
                _children.Remove(child);
                child._parent = null;
                child.StandInFree();
            }
            _childByName.Clear();
            base.StandInFree();
        }

        public Tween CreateTween()
        {
            var tween = new Tween(this);
            (StandInTree ?? SceneTree.Current)?.AddTween(tween);
            return tween;
        }

        // ----- processing (called by the tree) -----

        [Flags]
        internal enum Callbacks
        {
            None = 0,
            Process = 1,
            PhysicsProcess = 2,
            Input = 4,
            UnhandledInput = 8,
        }

        private static readonly ConcurrentDictionary<Type, Callbacks> _overrides = new();

        /// <summary>Which of Node's virtual callbacks the node's class overrides (the engine only calls those).</summary>
        internal Callbacks Overridden => _overrides.GetOrAdd(GetType(), type =>
        {
            bool overrides(string name) => type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public)?.DeclaringType != typeof(Node);
            return (overrides(nameof(_Process)) ? Callbacks.Process : 0)
                | (overrides(nameof(_PhysicsProcess)) ? Callbacks.PhysicsProcess : 0)
                | (overrides(nameof(_Input)) ? Callbacks.Input : 0)
                | (overrides(nameof(_UnhandledInput)) ? Callbacks.UnhandledInput : 0);
        });

        /// <summary>This node and its descendants in tree order.</summary>
        internal void CollectTreeOrder(List<Node> into)
        {
            into.Add(this);
            foreach (Node child in _children)
                child.CollectTreeOrder(into);
        }

        // ----- RPC -----

        public Error RpcId(long peerId, StringName method, params Variant[] args)
        {
            MultiplayerApi multiplayer = Multiplayer;
            if (multiplayer == null)
            {
                Console.Error.WriteLine("ERROR: Trying to call an RPC on a node that is not inside the tree.");
                return Error.Unconfigured;
            }
            return multiplayer.SendRpc(this, peerId, method, args ?? Array.Empty<Variant>());
        }
    }
}
