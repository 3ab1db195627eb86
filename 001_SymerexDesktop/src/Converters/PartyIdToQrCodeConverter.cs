/*
 * Turns a party id bound in WPF into a QR code image of the party's join address, which the format
 * string resource builds from the id; converting back is refused.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QRCoder;
using Symerex.Desktop.Resources.Strings;

namespace Symerex.Desktop.Converters
{
    /// <summary>
    /// Converts a party id to the QR code of the party's join address.
    /// </summary>
    [ValueConversion(typeof(string), typeof(DrawingImage))]
    public class PartyIdToQrCodeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var partyId = value as string;
            if(string.IsNullOrWhiteSpace(partyId))
            {
                // UnsetValue makes the binding use its fallback or default value, so a blank or
                // non-string id shows no code.
                return DependencyProperty.UnsetValue;
            }

            var url = string.Format(GeneralStrings.SymerexPartyUrlFormatString, partyId);
            // Error correction level Q keeps the code readable with roughly a quarter of it
            // damaged.
            using(var generator = new QRCodeGenerator())
            using(var qrCode = new XamlQRCode(generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q)))
            {
                // 20 is the size of each module in the drawing.
                return qrCode.GetGraphic(20);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back.");
        }
    }
}
