using System;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using System.Windows;
using Symerex.Desktop.Messaging;
using Symerex.Desktop.Model;
using NLog;

namespace Symerex.Desktop
{
    /// <summary>
    /// Reports exceptions that escaped the program's own handling: they are logged, and shown to
    /// the user. Nothing is sent anywhere.
    /// </summary>
    public static class ExceptionHandler
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(ExceptionHandler).FullName);

        /// <summary>
        /// A fatal exception is logged as fatal and shown in a message box, which blocks until the
        /// user closes it; any other is logged as an error and shown as a user message. The
        /// returned task is complete once the report is done.
        /// </summary>
        public static Task ReportException(Exception exception, bool isFatal)
        {
            Contract.Requires<ArgumentNullException>(exception != null);

            if (isFatal)
            {
                Log.Fatal(exception, "An unhandled exception ended the program.");
                MessageBox.Show(
                    $"Symerex has to close because of an unexpected error:{Environment.NewLine}{Environment.NewLine}{exception.Message}",
                    "Symerex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                Log.Error(exception, "An unhandled exception occured.");
                BaseModel.DefaultMessenger.Send(new ShowUserMessageMessage(exception));
            }

            return Task.CompletedTask;
        }
    }
}
