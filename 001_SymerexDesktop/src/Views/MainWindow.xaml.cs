using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Symerex.Desktop.Views
{
    using Symerex.Desktop.Messaging;
    using Symerex.Desktop.Model;
    using Symerex.Desktop.ViewModels;

    /// <summary>
    /// The application's window: shows the main view over a new main view model and switches
    /// fullscreen on request.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel mainViewModel;

        public MainWindow()
        {
            this.InitializeComponent();

            this.mainViewModel = new MainViewModel();
            this.DataContext = this.mainViewModel;

            Messenger.Default.Register<ToggleFullscreenMessage>(this, this.HandleToggleFullscreen);
        }

        protected override void OnClosed(EventArgs e)
        {
            Messenger.Default.Unregister(this);
            this.mainViewModel.Dispose();

            base.OnClosed(e);
        }

        private void HandleToggleFullscreen(ToggleFullscreenMessage message)
        {
            var isFullscreen = this.WindowStyle != WindowStyle.None;
            if (isFullscreen)
            {
                // A maximized window is restored first, so that maximizing again without borders
                // covers the taskbar.
                this.WindowState = WindowState.Normal;
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = WindowState.Normal;
            }

            Messenger.Default.Send(new FullscreenStateChangedMessage(isFullscreen));
        }
    }
}
