using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Symerex.Desktop.Converters
{
    /// <summary>
    /// Converts a track duration, i.e. <see cref="TimeSpan"/> to a <see cref="string"/> of the format "mm:ss".
    /// </summary>
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    class TimeSpanToMinuteSecondConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a TimeSpan, including null, throws on this cast.
            var duration = (TimeSpan)value;

            // Minutes are truncated and not limited to 59, so 75:30 is shown for 1h15m30s. A span
            // of -90 seconds gives "-01:30", because the seconds use the absolute value.
            return ((int)duration.TotalMinutes).ToString("00;-00") + ":" + ((int)(Math.Abs(duration.TotalSeconds % 60))).ToString("00");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The output string is display-only, so this binding is one-way.
            throw new NotSupportedException("Cannot convert back.");
        }
    }
}
