/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class StartOpenPreviousView : UserControl
    {
        public StartOpenPreviousView()
        {
            this.InitializeComponent();
        }
    }
}
