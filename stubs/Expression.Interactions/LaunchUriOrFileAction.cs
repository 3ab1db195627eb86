// Stand-in for Microsoft.Expression.Interactions (Blend SDK interactions, not served).
// This assembly holds three working classes: DataTrigger, GoToStateAction and LaunchUriOrFileAction.

using System.Diagnostics;
using System.Windows;
using System.Windows.Interactivity;

namespace Microsoft.Expression.Interactivity.Core
{
    /// <summary>
    /// Opens <see cref="Path"/> (a web address or a file) with the shell, as if the user had opened it.
    /// Does nothing while <see cref="Path"/> is blank.
    /// </summary>
    public class LaunchUriOrFileAction : TriggerAction<DependencyObject>
    {
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register(
            nameof(Path), typeof(string), typeof(LaunchUriOrFileAction), new PropertyMetadata(null));

        /// <summary>The address or file to open.</summary>
        public string Path
        {
            get => (string)this.GetValue(PathProperty);
            set => this.SetValue(PathProperty, value);
        }

        protected override void Invoke(object parameter)
        {
            var path = this.Path;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
    }
}
