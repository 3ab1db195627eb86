/*
 * Code-behind for the application settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class ApplicationSettingsView : UserControl
    {
        public ApplicationSettingsView()
        {
            this.InitializeComponent();
        }
    }
}
