// Stand-in for the up/down controls of the Xceed Extended WPF Toolkit (not served here):
// UpDownBase, IntegerUpDown and DoubleUpDown. The text is typed into PART_TextBox and becomes the
// value on Enter, on leaving the control or on CommitInput; Up/Down keys and the two buttons step it.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.Core.Input;

namespace Xceed.Wpf.Toolkit
{
    public abstract class UpDownBase<T> : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((UpDownBase<T>)d).OnValueChanged((T)e.OldValue, (T)e.NewValue)));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(T), typeof(UpDownBase<T>), new FrameworkPropertyMetadata(default(T)));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(T), typeof(UpDownBase<T>), new FrameworkPropertyMetadata(default(T)));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        protected TextBox TextBox;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T Minimum
        {
            get { return (T)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T Maximum
        {
            get { return (T)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public event EventHandler<SpinEventArgs> Spinned;

        public event InputValidationErrorEventHandler InputValidationError;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            TextBox = GetTemplateChild("PART_TextBox") as TextBox;
            var up = GetTemplateChild("PART_IncreaseButton") as ButtonBase;
            var down = GetTemplateChild("PART_DecreaseButton") as ButtonBase;
            if (up != null) up.Click += (s, e) => DoSpin(SpinDirection.Increase);
            if (down != null) down.Click += (s, e) => DoSpin(SpinDirection.Decrease);
            Text = ConvertValueToText(Value);
        }

        /// <summary>
        /// Turns the typed text into the value. Text that does not convert, or converts outside
        /// Minimum..Maximum, raises InputValidationError and the text goes back to the value.
        /// </summary>
        public bool CommitInput()
        {
            T result;
            string error = null;
            if (!TryConvertTextToValue(Text, out result))
                error = "Input string was not in a correct format.";
            else if (IsOutOfRange(result))
                error = "Value is outside the allowed range.";

            if (error != null)
            {
                InputValidationError?.Invoke(this, new InputValidationErrorEventArgs(new FormatException(error)));
                Text = ConvertValueToText(Value);
                return false;
            }

            Value = result;
            Text = ConvertValueToText(Value);
            return true;
        }

        protected abstract bool TryConvertTextToValue(string text, out T result);

        protected abstract string ConvertValueToText(T value);

        protected abstract T Step(T value, SpinDirection direction);

        protected abstract bool IsOutOfRange(T value);

        protected virtual void OnValueChanged(T oldValue, T newValue)
        {
            Text = ConvertValueToText(newValue);
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
        }

        void DoSpin(SpinDirection direction)
        {
            Spinned?.Invoke(this, new SpinEventArgs(direction));
            T next = Step(Value, direction);
            if (!IsOutOfRange(next))
                Value = next;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled)
                return;
            switch (e.Key)
            {
                case Key.Up:
                    DoSpin(SpinDirection.Increase);
                    e.Handled = true;
                    break;
                case Key.Down:
                    DoSpin(SpinDirection.Decrease);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    CommitInput();
                    break;
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (!IsKeyboardFocusWithin && Text != ConvertValueToText(Value))
                CommitInput();
        }
    }

    public abstract class NumericUpDown<T> : UpDownBase<T?> where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(T), typeof(NumericUpDown<T>), new FrameworkPropertyMetadata(default(T)));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(NumericUpDown<T>), new FrameworkPropertyMetadata(string.Empty));

        public T Increment
        {
            get { return (T)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        protected override string ConvertValueToText(T? value)
        {
            return value.HasValue ? value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }

        protected override bool IsOutOfRange(T? value)
        {
            if (!value.HasValue)
                return false;
            return (Minimum.HasValue && value.Value.CompareTo(Minimum.Value) < 0)
                || (Maximum.HasValue && value.Value.CompareTo(Maximum.Value) > 0);
        }

        protected override bool TryConvertTextToValue(string text, out T? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            T parsed;
            if (!TryParse(text, out parsed))
                return false;
            result = parsed;
            return true;
        }

        protected abstract bool TryParse(string text, out T result);
    }

    public class IntegerUpDown : NumericUpDown<int>
    {
        static IntegerUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IntegerUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));
            IncrementProperty.OverrideMetadata(typeof(IntegerUpDown), new FrameworkPropertyMetadata(1));
        }

        protected override bool TryParse(string text, out int result)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out result);
        }

        protected override int? Step(int? value, SpinDirection direction)
        {
            int v = value ?? 0;
            return direction == SpinDirection.Increase ? v + Increment : v - Increment;
        }
    }

    public class DoubleUpDown : NumericUpDown<double>
    {
        static DoubleUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
            IncrementProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(1d));
        }

        protected override bool TryParse(string text, out double result)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        protected override double? Step(double? value, SpinDirection direction)
        {
            double v = value ?? 0d;
            return direction == SpinDirection.Increase ? v + Increment : v - Increment;
        }
    }
}
