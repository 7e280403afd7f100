// A plain stand-in for the Godot engine: labels, panels, containers (no sorting of children: no layout
// engine), the scroll container, texture and colour rects. Property holders.
using System;
using System.Text;

namespace Godot
{
    /// <summary>
    /// Property holders that imitate Godot's labels, rich text, containers, scroll container and
    /// rects. Label and TextureRect are the only classes here that report a content size.
    /// ScrollContainer keeps one internal vertical bar whose Value is the scroll offset.
    /// RichTextLabel keeps only its plain text.
    /// </summary>
    public class Label : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        private string _text = "";

        public Label()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            SizeFlagsVertical = SizeFlags.ShrinkCenter;
        }

        public string Text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value)
                    return;
                _text = value;
                StandInSizeChanged();
                QueueRedraw();
            }
        }

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
        public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
        public bool ClipText { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.NoTrimming;
        public int MaxLinesVisible { get; set; } = -1;

        /// <summary>The text's size in the label's font: no width when it wraps, clips or trims; the height of
        /// its lines (at most MaxLinesVisible) with the theme's line spacing.</summary>
        internal override Vector2 StandInContentMinimumSize()
        {
            Font font = GetThemeFont("font");
            int fontSize = StandInThemeFontSize("font_size");
            var lines = font.StandInLines(_text, -1, fontSize);
            int count = lines.Count;
            if (MaxLinesVisible >= 0 && count > MaxLinesVisible)
                count = MaxLinesVisible;
            float width = 0;
            if (AutowrapMode == TextServer.AutowrapMode.Off && !ClipText && TextOverrunBehavior == TextServer.OverrunBehavior.NoTrimming)
            {
                foreach (string line in lines)
                    width = Math.Max(width, font.StandInWidth(line, fontSize));
            }
            // The gap between lines is a fixed 3 pixels here, where Godot reads the label's
            // line_spacing theme constant (3 by default), so a theme override of that constant
            // changes nothing in this stub.
            float height = count * font.StandInLineHeight(fontSize) + Math.Max(0, count - 1) * 3;
            return new Vector2(width, height);
        }
    }

    /// <summary>Rich text built with AddText/AddImage/PushColor/Pop; the plain text is kept for reading.</summary>
    public class RichTextLabel : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        private readonly StringBuilder _parsed = new StringBuilder();
        private int _openTags;

        public RichTextLabel()
        {
        }

        public bool BbcodeEnabled { get; set; }
        public bool FitContent { get; set; }
        public bool ScrollActive { get; set; } = true;
        public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;

        public void AddText(string text)
        {
            _parsed.Append(text);
            QueueRedraw();
        }

        public void AddImage(Texture2D image, int width = 0, int height = 0, Color? color = null, InlineAlignment inlineAlign = InlineAlignment.Center, Rect2? region = null, Variant key = default, bool pad = false, string tooltip = "", bool sizeInPercent = false)
        {
            // An image is one object character in the parsed text.
            _parsed.Append('\uFFFC');
            QueueRedraw();
        }

        /// <summary>
        /// The colour argument is ignored and Pop only lowers a count, so no styling is recorded,
        /// unlike Godot, which applies the colour to text added until the matching Pop.
        /// </summary>
        public void PushColor(Color color) => _openTags++;

        public void Pop()
        {
            if (_openTags > 0)
                _openTags--;
        }

        internal string StandInParsedText => _parsed.ToString();
    }

    public class Panel : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        public Panel()
        {
        }
    }

    public class Container : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        public Container()
        {
            MouseFilter = MouseFilterEnum.Pass;
        }
    }

    public class PanelContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        public PanelContainer()
        {
            MouseFilter = MouseFilterEnum.Stop;
        }
    }

    public class BoxContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        public enum AlignmentMode : long
        {
            Begin = 0,
            Center = 1,
            End = 2
        }

        public AlignmentMode Alignment { get; set; } = AlignmentMode.Begin;
    }

    public class HBoxContainer : BoxContainer
    {
        public new class MethodName : BoxContainer.MethodName
        {
        }

        public new class SignalName : BoxContainer.SignalName
        {
        }

        public HBoxContainer()
        {
        }
    }

    public class VBoxContainer : BoxContainer
    {
        public new class MethodName : BoxContainer.MethodName
        {
        }

        public new class SignalName : BoxContainer.SignalName
        {
        }

        public VBoxContainer()
        {
        }
    }

    public class GridContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        private int _columns = 1;

        public GridContainer()
        {
        }

        public int Columns
        {
            get => _columns;
            set
            {
                if (value < 1)
                {
                    GD.PushError("Condition \"p_columns < 1\" is true.");
                    return;
                }
                _columns = value;
            }
        }
    }

    public class MarginContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        public MarginContainer()
        {
        }
    }

    public class CenterContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        public CenterContainer()
        {
        }
    }

    public class FlowContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }
    }

    public class HFlowContainer : FlowContainer
    {
        public new class MethodName : FlowContainer.MethodName
        {
        }

        public new class SignalName : FlowContainer.SignalName
        {
        }

        public HFlowContainer()
        {
        }
    }

    public class Separator : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        internal Separator()
        {
        }
    }

    public class HSeparator : Separator
    {
        public new class MethodName : Separator.MethodName
        {
        }

        public new class SignalName : Separator.SignalName
        {
        }

        public HSeparator()
        {
        }
    }

    /// <summary>Scrolls one child; ScrollVertical is its internal vertical scroll bar's value.</summary>
    public class ScrollContainer : Container
    {
        public new class MethodName : Container.MethodName
        {
        }

        public new class SignalName : Container.SignalName
        {
        }

        public enum ScrollMode : long
        {
            Disabled = 0,
            Auto = 1,
            ShowAlways = 2,
            ShowNever = 3,
            Reserve = 4
        }

        private readonly VScrollBar _vScroll;
        private ScrollMode _verticalScrollMode = ScrollMode.Auto;

        public ScrollContainer()
        {
            // The bar shows only when it must (ShowAlways): no layout measures the content for Auto.
            _vScroll = new VScrollBar { Visible = false };
            AddChild(_vScroll, false, InternalMode.Back);
            ClipContents = true;
        }

        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

        public ScrollMode VerticalScrollMode
        {
            get => _verticalScrollMode;
            set
            {
                _verticalScrollMode = value;
                _vScroll.Visible = value == ScrollMode.ShowAlways;
            }
        }

        public int ScrollVertical
        {
            get => (int)_vScroll.Value;
            set => _vScroll.Value = value;
        }

        public VScrollBar GetVScrollBar() => _vScroll;

        /// <summary>Scrolls so the control's rect is inside the visible area.</summary>
        public void EnsureControlVisible(Control control)
        {
            if (control == null || !IsAncestorOfControl(control))
            {
                GD.PushError("Condition \"!is_ancestor_of(p_control)\" is true.");
                return;
            }
            // Only the vertical offset is adjusted here, while Godot's EnsureControlVisible also
            // scrolls horizontally.
            Rect2 global = control.GetGlobalRect();
            Rect2 mine = GetGlobalRect();
            float top = global.Position.Y - mine.Position.Y;
            float bottom = global.End.Y - mine.Position.Y;
            if (top < 0)
                ScrollVertical += (int)top;
            else if (bottom > mine.Size.Y)
                ScrollVertical += (int)(bottom - mine.Size.Y);
        }

        private bool IsAncestorOfControl(Node node)
        {
            for (Node n = node?.GetParent(); n != null; n = n.GetParent())
            {
                if (n == this)
                    return true;
            }
            return false;
        }
    }

    public class TextureRect : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        public enum ExpandModeEnum : long
        {
            KeepSize = 0,
            IgnoreSize = 1,
            FitWidth = 2,
            FitWidthProportional = 3,
            FitHeight = 4,
            FitHeightProportional = 5
        }

        public enum StretchModeEnum : long
        {
            Scale = 0,
            Tile = 1,
            Keep = 2,
            KeepCentered = 3,
            KeepAspect = 4,
            KeepAspectCentered = 5,
            KeepAspectCovered = 6
        }

        private Texture2D _texture;

        public TextureRect()
        {
            MouseFilter = MouseFilterEnum.Pass;
        }

        public Texture2D Texture
        {
            get => _texture;
            set
            {
                _texture = value;
                StandInSizeChanged();
                QueueRedraw();
            }
        }

        public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;
        public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;

        /// <summary>The texture's size with ExpandMode KeepSize; nothing with IgnoreSize.</summary>
        internal override Vector2 StandInContentMinimumSize()
        {
            // Every expand mode other than KeepSize gives zero here, while in Godot the FitWidth
            // and FitHeight modes take one side of the minimum size from the rect's current size.
            if (_texture == null || ExpandMode != ExpandModeEnum.KeepSize)
                return Vector2.Zero;
            return _texture.GetSize();
        }
    }

    public class ColorRect : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
        }

        public ColorRect()
        {
        }

        public Color Color { get; set; } = new Color(1, 1, 1, 1);
    }
}
