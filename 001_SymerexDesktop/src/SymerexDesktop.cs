/*
 * Program entry point that composes plug-in runtime listeners, starts each one, and runs the
 * application only if all of them started. Run calls Compose before touching listeners, a field
 * that is set only through its MEF ImportMany import. Shutdown happens in a finally block. It
 * therefore reaches every listener after normal exit, after a failed startup and after any caught
 * exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using Symerex.Desktop.Plugin;
using Symerex.Desktop.Runtime;
using NLog;
using SpotiFire;

namespace Symerex.Desktop
{
    public class SymerexDesktop : PluginManager
    {
        [ImportMany(typeof(IRuntimeListener))]
        private List<IRuntimeListener> listeners;

        /// <summary>
        /// STAThread gives the main thread, where App.Main runs, a single-threaded apartment.
        /// HandleProcessCorruptedStateExceptions lets the AccessViolationException catch in Run
        /// actually receive that exception.
        /// </summary>
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void Main(string[] args)
        {
            new SymerexDesktop().Run();
        }

        private void Run()
        {
            this.Compose();
            try
            {
                if (this.TryStart())
                    App.Main();
            }
            catch (DivideByZeroException)
            {
                // Divide-by-zero and access-violation failures end Run quietly without a report,
                // though the finally block still shuts the listeners down.
                return;
            }
            catch (AccessViolationException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Wait blocks, so the report finishes before the listeners shut down and the
                // process exits.
                ExceptionHandler.ReportException(ex, true).Wait();
            }
            finally
            {
                foreach (var runtimeListener in this.listeners)
                {
                    runtimeListener.Shutdown();
                }
            }
        }

        private bool TryStart()
        {
            List<Exception> exceptions = null;
            var result = true;
            foreach (var runtimeListener in this.listeners)
            {
                try
                {
                    Exception startupException;
                    // &= always evaluates TryStartup, so every listener is tried even after an
                    // earlier one has failed.
                    result &= runtimeListener.TryStartup(out startupException);
                    // A listener may supply an exception yet return true; it is collected but only
                    // logged if some listener failed.
                    if (startupException != null)
                        (exceptions ?? (exceptions = new List<Exception>())).Add(startupException);
                }
                catch (Exception e)
                {
                    result = false;
                    (exceptions ?? (exceptions = new List<Exception>())).Add(e);
                }
            }

            if (!result)
            {
                // Example: a second listener returning false with an IOException and a third
                // throwing InvalidOperationException log "IOException, InvalidOperationException".
                // The message is passed as a lambda, so the string is built only when the logger
                // invokes it.
                this.Log.Fatal(() =>
                {
                    var excs = exceptions ?? new List<Exception>();
                    return "At least one of the runtime listeners did not start successfully. " +
                           $"The following exceptions were thrown: {string.Join(", ", excs.Select(e => e.GetType().Name))}.";
                });
            }
            return result;
        }
    }
}
