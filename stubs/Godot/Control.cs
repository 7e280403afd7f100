// A plain stand-in for the Godot engine: Control, a property holder (anchors, offsets, size, theme
// overrides, focus, mouse filter, tooltip) without a layout engine. Key events reach the focused control;
// mouse events the control the host points at, with drag and drop as the engine's viewport does it.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class Control : CanvasItem
    {
        public new class MethodName : CanvasItem.MethodName
        {
            public static readonly StringName GrabFocus = "GrabFocus";
        }

        public new class SignalName : CanvasItem.SignalName
        {
            public static readonly StringName GuiInput = "GuiInput";
            public static readonly StringName MouseEntered = "MouseEntered";
            public static readonly StringName MouseExited = "MouseExited";
            public static readonly StringName Resized = "Resized";
        }

        public const long NotificationResized = 40;

        public enum FocusModeEnum : long
        {
            None = 0,
            Click = 1,
            All = 2
        }

        public enum CursorShape : long
        {
            Arrow = 0,
            Ibeam = 1,
            PointingHand = 2,
            Cross = 3,
            Wait = 4,
            Busy = 5,
            Drag = 6,
            CanDrop = 7,
            Forbidden = 8,
            Vsize = 9,
            Hsize = 10,
            Bdiagsize = 11,
            Fdiagsize = 12,
            Move = 13,
            Vsplit = 14,
            Hsplit = 15,
            Help = 16
        }

        public enum LayoutPreset : long
        {
            TopLeft = 0,
            TopRight = 1,
            BottomLeft = 2,
            BottomRight = 3,
            CenterLeft = 4,
            CenterTop = 5,
            CenterRight = 6,
            CenterBottom = 7,
            Center = 8,
            LeftWide = 9,
            TopWide = 10,
            RightWide = 11,
            BottomWide = 12,
            VcenterWide = 13,
            HcenterWide = 14,
            FullRect = 15
        }

        public enum LayoutPresetMode : long
        {
            Minsize = 0,
            KeepWidth = 1,
            KeepHeight = 2,
            KeepSize = 3
        }

        [Flags]
        public enum SizeFlags : long
        {
            ShrinkBegin = 0,
            Fill = 1,
            Expand = 2,
            ExpandFill = 3,
            ShrinkCenter = 4,
            ShrinkEnd = 8
        }

        public enum MouseFilterEnum : long
        {
            Stop = 0,
            Pass = 1,
            Ignore = 2
        }

        public enum GrowDirection : long
        {
            Begin = 0,
            End = 1,
            Both = 2
        }

        public delegate void GuiInputEventHandler(InputEvent @event);

        private GuiInputEventHandler backing_GuiInput;
        private Action backing_MouseEntered;
        private Action backing_MouseExited;
        private Action backing_Resized;

        public event GuiInputEventHandler GuiInput
        {
            add => backing_GuiInput += value;
            remove => backing_GuiInput -= value;
        }

        public event Action MouseEntered
        {
            add => backing_MouseEntered += value;
            remove => backing_MouseEntered -= value;
        }

        public event Action MouseExited
        {
            add => backing_MouseExited += value;
            remove => backing_MouseExited -= value;
        }

        public event Action Resized
        {
            add => backing_Resized += value;
            remove => backing_Resized -= value;
        }

        // Anchors and offsets, indexed left, top, right, bottom (the engine's Side order).
        private readonly float[] _anchor = new float[4];
        private readonly float[] _offset = new float[4];
        private Vector2 _customMinimumSize;
        private Vector2 _lastSize;

        private readonly Dictionary<string, Color> _colorOverrides = new Dictionary<string, Color>();
        private readonly Dictionary<string, int> _constantOverrides = new Dictionary<string, int>();
        private readonly Dictionary<string, Font> _fontOverrides = new Dictionary<string, Font>();
        private readonly Dictionary<string, int> _fontSizeOverrides = new Dictionary<string, int>();
        private readonly Dictionary<string, StyleBox> _styleboxOverrides = new Dictionary<string, StyleBox>();

        public Control()
        {
        }

        public bool ClipContents { get; set; }
        /// <summary>
        /// Stored only: no tooltip is ever shown in this stub, unlike Godot, which shows it when
        /// the pointer rests on the control.
        /// </summary>
        public string TooltipText { get; set; } = "";
        public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public CursorShape MouseDefaultCursorShape { get; set; } = CursorShape.Arrow;
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
        public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
        public Theme Theme { get; set; }
        public float Rotation { get; set; }
        public Vector2 Scale { get; set; } = new Vector2(1, 1);
        public Vector2 PivotOffset { get; set; }

        public float RotationDegrees
        {
            get => Mathf.RadToDeg(Rotation);
            set => Rotation = Mathf.DegToRad(value);
        }

        public Vector2 CustomMinimumSize
        {
            get => _customMinimumSize;
            set
            {
                _customMinimumSize = value;
                StandInSizeChanged();
            }
        }

        public float AnchorLeft { get => _anchor[0]; set => SetAnchorSide(0, value, true); }
        public float AnchorTop { get => _anchor[1]; set => SetAnchorSide(1, value, true); }
        public float AnchorRight { get => _anchor[2]; set => SetAnchorSide(2, value, true); }
        public float AnchorBottom { get => _anchor[3]; set => SetAnchorSide(3, value, true); }

        public float OffsetLeft { get => _offset[0]; set => SetOffsetSide(0, value); }
        public float OffsetTop { get => _offset[1]; set => SetOffsetSide(1, value); }
        public float OffsetRight { get => _offset[2]; set => SetOffsetSide(2, value); }
        public float OffsetBottom { get => _offset[3]; set => SetOffsetSide(3, value); }

        /// <summary>The top-left corner in the parent: anchors times the parent's size plus offsets.</summary>
        public Vector2 Position
        {
            get => StandInRect().Position;
            set
            {
                ComputeOffsets(new Rect2(value, StandInRect().Size));
                StandInSizeChanged();
            }
        }

        /// <summary>The size from anchors and offsets, never below the combined minimum size.</summary>
        public Vector2 Size
        {
            get => StandInRect().Size;
            set
            {
                Vector2 min = GetCombinedMinimumSize();
                Vector2 size = new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
                ComputeOffsets(new Rect2(StandInRect().Position, size));
                StandInSizeChanged();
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

        public Rect2 GetGlobalRect()
        {
            Transform2D xform = StandInGlobalTransform();
            float det = xform.X.X * xform.Y.Y - xform.X.Y * xform.Y.X;
            Vector2 scale = new Vector2(xform.X.Length(), Math.Sign(det) * xform.Y.Length());
            return new Rect2(xform.Origin, scale * Size);
        }

        /// <summary>The control's own minimum size (from its content); no layout engine, so plain controls have none.</summary>
        public Vector2 GetMinimumSize() => StandInContentMinimumSize();

        public Vector2 GetCombinedMinimumSize()
        {
            Vector2 own = GetMinimumSize();
            return new Vector2(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
        }

        public void ResetSize() => Size = Vector2.Zero;

        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            int p = (int)preset;
            SetAnchorSide(0, PresetAnchor(p, 0), keepOffsets);
            SetAnchorSide(1, PresetAnchor(p, 1), keepOffsets);
            SetAnchorSide(2, PresetAnchor(p, 2), keepOffsets);
            SetAnchorSide(3, PresetAnchor(p, 3), keepOffsets);
        }

        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            SetAnchorsPreset(preset);
            SetOffsetsPreset(preset, resizeMode, margin);
        }

        // Control.set_offsets_preset: places the control at the preset's spot of its parent.
        private void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode, int margin)
        {
            Vector2 min = GetMinimumSize();
            Vector2 newSize = Size;
            if (resizeMode == LayoutPresetMode.Minsize || resizeMode == LayoutPresetMode.KeepHeight)
                newSize.X = min.X;
            if (resizeMode == LayoutPresetMode.Minsize || resizeMode == LayoutPresetMode.KeepWidth)
                newSize.Y = min.Y;
            Vector2 parent = StandInParentSize();
            int p = (int)preset;
            float[] size = { newSize.X, newSize.Y };
            float[] area = { parent.X, parent.Y };
            for (int side = 0; side < 4; side++)
            {
                int axis = side & 1;
                float at = PresetAnchor(p, side);
                float edge = area[axis] * (at - _anchor[side]);
                bool begin = side < 2;
                if (at == 0.5f)
                    edge += begin ? -size[axis] / 2 : size[axis] / 2;
                else if (begin == (at == 0f))
                    edge += begin ? margin : -margin;
                else
                    edge += begin ? -size[axis] - margin : size[axis] + margin;
                _offset[side] = edge;
            }
            StandInSizeChanged();
        }

        // The anchor each preset gives a side (0 left, 1 top, 2 right, 3 bottom).
        private static float PresetAnchor(int preset, int side)
        {
            // Per side, the presets whose anchor is 0.5 and those whose anchor is 1; the rest are 0.
            int[][] half =
            {
                new[] { 5, 7, 8, 13 }, new[] { 4, 6, 8, 14 }, new[] { 5, 7, 8, 13 }, new[] { 4, 6, 8, 14 },
            };
            int[][] end =
            {
                new[] { 1, 3, 6, 11 }, new[] { 2, 3, 7, 12 }, new[] { 1, 3, 6, 10, 11, 12, 14, 15 }, new[] { 2, 3, 7, 9, 11, 12, 13, 15 },
            };
            if (Array.IndexOf(half[side], preset) >= 0)
                return 0.5f;
            if (Array.IndexOf(end[side], preset) >= 0)
                return 1f;
            return 0f;
        }

        // Control.set_anchor with push_opposite_anchor.
        private void SetAnchorSide(int side, float anchor, bool keepOffset)
        {
            Vector2 parent = StandInParentSize();
            float range = (side & 1) == 0 ? parent.X : parent.Y;
            int opposite = (side + 2) % 4;
            float previousPos = _offset[side] + _anchor[side] * range;
            float previousOppositePos = _offset[opposite] + _anchor[opposite] * range;
            _anchor[side] = anchor;
            if ((side < 2 && _anchor[side] > _anchor[opposite]) || (side >= 2 && _anchor[side] < _anchor[opposite]))
                _anchor[opposite] = _anchor[side];
            if (!keepOffset)
            {
                _offset[side] = previousPos - _anchor[side] * range;
                _offset[opposite] = previousOppositePos - _anchor[opposite] * range;
            }
            StandInSizeChanged();
        }

        private void SetOffsetSide(int side, float value)
        {
            _offset[side] = value;
            StandInSizeChanged();
        }

        private void ComputeOffsets(Rect2 rect)
        {
            Vector2 parent = StandInParentSize();
            _offset[0] = rect.Position.X - _anchor[0] * parent.X;
            _offset[1] = rect.Position.Y - _anchor[1] * parent.Y;
            _offset[2] = rect.Position.X + rect.Size.X - _anchor[2] * parent.X;
            _offset[3] = rect.Position.Y + rect.Size.Y - _anchor[3] * parent.Y;
        }

        /// <summary>The size anchors are measured against: the parent control's size, nothing under a
        /// Node2D, else the viewport's visible rect.</summary>
        private Vector2 StandInParentSize()
        {
            Node parent = GetParent();
            if (parent is Control control)
                return control.Size;
            if (parent is CanvasItem)
                return Vector2.Zero;
            if (IsInsideTree())
                return GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
            return Vector2.Zero;
        }

        // Control._size_changed: edges from anchors and offsets, grown to the combined minimum size.
        private Rect2 StandInRect()
        {
            Vector2 parent = StandInParentSize();
            Vector2 pos = new Vector2(_offset[0] + _anchor[0] * parent.X, _offset[1] + _anchor[1] * parent.Y);
            Vector2 end = new Vector2(_offset[2] + _anchor[2] * parent.X, _offset[3] + _anchor[3] * parent.Y);
            Vector2 size = end - pos;
            Vector2 min = GetCombinedMinimumSize();
            if (min.X > size.X)
            {
                if (GrowHorizontal == GrowDirection.Begin)
                    pos.X += size.X - min.X;
                else if (GrowHorizontal == GrowDirection.Both)
                    pos.X += 0.5f * (size.X - min.X);
                size.X = min.X;
            }
            if (min.Y > size.Y)
            {
                if (GrowVertical == GrowDirection.Begin)
                    pos.Y += size.Y - min.Y;
                else if (GrowVertical == GrowDirection.Both)
                    pos.Y += 0.5f * (size.Y - min.Y);
                size.Y = min.Y;
            }
            return new Rect2(pos, size);
        }

        /// <summary>Raises Resized (and the resized notification) when the size has changed.</summary>
        internal void StandInSizeChanged()
        {
            Vector2 size = StandInRect().Size;
            if (size == _lastSize)
                return;
            _lastSize = size;
            if (!IsInsideTree())
                return;
            _Notification((int)NotificationResized);
            EmitSignal(SignalName.Resized);
            QueueRedraw();
        }

        /// <summary>The minimum size the control's content asks for (label text and the like).</summary>
        internal virtual Vector2 StandInContentMinimumSize() => Vector2.Zero;

        internal override Transform2D StandInLocalTransform()
        {
            Transform2D xform = new Transform2D(Rotation, Scale, 0.0f, Position + PivotOffset);
            xform.Origin += xform.X * -PivotOffset.X + xform.Y * -PivotOffset.Y;
            return xform;
        }

        // ---- theme ----

        public void AddThemeColorOverride(StringName name, Color color)
        {
            _colorOverrides[name.ToString()] = color;
            QueueRedraw();
        }

        public void RemoveThemeColorOverride(StringName name)
        {
            _colorOverrides.Remove(name.ToString());
            QueueRedraw();
        }

        public void AddThemeConstantOverride(StringName name, int constant)
        {
            _constantOverrides[name.ToString()] = constant;
            QueueRedraw();
        }

        public void AddThemeFontOverride(StringName name, Font font)
        {
            _fontOverrides[name.ToString()] = font;
            QueueRedraw();
        }

        public void AddThemeFontSizeOverride(StringName name, int fontSize)
        {
            _fontSizeOverrides[name.ToString()] = fontSize;
            QueueRedraw();
        }

        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox)
        {
            _styleboxOverrides[name.ToString()] = stylebox;
            QueueRedraw();
        }

        /// <summary>The override, else the nearest Theme up the tree (for this class or its engine base
        /// classes), else the default theme's value.</summary>
        public Color GetThemeColor(StringName name, StringName themeType = null)
        {
            string key = name.ToString();
            if (themeType == null && _colorOverrides.TryGetValue(key, out Color color))
                return color;
            foreach (Theme theme in StandInThemes())
            {
                foreach (string type in StandInThemeTypes(themeType))
                {
                    if (theme.StandInColor(key, type, out color))
                        return color;
                }
            }
            // Only font_color of the default theme is imitated. Any other name with no override
            // and no matching Theme gives opaque black here, while Godot's default theme defines
            // many more colours.
            if (key == "font_color")
                return StandInThemeTypeName() == "Label" ? new Color(1, 1, 1, 1) : new Color(0.875f, 0.875f, 0.875f, 1);
            return new Color(0, 0, 0, 1);
        }

        /// <summary>The override, else the nearest Theme's default font, else the fallback font.</summary>
        public Font GetThemeFont(StringName name, StringName themeType = null)
        {
            // Themes up the tree are not consulted in this stub, and overrides are used only when
            // themeType is null. Without an override the result is ThemeDB.FallbackFont, whereas
            // Godot searches the Theme hierarchy and then the default theme.
            if (themeType == null && _fontOverrides.TryGetValue(name.ToString(), out Font font) && font != null)
                return font;
            return ThemeDB.FallbackFont;
        }

        internal int StandInThemeFontSize(string name)
        {
            return _fontSizeOverrides.TryGetValue(name, out int size) ? size : 16;
        }

        internal StyleBox StandInStylebox(string name) =>
            _styleboxOverrides.TryGetValue(name, out StyleBox box) ? box : null;

        private IEnumerable<Theme> StandInThemes()
        {
            for (Node n = this; n != null; n = n.GetParent())
            {
                if (n is Control control && control.Theme != null)
                    yield return control.Theme;
            }
        }

        private IEnumerable<string> StandInThemeTypes(StringName themeType)
        {
            if (themeType != null)
            {
                yield return themeType.ToString();
                yield break;
            }
            for (Type t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            {
                if (t.Assembly == typeof(Control).Assembly)
                    yield return t.Name;
            }
        }

        private string StandInThemeTypeName()
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                if (t.Assembly == typeof(Control).Assembly)
                    return t.Name;
            }
            return nameof(Control);
        }

        // ---- focus and input ----

        public void GrabFocus()
        {
            if (!IsInsideTree())
            {
                GD.PushError("Condition \"!is_inside_tree()\" is true.");
                return;
            }
            if (FocusMode == FocusModeEnum.None)
            {
                GD.PushWarning("This control can't grab focus. Use set_focus_mode() and set_focus_behavior_recursive() to allow a control to get focus.");
                return;
            }
            Viewport viewport = GetViewport();
            Control old = viewport.StandInFocusOwner;
            if (old == this)
                return;
            viewport.StandInFocusOwner = this;
            if (old != null && IsInstanceValid(old))
                old.StandInFocusExited();
            // No FocusEntered or FocusExited signal and no focus notification is raised in this
            // stub, unlike Godot, which emits focus_exited on the old owner and focus_entered on
            // the new one.
            StandInFocusEntered();
        }

        public bool HasFocus() => IsInsideTree() && GetViewport()?.StandInFocusOwner == this;

        public void ReleaseFocus()
        {
            if (!HasFocus())
                return;
            GetViewport().StandInFocusOwner = null;
            StandInFocusExited();
        }

        public void AcceptEvent()
        {
            if (IsInsideTree())
                GetViewport().SetInputAsHandled();
        }

        public virtual void _GuiInput(InputEvent @event)
        {
        }

        public virtual Variant _GetDragData(Vector2 atPosition) => default;

        public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;

        public virtual void _DropData(Vector2 atPosition, Variant data)
        {
        }

        /// <summary>Shows the control at the pointer while the drag lasts (it is freed when the drag ends);
        /// outside a drag it is freed at once.</summary>
        public void SetDragPreview(Control control)
        {
            Viewport viewport = IsInsideTree() ? GetViewport() : null;
            if (viewport == null || !viewport.GuiIsDragging())
            {
                GD.PushError("Drag preview must be set during drag.");
                control?.QueueFree();
                return;
            }
            if (IsInstanceValid(viewport.StandInDragPreview))
                viewport.StandInDragPreview.QueueFree();
            // The preview is only stored here. It is not added to the tree or moved with the
            // pointer, as Godot's viewport does with a drag preview.
            viewport.StandInDragPreview = control;
        }

        internal virtual void StandInFocusEntered()
        {
            QueueRedraw();
        }

        internal virtual void StandInFocusExited()
        {
            QueueRedraw();
        }

        /// <summary>The control's own (native) handling of a GUI event after the signal and _GuiInput.</summary>
        internal virtual void StandInGuiInputNative(InputEvent @event)
        {
        }

        internal override void StandInExitingTree()
        {
            base.StandInExitingTree();
            ReleaseFocus();
        }

        /// <summary>Called by the SceneTree for an input event that _Input left unhandled: a key event goes to
        /// the viewport's focused control (GuiInput signal, _GuiInput, then its own handling, e.g. LineEdit
        /// typing), then up its parent controls until one accepts it. A mouse event goes to the control
        /// under the pointer (see StandInMouseInput).</summary>
        internal static void StandInGuiInput(Viewport viewport, InputEvent @event)
        {
            if (viewport != null && @event is InputEventMouse mouse)
                StandInMouseInput(viewport, mouse);
            if (viewport == null || !(@event is InputEventKey))
                return;
            Control focus = viewport.StandInFocusOwner;
            if (focus == null || !IsInstanceValid(focus) || !focus.IsVisibleInTree())
                return;
            for (Control c = focus; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
            {
                c.StandInCallGuiInput(@event);
                if (!c.IsInsideTree() || viewport.IsInputHandled())
                    return;
            }
        }

        /// <summary>Viewport._gui_input_event for the mouse. The control under the pointer is the one the
        /// host points at, or its nearest parent that doesn't ignore the mouse; motion makes it the hovered
        /// control (MouseExited, MouseEntered). A left press goes to it and makes it the mouse focus (and the
        /// first control up from it that takes focus grabs it); motion with the left button held past the
        /// drag threshold asks the mouse focus and its parents for _GetDragData; the left release then drops
        /// on the control under the pointer or its parents (_CanDropData, _DropData) instead of going on.</summary>
        private static void StandInMouseInput(Viewport viewport, InputEventMouse mouse)
        {
            Control over = viewport.StandInPointed;
            while (IsInstanceValid(over) && over.MouseFilter == MouseFilterEnum.Ignore)
                over = over.TopLevel ? null : over.GetParent() as Control;
            if (!IsInstanceValid(over) || !over.IsVisibleInTree())
                over = null;
            bool left = mouse is InputEventMouseButton { ButtonIndex: MouseButton.Left };
            if (mouse is InputEventMouseMotion motion)
            {
                Control old = viewport.GuiGetHoveredControl();
                viewport.StandInHovered = over;
                if (old != over && old != null)
                    old.EmitSignal(SignalName.MouseExited);
                if (old != over && over != null)
                    over.EmitSignal(SignalName.MouseEntered);
                Control focus = viewport.StandInMouseFocus;
                if (IsInstanceValid(focus) && !viewport.StandInDragAttempted)
                {
                    viewport.StandInDragAccum += motion.Relative;
                    // Without a layout, controls may share a position: moving onto another control counts
                    // as moving past the threshold too.
                    if (viewport.StandInDragAccum.Length() > 10 || over != focus)
                        StandInStartDrag(viewport, focus, mouse);
                }
                if (viewport.GuiIsDragging())
                    return;
                over = IsInstanceValid(focus) ? focus : over;
            }
            else if (mouse is InputEventMouseButton { Pressed: true } && over != null && left)
            {
                // Only a left press sets the mouse focus in this stub. A press or release of any
                // other button goes to the control under the pointer. Godot's viewport takes the
                // mouse focus on a press of any button and sends that button's release to it.
                viewport.StandInMouseFocus = over;
                viewport.StandInDragAccum = Vector2.Zero;
                viewport.StandInDragAttempted = false;
                for (Control c = over; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
                {
                    if (c.FocusMode != FocusModeEnum.None)
                    {
                        c.GrabFocus();
                        break;
                    }
                    if (c.MouseFilter == MouseFilterEnum.Stop)
                        break;
                }
            }
            else if (mouse is InputEventMouseButton { Pressed: false } && left)
            {
                if (viewport.GuiIsDragging())
                {
                    for (Control c = over; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
                    {
                        Vector2 at = c.StandInGlobalTransform().AffineInverse() * mouse.GlobalPosition;
                        if (c._CanDropData(at, viewport.StandInDragData))
                        {
                            c._DropData(at, viewport.StandInDragData);
                            break;
                        }
                        if (c.MouseFilter == MouseFilterEnum.Stop)
                            break;
                    }
                    if (IsInstanceValid(viewport.StandInDragPreview))
                        viewport.StandInDragPreview.QueueFree();
                    // No drag-begin or drag-end notification goes out to controls in this stub,
                    // unlike Godot, which propagates both through the tree when a drag starts and
                    // ends.
                    viewport.StandInDragPreview = null;
                    viewport.StandInDragData = default;
                    viewport.SetInputAsHandled();
                    return;
                }
                if (IsInstanceValid(viewport.StandInMouseFocus))
                    over = viewport.StandInMouseFocus;
                viewport.StandInMouseFocus = null;
            }
            for (Control c = over; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
            {
                if (c.MouseFilter != MouseFilterEnum.Ignore)
                    c.StandInCallGuiInput(StandInLocal(mouse, c));
                if (!c.IsInsideTree() || viewport.IsInputHandled())
                    return;
                if (c.MouseFilter == MouseFilterEnum.Stop)
                {
                    viewport.SetInputAsHandled();
                    return;
                }
            }
        }

        /// <summary>The first of the control and its parents (up to one that stops the mouse) to give drag
        /// data starts the drag; the mouse focus is let go.</summary>
        private static void StandInStartDrag(Viewport viewport, Control from, InputEventMouse mouse)
        {
            viewport.StandInDragAttempted = true;
            for (Control c = from; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
            {
                // Dragging while _GetDragData runs, so that it may set a preview.
                viewport.StandInDragData = Variant.From(true);
                Variant data = c._GetDragData(c.StandInGlobalTransform().AffineInverse() * mouse.GlobalPosition);
                viewport.StandInDragData = data;
                if (data.VariantType != Variant.Type.Nil)
                {
                    viewport.StandInMouseFocus = null;
                    return;
                }
                if (IsInstanceValid(viewport.StandInDragPreview))
                    viewport.StandInDragPreview.QueueFree();
                viewport.StandInDragPreview = null;
                if (c.MouseFilter == MouseFilterEnum.Stop)
                    return;
            }
        }

        /// <summary>The mouse event as the control sees it: its position in the control's own coordinates.</summary>
        private static InputEvent StandInLocal(InputEventMouse mouse, Control control)
        {
            // Only the fields set below and the four modifier keys carry over, and Relative is
            // copied without the control's rotation or scale. Godot transforms a full copy of the
            // event, including its relative motion, so every other field keeps its default here.
            InputEventMouse local = mouse switch
            {
                InputEventMouseButton b => new InputEventMouseButton
                {
                    ButtonIndex = b.ButtonIndex, Pressed = b.Pressed, DoubleClick = b.DoubleClick,
                },
                InputEventMouseMotion m => new InputEventMouseMotion { Relative = m.Relative },
                _ => null,
            };
            if (local == null)
                return mouse;
            local.Position = control.StandInGlobalTransform().AffineInverse() * mouse.GlobalPosition;
            local.GlobalPosition = mouse.GlobalPosition;
            local.ShiftPressed = mouse.ShiftPressed;
            local.CtrlPressed = mouse.CtrlPressed;
            local.AltPressed = mouse.AltPressed;
            local.MetaPressed = mouse.MetaPressed;
            return local;
        }

        private void StandInCallGuiInput(InputEvent @event)
        {
            EmitSignal(SignalName.GuiInput, @event);
            if (!IsInsideTree() || GetViewport().IsInputHandled())
                return;
            _GuiInput(@event);
            if (!IsInsideTree() || GetViewport().IsInputHandled())
                return;
            StandInGuiInputNative(@event);
        }
    }
}
