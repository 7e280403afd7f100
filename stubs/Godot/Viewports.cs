// A plain stand-in for the Godot engine: World2D, the viewport texture and AcceptDialog
// (a window holding its text and an OK button that hides it). Nothing is rendered.
using System;
using System.Runtime.CompilerServices;

namespace Godot
{
    public class World2D : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }
    }

    public class ViewportTexture : Texture2D
    {
        public new class MethodName : Texture2D.MethodName
        {
        }

        public new class SignalName : Texture2D.SignalName
        {
        }

        private static readonly ConditionalWeakTable<Viewport, ViewportTexture> s_textures =
            new ConditionalWeakTable<Viewport, ViewportTexture>();

        private Viewport _viewport;

        /// <summary>The texture a viewport renders into (one per viewport), sized like the viewport.</summary>
        internal static ViewportTexture StandInOf(Viewport viewport) =>
            s_textures.GetValue(viewport, v => new ViewportTexture { _viewport = v });

        internal override Vector2I StandInSize()
        {
            if (_viewport is SubViewport sub)
                return sub.Size;
            if (_viewport is Window window)
                return window.Size;
            return Vector2I.Zero;
        }
    }

    public class AcceptDialog : Window
    {
        public new class MethodName : Window.MethodName
        {
        }

        public new class SignalName : Window.SignalName
        {
            public static readonly StringName Confirmed = "Confirmed";
        }

        private Action backing_Confirmed;

        public event Action Confirmed
        {
            add => backing_Confirmed += value;
            remove => backing_Confirmed -= value;
        }

        private readonly Label _label;
        private readonly Button _ok;

        public AcceptDialog()
        {
            Visible = false;
            Exclusive = true;
            _label = new Label();
            AddChild(_label, false, InternalMode.Front);
            _ok = new Button { Text = "OK" };
            AddChild(_ok, false, InternalMode.Front);
            _ok.Pressed += OkPressed;
        }

        /// <summary>The dialog's OK button: pressing it hides the dialog and raises Confirmed.</summary>
        public Button GetOkButton() => _ok;

        private void OkPressed()
        {
            Visible = false;
            EmitSignal(SignalName.Confirmed);
        }

        public string DialogText
        {
            get => _label.Text;
            set => _label.Text = value;
        }

        public string OkButtonText
        {
            get => _ok.Text;
            set => _ok.Text = value;
        }
    }
}
