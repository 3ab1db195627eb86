/*
 * Presents the audio sources imported through MEF as a read-only, indexed list, creating each
 * source only when it is first read. The ImportMany attribute makes Imports the array that MEF
 * composition fills. Count reads the array length, so it creates no source. Dispose swaps in an
 * empty array and disposes only the sources already created.
 */
namespace Symerex.Desktop.Audio.Input {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Threading;
    using Symerex.Desktop.Plugin;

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
                Contract.Ensures(Contract.Result<Lazy<AudioSource, IAudioSourceMetadata>[]>() != null);
                return this._Imports;
            }
            private set {
                if (value == null) throw new ArgumentNullException("value");
                this._Imports = value;
            }
        }

        public AudioSource this[int index] {
            get {
                // Reading Value creates the source on first access; later reads of the same index
                // return that instance.
                return this.Imports[index].Value;
            }
        }

        #region IEnumerable Implementation

        public IEnumerator<AudioSource> GetEnumerator() {
            Contract.Ensures(Contract.Result<IEnumerator<AudioSource>>() != null);
            // ToList creates every source and copies them, so an enumeration in progress keeps
            // working even if Dispose swaps the array.
            return this.Imports.Select(i => i.Value).ToList().GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            Contract.Ensures(Contract.Result<System.Collections.IEnumerator>() != null);
            return this.GetEnumerator();
        }

        #endregion

        #region Runtime Disposal

        protected override void Dispose(bool disposing) {
            try {
                // The atomic swap leaves an empty array, so a second Dispose finds nothing to
                // dispose and Count becomes 0.
                var sources = Interlocked.Exchange(ref this._Imports, new Lazy<AudioSource, IAudioSourceMetadata>[] { });
                // Sources never read are skipped, because reading their Value would create them
                // just to dispose them.
                var createdSources = sources.Where(l => l.IsValueCreated);

                foreach (var source in createdSources) {
                    source.Value.Dispose();
                }
            } finally {
                // The finally block runs base disposal even if a source throws, though the
                // remaining sources are then left undisposed.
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
