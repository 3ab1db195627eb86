/*
 * Code-behind for the settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
        }
    }
}
