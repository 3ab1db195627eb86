namespace Symerex.Desktop.Audio.Input {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Threading;
    using Symerex.Desktop.Plugin;

    /// <summary>
    /// Exposes the MEF-imported audio sources as a read-only list. Each source is created only when
    /// its Lazy value is first read.
    /// </summary>
    public class AudioSourceLoader : PluginManager, IReadOnlyList<AudioSource> {

        private Lazy<AudioSource, IAudioSourceMetadata>[] _Imports;

        public int Count {
            get {
                return this.Imports.Length;
            }
        }

        [ImportMany(typeof(AudioSource))]
        protected Lazy<AudioSource, IAudioSourceMetadata>[] Imports {
            get {
                var _ = this._Imports;
                Contract.Ensures(_ != null);
                return _;
            }
            private set {
                if (value == null) throw new ArgumentNullException("value");
                this._Imports = value;
            }
        }

        public AudioSource this[int index] {
            get {
                // Reading Value creates the plugin the first time this index is used.
                var _ = this.Imports[index].Value;
                return _;
            }
        }

        #region IEnumerable Implementation

        public IEnumerator<AudioSource> GetEnumerator() {
            var importObjects = this.Imports.Select(i => i.Value);
            // ToList creates every source up front, so the enumerator is not tied to the array
            // that Dispose swaps out.
            var sources = importObjects.ToList();
            IEnumerator<AudioSource> _ = sources.GetEnumerator();

            Contract.Ensures(_ != null);
            return _;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            var _ = this.GetEnumerator();

            Contract.Ensures(_ != null);
            return _;
        }

        #endregion

        #region Runtime Diposal

        protected override void Dispose(bool disposing) {
            try {
                // The atomic swap to an empty array makes Count read zero afterwards, and a second
                // Dispose finds nothing to release.
                var sources = Interlocked.Exchange(ref this._Imports, new Lazy<AudioSource, IAudioSourceMetadata>[] { });
                // Only sources already created are disposed. Reading Value here would create
                // plugins just to dispose them.
                var valueSources = sources.Where(l => l.IsValueCreated);

                foreach (var s in valueSources) {
                    s.Value.Dispose();
                }
            } finally {
                // Base disposal still runs if a source's Dispose throws.
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Runtime Invariants

        [ContractInvariantMethod]
        private void ObjectInvariant() {
        }
        
        #endregion

    }

}
