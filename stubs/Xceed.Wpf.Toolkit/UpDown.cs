// Stand-in for the Extended WPF Toolkit's DoubleUpDown and DecimalUpDown: a numeric text field with
// Value (binds two-way by default), Minimum, Increment (the Up/Down keys and the mouse wheel step
// it) and the routed event ValueChanged, the members XCalc's screens use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// The toolkit's control is a templated Control holding a TextBox and spinner buttons, and it
    /// also has Maximum. This stub is itself a TextBox with no buttons and no upper bound, so only
    /// the keys and the wheel step Value.
    /// </summary>
    public abstract class UpDownBase<T> : TextBox where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceToMinimum));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata(null, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata((T?)(T)Convert.ChangeType(1, typeof(T), CultureInfo.InvariantCulture)));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        public T? Value { get { return (T?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public T? Minimum { get { return (T?)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public T? Increment { get { return (T?)GetValue(IncrementProperty); } set { SetValue(IncrementProperty, value); } }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        protected abstract bool TryParse(string text, out T value);
        protected abstract T Step(T value, T increment, int direction);

        static object CoerceToMinimum(DependencyObject d, object value)
        {
            var min = ((UpDownBase<T>)d).Minimum;
            var v = (T?)value;
            return v.HasValue && min.HasValue && v.Value.CompareTo(min.Value) < 0 ? min : v;
        }

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (UpDownBase<T>)d;
            c.ShowValue(false);
            c.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        bool showing;

        // The text is rewritten only when it does not already read as Value (or when forced), so
        // typing "1." is not cut back to "1" while the user types.
        void ShowValue(bool force)
        {
            T typed;
            bool same = Value.HasValue ? TryParse(Text, out typed) && typed.CompareTo(Value.Value) == 0 : Text.Trim() == "";
            if (same && !force) return;
            showing = true;
            Text = Value.HasValue ? Value.Value.ToString(null, CultureInfo.CurrentCulture) : "";
            showing = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (showing) return;
            T typed;
            if (Text.Trim() == "") Value = null;
            else if (TryParse(Text, out typed)) Value = typed;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            ShowValue(true);
        }

        void StepBy(int direction)
        {
            Value = Value.HasValue ? Step(Value.Value, Increment ?? default(T), direction) : Minimum ?? default(T);
            CaretIndex = Text.Length;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down) { StepBy(e.Key == Key.Up ? 1 : -1); e.Handled = true; }
            else if (e.Key == Key.Enter) ShowValue(true);
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// The wheel steps Value here whether or not the box has keyboard focus. The toolkit by
        /// default reacts to the wheel only while the control is focused.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            StepBy(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        protected override bool TryParse(string text, out double value) { return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value); }
        protected override double Step(double value, double increment, int direction) { return value + direction * increment; }
    }

    public class DecimalUpDown : UpDownBase<decimal>
    {
        protected override bool TryParse(string text, out decimal value) { return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value); }
        protected override decimal Step(decimal value, decimal increment, int direction) { return value + direction * increment; }
    }
}
