/*
 * Code-behind for the player view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Symerex.Desktop.Views
{
    public partial class PlayerView : UserControl
    {
        public PlayerView()
        {
            this.InitializeComponent();
        }
    }
}
