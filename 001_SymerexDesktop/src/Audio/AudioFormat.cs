namespace Symerex.Desktop.Audio {
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// The format of interleaved 16-bit PCM audio, as Spotify delivers it: its channel count and
    /// sample rate.
    /// </summary>
    public struct AudioFormat : IEquatable<AudioFormat> {

        /// <summary>
        /// Bytes per sample of one channel.
        /// </summary>
        public const int BytesPerSample = 2;

        public AudioFormat(int channels, int sampleRate)
            : this() {
            Contract.Requires<ArgumentOutOfRangeException>(channels > 0);
            Contract.Requires<ArgumentOutOfRangeException>(sampleRate > 0);

            this.Channels = channels;
            this.SampleRate = sampleRate;
        }

        public int Channels { get; private set; }

        public int SampleRate { get; private set; }

        /// <summary>
        /// Bytes per frame, one sample of every channel; 4 for stereo.
        /// </summary>
        public int FrameSize {
            get {
                return this.Channels * BytesPerSample;
            }
        }

        public override bool Equals(object obj) {
            return obj is AudioFormat && this.Equals((AudioFormat)obj);
        }

        public bool Equals(AudioFormat other) {
            return this.Channels == other.Channels && this.SampleRate == other.SampleRate;
        }

        public override int GetHashCode() {
            unchecked {
                return (this.Channels * 486187739) + this.SampleRate;
            }
        }

        public static bool operator ==(AudioFormat left, AudioFormat right) {
            return left.Equals(right);
        }

        public static bool operator !=(AudioFormat left, AudioFormat right) {
            return !(left == right);
        }

    }

}
