/*
 * WPF value converter that swaps a null source value for DependencyProperty.UnsetValue, so the
 * binding falls back to its FallbackValue or the target's default, and maps UnsetValue back to
 * null when converting back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Symerex.Desktop.Converters
{
    [ValueConversion(typeof(object), typeof(object))]
    public class NullToUnsetValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null passes this test, because a null value also makes the string test true;
            // empty or whitespace strings are not null and are returned unchanged.
            if(value == null && string.IsNullOrWhiteSpace(value as string))
            {
                return DependencyProperty.UnsetValue;
            }
            else
            {
                return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compared by reference with the UnsetValue singleton; every other value, null
            // included, passes back unchanged.
            if(value == DependencyProperty.UnsetValue)
            {
                return null;
            }
            else
            {
                return value;
            }
        }
    }
}
