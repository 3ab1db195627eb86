namespace Symerex.Desktop.Audio.Output {
    using System;
    using System.Diagnostics.Contracts;
    using System.Threading;
    using System.Threading.Tasks;

    using NAudio.Wave;

    /// <summary>
    /// Plays the PCM samples Spotify delivers on the default wave output device. The samples are
    /// buffered; the device is opened with the format of the first samples and opened again when
    /// the format changes. Play, pause and stop are remembered while no device is open.
    /// </summary>
    /// <remarks>
    /// The player calls in from the UI thread, a timer and Spotify's delivery thread, so every
    /// device call runs on one exclusive scheduler, one at a time, and is waited for. A device
    /// failure thus surfaces as an <see cref="AggregateException"/> holding NAudio's
    /// <see cref="NAudio.MmException"/>.
    /// </remarks>
    public class AudioOutputManager : IDisposable {

        private readonly TaskScheduler scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

        private BufferedWaveProvider buffer;
        private AudioFormat format;
        private int isDisposed = 0;
        private bool isPlaying = false;
        private double volume = 1.0;
        private VolumeWaveProvider16 volumeProvider;
        private WaveOutEvent waveOut;

        /// <summary>
        /// The bytes played since playback was last started from stopped; zero while no device
        /// is open.
        /// </summary>
        public long Position {
            get {
                return this.Run(() => this.waveOut != null ? this.waveOut.GetPosition() : 0);
            }
        }

        /// <summary>
        /// The output volume, from 0.0 (silent) to 1.0 (as delivered).
        /// </summary>
        public double Volume {
            get {
                Contract.Ensures(Contract.Result<double>() >= 0.0 && Contract.Result<double>() <= 1.0);
                return this.volume;
            }
            set {
                Contract.Requires<ArgumentOutOfRangeException>(value >= 0.0 && value <= 1.0);
                this.Run(() => {
                    this.volume = value;
                    if (this.volumeProvider != null) {
                        this.volumeProvider.Volume = (float)value;
                    }
                });
            }
        }

        /// <summary>
        /// Buffers as many of the given frames as fit and returns how many it took; Spotify
        /// delivers the rest again later.
        /// </summary>
        /// <param name="samples">Interleaved 16-bit PCM samples.</param>
        /// <param name="frames">The number of frames in <paramref name="samples"/>.</param>
        /// <param name="format">The format of <paramref name="samples"/>.</param>
        public int EnqueueSamples(byte[] samples, int frames, AudioFormat format) {
            Contract.Requires<ArgumentNullException>(samples != null);

            return this.Run(() => {
                if (this.waveOut == null || this.format != format) {
                    this.Open(format);
                }

                var freeFrames = (this.buffer.BufferLength - this.buffer.BufferedBytes) / format.FrameSize;
                var count = Math.Min(frames, freeFrames);
                this.buffer.AddSamples(samples, 0, count * format.FrameSize);

                return count;
            });
        }

        public AudioBufferStatistics GetAudioBufferStatistics() {
            return this.Run(() => new AudioBufferStatistics(
                this.buffer != null ? this.buffer.BufferedBytes / this.format.FrameSize : 0));
        }

        public void Pause() {
            this.Run(() => {
                this.isPlaying = false;
                this.waveOut?.Pause();
            });
        }

        public void Play() {
            this.Run(() => {
                this.isPlaying = true;
                this.waveOut?.Play();
            });
        }

        /// <summary>
        /// Stops the device, which sets <see cref="Position"/> back to zero, and throws away the
        /// buffered samples.
        /// </summary>
        public void Stop() {
            this.Run(() => {
                this.isPlaying = false;
                this.waveOut?.Stop();
                this.buffer?.ClearBuffer();
            });
        }

        public void Dispose() {
            if (Interlocked.CompareExchange(ref this.isDisposed, 1, 0) == 0) {
                this.Run(() => {
                    this.waveOut?.Dispose();
                    this.waveOut = null;
                    this.volumeProvider = null;
                    this.buffer = null;
                });
            }
        }

        /// <summary>
        /// Closes the open device, if any, and opens one for the format, playing at once if
        /// playback was asked for.
        /// </summary>
        private void Open(AudioFormat format) {
            this.waveOut?.Dispose();
            this.waveOut = null;

            this.buffer = new BufferedWaveProvider(new WaveFormat(format.SampleRate, AudioFormat.BytesPerSample * 8, format.Channels));
            this.volumeProvider = new VolumeWaveProvider16(this.buffer) { Volume = (float)this.volume };
            this.format = format;

            var output = new WaveOutEvent();
            output.Init(this.volumeProvider);
            this.waveOut = output;

            if (this.isPlaying) {
                this.waveOut.Play();
            }
        }

        private void Run(Action action) {
            Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.DenyChildAttach, this.scheduler).Wait();
        }

        private T Run<T>(Func<T> function) {
            return Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.DenyChildAttach, this.scheduler).Result;
        }

    }

}
