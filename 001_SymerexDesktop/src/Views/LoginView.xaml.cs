/*
 * Code-behind for the login view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            this.InitializeComponent();
        }
    }
}
