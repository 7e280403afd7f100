// A plain stand-in for the Godot engine: CanvasItem (visibility, modulate, z, redraw queue; Draw* calls do
// nothing), Node2D, CanvasLayer, Camera2D and RenderingServer's frame signal. No rendering.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class CanvasItem : Node
    {
        public new class MethodName : Node.MethodName
        {
        }

        public new class SignalName : Node.SignalName
        {
            public static readonly StringName Draw = "Draw";
        }

        public enum TextureFilterEnum : long
        {
            ParentNode = 0,
            Nearest = 1,
            Linear = 2,
            NearestWithMipmaps = 3,
            LinearWithMipmaps = 4,
            NearestWithMipmapsAnisotropic = 5,
            LinearWithMipmapsAnisotropic = 6,
            Max = 7
        }

        public enum TextureRepeatEnum : long
        {
            ParentNode = 0,
            Disabled = 1,
            Enabled = 2,
            Mirror = 3,
            Max = 4
        }

        internal CanvasItem()
        {
        }

        private bool _visible = true;
        private int _zIndex;
        private bool _pendingRedraw;

        private Action backing_Draw;

        public event Action Draw
        {
            add => backing_Draw += value;
            remove => backing_Draw -= value;
        }

        public bool Visible
        {
            get => _visible;
            // Showing or hiding raises no VisibilityChanged signal or visibility notification in
            // this stub, unlike Godot, which emits visibility_changed when an item is shown or
            // hidden.
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                if (value)
                    QueueRedraw();
                else
                    StandInHidden();
            }
        }

        public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
        public Color SelfModulate { get; set; } = new Color(1, 1, 1, 1);
        public bool ShowBehindParent { get; set; }
        public bool TopLevel { get; set; }
        public uint VisibilityLayer { get; set; } = 1;

        public int ZIndex
        {
            get => _zIndex;
            set => _zIndex = Math.Clamp(value, -4096, 4096);
        }

        public bool ZAsRelative { get; set; } = true;
        public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.ParentNode;
        public TextureRepeatEnum TextureRepeat { get; set; } = TextureRepeatEnum.ParentNode;
        public Material Material { get; set; }
        public bool UseParentMaterial { get; set; }

        public virtual void _Draw()
        {
        }

        /// <summary>Visible itself and in every parent up to its canvas layer or window.</summary>
        public bool IsVisibleInTree()
        {
            if (!IsInsideTree())
                return false;
            for (Node n = this; n != null; n = n.GetParent())
            {
                if (n is CanvasItem item)
                {
                    if (!item._visible)
                        return false;
                    continue;
                }
                if (n is CanvasLayer layer)
                    return layer.Visible;
                if (n is Window window)
                    return window.Visible;
                if (n is Viewport)
                    return true;
            }
            return true;
        }

        public Rect2 GetViewportRect()
        {
            if (!IsInsideTree())
            {
                GD.PushError("Condition \"!is_inside_tree()\" is true. Returning: Rect2()");
                return new Rect2();
            }
            return GetViewport().GetVisibleRect();
        }

        /// <summary>The transform from this item's canvas to the viewport: its canvas layer's, or the
        /// viewport's canvas transform (which the current Camera2D sets).</summary>
        public Transform2D GetCanvasTransform()
        {
            for (Node n = GetParent(); n != null; n = n.GetParent())
            {
                if (n is CanvasLayer layer)
                    return layer.StandInTransform();
                if (n is Viewport viewport)
                {
                    Camera2D.StandInUpdateViewport(viewport);
                    return viewport.GetCanvasTransform();
                }
            }
            return Transform2D.Identity;
        }

        /// <summary>The item's transform to the viewport: canvas transform times its global transform.</summary>
        public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * StandInGlobalTransform();

        public Vector2 GetGlobalMousePosition()
        {
            Viewport viewport = GetViewport();
            if (viewport == null)
                return Vector2.Zero;
            return GetCanvasTransform().AffineInverse() * viewport.GetMousePosition();
        }

        public void QueueRedraw()
        {
            if (!IsInsideTree() || _pendingRedraw)
                return;
            _pendingRedraw = true;
            lock (s_redraws)
                s_redraws.Add(this);
        }

        /// <summary>
        /// Every Draw* method here records and draws nothing. In Godot they add commands to the
        /// item's canvas and are allowed only while _Draw or the Draw signal runs.
        /// </summary>
        public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1.0f, bool antialiased = false)
        {
        }

        public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1.0f, float dash = 2.0f, bool aligned = true, bool antialiased = false)
        {
        }

        public void DrawPolyline(Vector2[] points, Color color, float width = -1.0f, bool antialiased = false)
        {
        }

        public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1.0f, bool antialiased = false)
        {
        }

        public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1.0f, bool antialiased = false)
        {
        }

        public void DrawRect(Rect2 rect, Color color, bool filled, float width)
        {
        }

        public void DrawCircle(Vector2 position, float radius, Color color)
        {
        }

        public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null)
        {
        }

        public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
        {
        }

        public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true)
        {
        }

        public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null)
        {
        }

        public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null)
        {
        }

        public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1.0f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        {
        }

        public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1.0f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        {
        }

        public void DrawSetTransform(Vector2 position, float rotation = 0.0f, Vector2? scale = null)
        {
        }

        // ---- stand-in internals ----

        private static readonly List<CanvasItem> s_redraws = new List<CanvasItem>();

        internal override void StandInEnteredTree()
        {
            base.StandInEnteredTree();
            QueueRedraw();
        }

        internal override void StandInExitingTree()
        {
            StandInHidden();
            base.StandInExitingTree();
        }

        /// <summary>This item and its children stop showing: a focused control among them loses focus.</summary>
        private void StandInHidden()
        {
            if (!IsInsideTree())
                return;
            Control focused = GetViewport()?.StandInFocusOwner;
            for (Node n = focused; n != null; n = n.GetParent())
            {
                if (n == this)
                {
                    focused.ReleaseFocus();
                    return;
                }
            }
        }

        /// <summary>This item's transform relative to its parent canvas item.</summary>
        internal virtual Transform2D StandInLocalTransform() => Transform2D.Identity;

        /// <summary>This item's transform relative to its canvas (parent items multiplied in).</summary>
        internal Transform2D StandInGlobalTransform()
        {
            Transform2D local = StandInLocalTransform();
            if (!TopLevel && GetParent() is CanvasItem parent)
                return parent.StandInGlobalTransform() * local;
            return local;
        }

        /// <summary>The frame's draw stage, called once a frame by the SceneTree: the current cameras set their
        /// viewports' canvas transforms, each item queued with QueueRedraw (or on entering the tree or being
        /// shown) gets its Draw signal and _Draw once if it is still in the tree and visible, then
        /// RenderingServer.FramePreDraw is raised.</summary>
        internal static void StandInDrawFrame(SceneTree tree)
        {
            Camera2D.StandInUpdateAll(tree);
            for (int guard = 0; guard < 64; guard++)
            {
                List<CanvasItem> batch;
                lock (s_redraws)
                {
                    // Only this tree's items: another tree (a server stand-in in the same process) draws its own.
                    batch = s_redraws.FindAll(i => i.GetTree() == tree || !i.IsInsideTree());
                    s_redraws.RemoveAll(i => i.GetTree() == tree || !i.IsInsideTree());
                }
                if (batch.Count == 0)
                    break;
                foreach (CanvasItem item in batch)
                {
                    if (IsInstanceValid(item) && item.IsInsideTree() && item.IsVisibleInTree())
                    {
                        item.EmitSignal(SignalName.Draw);
                        item._Draw();
                    }
                    item._pendingRedraw = false;
                }
            }
            RenderingServer.StandInFramePreDraw();
        }
    }

    public class Node2D : CanvasItem
    {
        public new class MethodName : CanvasItem.MethodName
        {
        }

        public new class SignalName : CanvasItem.SignalName
        {
        }

        public Vector2 Position { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; } = new Vector2(1, 1);

        /// <summary>
        /// Skew is always 0 here because this stub has no Skew property. Godot's Node2D has one,
        /// and its Transform setter also takes skew from the value, so a skewed value loses its
        /// skew here.
        /// </summary>
        public Transform2D Transform
        {
            get => new Transform2D(Rotation, Scale, 0.0f, Position);
            set
            {
                Position = value.Origin;
                Rotation = MathF.Atan2(value.X.Y, value.X.X);
                float det = value.X.X * value.Y.Y - value.X.Y * value.Y.X;
                Scale = new Vector2(value.X.Length(), Math.Sign(det) * value.Y.Length());
            }
        }

        public Vector2 GlobalPosition
        {
            get => StandInGlobalTransform().Origin;
            set
            {
                if (!TopLevel && GetParent() is CanvasItem parent)
                    Position = parent.StandInGlobalTransform().AffineInverse() * value;
                else
                    Position = value;
            }
        }

        public Vector2 ToGlobal(Vector2 localPoint) => StandInGlobalTransform() * localPoint;

        public Vector2 ToLocal(Vector2 globalPoint) => StandInGlobalTransform().AffineInverse() * globalPoint;

        internal override Transform2D StandInLocalTransform() => Transform;
    }

    public class CanvasLayer : Node
    {
        public new class MethodName : Node.MethodName
        {
        }

        public new class SignalName : Node.SignalName
        {
        }

        public int Layer { get; set; } = 1;

        /// <summary>Hiding the layer hides every canvas item in it.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>A layer draws with its own transform (identity here: offset, rotation and scale are not
        /// set by the client), unaffected by cameras.</summary>
        internal Transform2D StandInTransform() => Transform2D.Identity;
    }

    /// <summary>A 2D camera: while current, it sets its viewport's canvas transform so the view is centred on
    /// it (anchor DragCenter), zoomed, kept inside its limits and shifted by Offset.</summary>
    public class Camera2D : Node2D
    {
        public new class MethodName : Node2D.MethodName
        {
        }

        public new class SignalName : Node2D.SignalName
        {
        }

        // Cameras in a tree, in the order they entered, and each viewport's current one (guarded by s_inTree).
        private static readonly List<Camera2D> s_inTree = new List<Camera2D>();
        private static readonly Dictionary<Viewport, Camera2D> s_current = new Dictionary<Viewport, Camera2D>();

        private Viewport _viewport;
        private Vector2 _screenCenter;

        public Vector2 Zoom { get; set; } = new Vector2(1, 1);
        public Vector2 Offset { get; set; }
        public int LimitLeft { get; set; } = -10000000;
        public int LimitTop { get; set; } = -10000000;
        public int LimitRight { get; set; } = 10000000;
        public int LimitBottom { get; set; } = 10000000;

        public void MakeCurrent()
        {
            if (!IsInsideTree() || _viewport == null)
                return;
            lock (s_inTree)
                s_current[_viewport] = this;
            StandInUpdateViewport(_viewport);
        }

        public Vector2 GetScreenCenterPosition()
        {
            StandInCameraTransform();
            return _screenCenter;
        }

        internal override void StandInEnteredTree()
        {
            base.StandInEnteredTree();
            _viewport = GetViewport();
            bool first;
            lock (s_inTree)
            {
                s_inTree.Add(this);
                first = _viewport != null && !s_current.ContainsKey(_viewport);
            }
            if (first)
                MakeCurrent();
        }

        internal override void StandInExitingTree()
        {
            Camera2D next = null;
            lock (s_inTree)
            {
                s_inTree.Remove(this);
                if (_viewport != null && s_current.TryGetValue(_viewport, out Camera2D current) && current == this)
                {
                    s_current.Remove(_viewport);
                    next = s_inTree.Find(c => c._viewport == _viewport);
                }
            }
            next?.MakeCurrent();
            _viewport = null;
            base.StandInExitingTree();
        }

        /// <summary>The canvas transform this camera gives its viewport; also works out the screen centre.</summary>
        private Transform2D StandInCameraTransform()
        {
            Vector2 screenSize = _viewport != null ? _viewport.GetVisibleRect().Size
                : IsInsideTree() ? GetViewport().GetVisibleRect().Size : Vector2.Zero;
            // Position and limit smoothing, drag margins and camera rotation are not applied in
            // this stub. Godot's Camera2D offers all of them, so here the view always snaps
            // straight to the camera's global position.
            Vector2 cameraPos = GlobalPosition;
            Vector2 zoomScale = new Vector2(1.0f / Zoom.X, 1.0f / Zoom.Y);
            Vector2 screenOffset = screenSize * 0.5f * zoomScale;
            Rect2 screenRect = new Rect2(-screenOffset + cameraPos, screenSize * zoomScale);
            Vector2 pos = screenRect.Position;
            if (pos.X < LimitLeft)
                pos.X = LimitLeft;
            if (pos.X + screenRect.Size.X > LimitRight)
                pos.X = LimitRight - screenRect.Size.X;
            if (pos.Y + screenRect.Size.Y > LimitBottom)
                pos.Y = LimitBottom - screenRect.Size.Y;
            if (pos.Y < LimitTop)
                pos.Y = LimitTop;
            pos += Offset;
            screenRect.Position = pos;
            _screenCenter = screenRect.GetCenter();
            Transform2D xform = new Transform2D(new Vector2(zoomScale.X, 0), new Vector2(0, zoomScale.Y), screenRect.Position);
            return xform.AffineInverse();
        }

        /// <summary>Sets the viewport's canvas transform from its current camera, if it has one.</summary>
        internal static void StandInUpdateViewport(Viewport viewport)
        {
            Camera2D camera = null;
            lock (s_inTree)
            {
                if (viewport != null)
                    s_current.TryGetValue(viewport, out camera);
            }
            if (camera != null && IsInstanceValid(camera))
                viewport.CanvasTransform = camera.StandInCameraTransform();
        }

        internal static void StandInUpdateAll(SceneTree tree)
        {
            List<Viewport> viewports;
            lock (s_inTree)
                viewports = new List<Viewport>(s_current.Keys);
            foreach (Viewport viewport in viewports)
            {
                if (viewport.GetTree() == tree)
                    StandInUpdateViewport(viewport);
            }
        }
    }

    public static class RenderingServer
    {
        public static event Action FramePreDraw;

        internal static void StandInFramePreDraw() => FramePreDraw?.Invoke();
    }
}
