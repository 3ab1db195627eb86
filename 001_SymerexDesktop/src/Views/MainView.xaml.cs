/*
 * Code-behind for a user control: clicking a message's dismiss element casts that element's data
 * context to UserMessage and runs its callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Symerex.Desktop.Views
{
    using NLog;
    using Core;
    using Model;

    /// <summary>
    /// Interaktionslogik für MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            // Builds the elements declared in the XAML, so it runs first.
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs the dismissed message's callback.
        /// </summary>
        private void DismissMessage_Click(object sender, RoutedEventArgs e)
        {
            ((UserMessage)((FrameworkElement)sender).DataContext).InvokeCallback();
        }
    }
}
