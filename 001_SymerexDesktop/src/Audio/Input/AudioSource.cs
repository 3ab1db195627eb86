namespace Symerex.Desktop.Audio.Input {
    using System;
    using System.Threading;

    /// <summary>
    /// Base of the audio source plug-ins that <see cref="AudioSourceLoader"/> imports. Each
    /// plug-in exports itself as <c>[Export(typeof(AudioSource))]</c>.
    /// </summary>
    public abstract class AudioSource : IDisposable {

        private int isDisposed = 0;

        #region Runtime Disposal

        ~AudioSource() {
            this.Dispose(false);
        }

        public void Dispose() {
            // Only the first call reaches Dispose(bool).
            if (Interlocked.CompareExchange(ref this.isDisposed, 1, 0) == 0) {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing) {
        }

        #endregion

    }

}
