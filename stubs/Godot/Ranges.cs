// A plain stand-in for the Godot engine: Range and its controls (SpinBox, sliders, ProgressBar, scroll bars),
// with the engine's clamping and stepping of the value.
using System;
using System.Globalization;

namespace Godot
{
    public class Range : Control
    {
        public new class MethodName : Control.MethodName
        {
        }

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName ValueChanged = "ValueChanged";
            public static readonly StringName Changed = "Changed";
        }

        public delegate void ValueChangedEventHandler(double value);

        private ValueChangedEventHandler backing_ValueChanged;
        private Action backing_Changed;

        public event ValueChangedEventHandler ValueChanged
        {
            add => backing_ValueChanged += value;
            remove => backing_ValueChanged -= value;
        }

        public event Action Changed
        {
            add => backing_Changed += value;
            remove => backing_Changed -= value;
        }

        private double _min;
        private double _max = 100;
        private double _step = 1;
        private double _page;
        private double _value;

        public double MinValue
        {
            get => _min;
            set
            {
                if (_min == value)
                    return;
                _min = value;
                _max = Math.Max(_max, _min);
                _page = Math.Clamp(_page, 0, _max - _min);
                Value = _value;
                EmitChanged();
            }
        }

        public double MaxValue
        {
            get => _max;
            set
            {
                double validated = Math.Max(value, _min);
                if (_max == validated)
                    return;
                _max = validated;
                _page = Math.Clamp(_page, 0, _max - _min);
                Value = _value;
                EmitChanged();
            }
        }

        public double Step
        {
            get => _step;
            set
            {
                if (_step == value)
                    return;
                _step = value;
                EmitChanged();
            }
        }

        public double Page
        {
            get => _page;
            set
            {
                double validated = Math.Clamp(value, 0, _max - _min);
                if (_page == validated)
                    return;
                _page = validated;
                Value = _value;
                EmitChanged();
            }
        }

        /// <summary>Snapped to Step from MinValue, kept within MinValue..MaxValue-Page; raises ValueChanged when
        /// it changes.</summary>
        public double Value
        {
            get => _value;
            set
            {
                if (!double.IsFinite(value))
                    return;
                // Snapping, then clamping to MinValue..MaxValue-Page, always applies in this stub;
                // Godot's Range also has Rounded, AllowGreater and AllowLesser, which this stub
                // lacks.
                if (_step > 0)
                    value = Math.Round((value - _min) / _step, MidpointRounding.AwayFromZero) * _step + _min;
                if (value > _max - _page)
                    value = _max - _page;
                if (value < _min)
                    value = _min;
                if (_value == value)
                    return;
                _value = value;
                StandInValueChanged();
                EmitSignal(SignalName.ValueChanged, _value);
                QueueRedraw();
            }
        }

        private void EmitChanged()
        {
            EmitSignal(SignalName.Changed);
        }

        /// <summary>The control's own reaction to a new value, before ValueChanged.</summary>
        internal virtual void StandInValueChanged()
        {
        }
    }

    /// <summary>A number field: an internal LineEdit shows the value (with the suffix); submitting its text sets
    /// the value.</summary>
    public class SpinBox : Range
    {
        public new class MethodName : Range.MethodName
        {
        }

        public new class SignalName : Range.SignalName
        {
        }

        private readonly LineEdit _lineEdit;
        private string _suffix = "";

        public SpinBox()
        {
            _lineEdit = new LineEdit();
            AddChild(_lineEdit, false, InternalMode.Front);
            _lineEdit.TextSubmitted += OnTextSubmitted;
            UpdateText();
        }

        public string Suffix
        {
            get => _suffix;
            set
            {
                _suffix = value ?? "";
                UpdateText();
            }
        }

        public LineEdit GetLineEdit() => _lineEdit;

        internal override void StandInValueChanged() => UpdateText();

        private void OnTextSubmitted(string text)
        {
            string number = text ?? "";
            if (_suffix.Length > 0 && number.EndsWith(_suffix, StringComparison.Ordinal))
                number = number.Substring(0, number.Length - _suffix.Length);
            // Only a plain invariant-culture number is accepted here. Godot's SpinBox evaluates
            // the text as an expression, so input such as 2*3 works there. In this stub that input
            // is dropped and the old value is shown again.
            if (double.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                Value = parsed;
            UpdateText();
        }

        private void UpdateText()
        {
            if (_lineEdit == null)
                return;
            // Godot's SpinBox also has a Prefix shown before the value; this stub builds the text
            // from the value and the suffix only.
            string value = Math.Round(Value, StepDecimals(Step)).ToString("0.##########", CultureInfo.InvariantCulture);
            if (_suffix.Length > 0)
                value += " " + _suffix;
            _lineEdit.Text = value;
        }

        // Math::range_step_decimals: how many decimals the step shows.
        private static int StepDecimals(double step)
        {
            if (step <= 0 || step >= 1)
                return 0;
            int decimals = 0;
            while (decimals < 10 && Math.Abs(step * Math.Pow(10, decimals) - Math.Round(step * Math.Pow(10, decimals))) > 1e-9)
                decimals++;
            return decimals;
        }
    }

    public class Slider : Range
    {
        public new class MethodName : Range.MethodName
        {
        }

        public new class SignalName : Range.SignalName
        {
        }

        internal Slider()
        {
            FocusMode = FocusModeEnum.All;
        }
    }

    public class HSlider : Slider
    {
        public new class MethodName : Slider.MethodName
        {
        }

        public new class SignalName : Slider.SignalName
        {
        }

        public HSlider()
        {
        }
    }

    public class ProgressBar : Range
    {
        public new class MethodName : Range.MethodName
        {
        }

        public new class SignalName : Range.SignalName
        {
        }

        public ProgressBar()
        {
            Step = 0.01;
        }

        /// <summary>
        /// Only stored: nothing is drawn in this stub, unlike Godot, which shows the percentage
        /// text on the bar.
        /// </summary>
        public bool ShowPercentage { get; set; } = true;
    }

    public class ScrollBar : Range
    {
        public new class MethodName : Range.MethodName
        {
        }

        public new class SignalName : Range.SignalName
        {
        }

        internal ScrollBar()
        {
            Step = 0;
        }
    }

    public class VScrollBar : ScrollBar
    {
        public new class MethodName : ScrollBar.MethodName
        {
        }

        public new class SignalName : ScrollBar.SignalName
        {
        }

        public VScrollBar()
        {
        }
    }
}
