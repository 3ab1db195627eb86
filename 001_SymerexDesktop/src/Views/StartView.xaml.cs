/*
 * Code-behind whose constructor only builds the control's content from its paired XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class StartView : UserControl
    {
        public StartView()
        {
            this.InitializeComponent();
        }
    }
}
