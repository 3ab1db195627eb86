/*
 * Code-behind for the party settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class PartySettingsView : UserControl
    {
        public PartySettingsView()
        {
            this.InitializeComponent();
        }
    }
}
