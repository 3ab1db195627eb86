// Stand-in for Microsoft.Expression.Interactions (Blend SDK interactions, not served).
// This assembly holds three working classes: DataTrigger, GoToStateAction and LaunchUriOrFileAction.

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Interactivity;

namespace Microsoft.Expression.Interactivity.Core
{
    /// <summary>
    /// Invokes its actions whenever the value of <see cref="Binding"/> equals <see cref="Value"/>:
    /// when either changes, and once when the trigger is attached (or when its element is loaded).
    /// <see cref="Value"/> is converted to the type of the bound value before comparing,
    /// so <c>Value="True"</c> matches a bound <c>bool</c> true.
    /// </summary>
    public class DataTrigger : TriggerBase<DependencyObject>
    {
        public static readonly DependencyProperty BindingProperty = DependencyProperty.Register(
            nameof(Binding), typeof(object), typeof(DataTrigger), new PropertyMetadata(null, OnConditionChanged));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(object), typeof(DataTrigger), new PropertyMetadata(null, OnConditionChanged));

        /// <summary>The watched value; usually set with a <c>{Binding ...}</c> markup.</summary>
        public object Binding
        {
            get => this.GetValue(BindingProperty);
            set => this.SetValue(BindingProperty, value);
        }

        /// <summary>The value that <see cref="Binding"/> must equal for the actions to run.</summary>
        public object Value
        {
            get => this.GetValue(ValueProperty);
            set => this.SetValue(ValueProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (this.AssociatedObject is FrameworkElement element && !element.IsLoaded)
            {
                element.Loaded += this.OnAssociatedObjectLoaded;
            }
            else
            {
                this.Evaluate();
            }
        }

        protected override void OnDetaching()
        {
            if (this.AssociatedObject is FrameworkElement element)
            {
                element.Loaded -= this.OnAssociatedObjectLoaded;
            }

            base.OnDetaching();
        }

        private void OnAssociatedObjectLoaded(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).Loaded -= this.OnAssociatedObjectLoaded;
            this.Evaluate();
        }

        private static void OnConditionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataTrigger)d).Evaluate();
        }

        private void Evaluate()
        {
            if (this.AssociatedObject == null)
            {
                return;
            }

            if (AreEqual(this.Binding, this.Value))
            {
                this.InvokeActions(this.Binding);
            }
        }

        /// <summary>Compares a bound value with the expected value after converting the latter to the former's type.</summary>
        internal static bool AreEqual(object actual, object expected)
        {
            if (actual == null || expected == null)
            {
                return actual == null && expected == null;
            }

            if (Equals(actual, expected))
            {
                return true;
            }

            var actualType = actual.GetType();

            try
            {
                var converter = TypeDescriptor.GetConverter(actualType);
                if (converter != null && converter.CanConvertFrom(expected.GetType()))
                {
                    if (Equals(actual, converter.ConvertFrom(null, CultureInfo.InvariantCulture, expected)))
                    {
                        return true;
                    }
                }
                else if (expected is IConvertible && typeof(IConvertible).IsAssignableFrom(actualType))
                {
                    if (Equals(actual, Convert.ChangeType(expected, actualType, CultureInfo.InvariantCulture)))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException
                                       || ex is NotSupportedException || ex is ArgumentException
                                       || ex is OverflowException)
            {
                // Not convertible: fall back to comparing the texts.
            }

            return string.Equals(
                Convert.ToString(actual, CultureInfo.InvariantCulture),
                Convert.ToString(expected, CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }
    }
}
