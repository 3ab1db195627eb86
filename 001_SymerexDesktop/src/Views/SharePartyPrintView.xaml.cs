/*
 * Code-behind for the printable party sharing view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class SharePartyPrintView : UserControl
    {
        public SharePartyPrintView()
        {
            this.InitializeComponent();
        }
    }
}
