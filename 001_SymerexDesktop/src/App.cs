/*
 * Checks whether a directory can be written and supplies a default cancellation token for timed
 * work. CanWriteTo creates a throwaway file in the directory and reports whether that worked.
 * GetDefaultTimeoutCt returns a token that cancels itself after 20 seconds.
 */
using System;
using System.IO;
using System.Threading;

namespace Symerex.Desktop
{
    using System.Diagnostics.Contracts;
    using System.Windows;
    using System.Windows.Threading;
    using GalaSoft.MvvmLight.Threading;

    public partial class App
    {
        static App()
        {
            // The static constructor runs once, before App is first used, so DispatcherHelper is
            // ready before other code needs it.
            DispatcherHelper.Initialize();
        }

        internal static bool CanWriteTo(string directory)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(directory));

            try
            {
                // The random name keeps the probe off existing files, and DeleteOnClose removes it
                // when the using block ends.
                using (var fs = new FileStream(
                    Path.Combine(directory, Path.GetRandomFileName()),
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.DeleteOnClose))
                {
                    return true;
                }
            }
            catch
            {
                // Any failure, such as access denied or a missing directory, counts as not
                // writable.
                return false;
            }
        }

        internal static CancellationToken GetDefaultTimeoutCt()
        {
            // Each call starts its own 20-second countdown.
            return new CancellationTokenSource(
                TimeSpan.FromSeconds(20)).Token;
        }
    }
}
