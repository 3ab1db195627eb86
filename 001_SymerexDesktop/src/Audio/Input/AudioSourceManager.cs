/*
 * Owns an AudioSourceLoader and disposes it once, on explicit disposal, and makes sure a per-user
 * plugins folder for audio sources exists.
 */
namespace Symerex.Desktop.Audio.Input {
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Threading;

    using Symerex.Core;

    using NLog;
    
    public class AudioSourceManager : ObservableObject, IDisposable {

        /// <summary>
        /// Runs once, when the type is first used. It creates the folder under the roaming
        /// application-data path if it is missing and keeps the full path.
        /// </summary>
        private static readonly string PluginsFolder = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Symerex", "Plugins", "Audio Sources")
        ).FullName;

        private int isDisposed = 0;
        private readonly AudioSourceLoader sourceLoader;

        #region Runtime Disposal

        ~AudioSourceManager() {
            this.Dispose(false);
        }

        public void Dispose() {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing) {
            // The flag lets only the first Dispose through, even if it is called again. The
            // finalizer touches no managed object, since the loader may be finalized already.
            if (disposing && Interlocked.CompareExchange(ref this.isDisposed, 1, 0) == 0) {
                try {
                    this.sourceLoader.Dispose();
                } finally {
                    GC.SuppressFinalize(this);
                }
            }
        }

        #endregion

        #region Runtime Invariants

        [ContractInvariantMethod]
        private new void ObjectInvariant() {
            // Writes the disposal flag and namespace to debug output each time the invariant is
            // checked.
            Debug.WriteLine("Source manager is disposed? {0} (type '{1}')", this.isDisposed, this.GetType().Namespace);
        }
        
        #endregion

    }

}
