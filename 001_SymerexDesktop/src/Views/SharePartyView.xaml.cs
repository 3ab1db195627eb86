/*
 * Code-behind for the party sharing view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class SharePartyView : UserControl
    {
        public SharePartyView()
        {
            this.InitializeComponent();
        }
    }
}
