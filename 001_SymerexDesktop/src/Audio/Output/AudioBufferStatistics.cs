namespace Symerex.Desktop.Audio.Output {

    /// <summary>
    /// How much audio the output holds that has not been played yet.
    /// </summary>
    public struct AudioBufferStatistics {

        public AudioBufferStatistics(long sampleCount)
            : this() {
            this.SampleCount = sampleCount;
        }

        /// <summary>
        /// The buffered frames (one sample of every channel each), as libspotify counts samples.
        /// </summary>
        public long SampleCount { get; private set; }

    }

}
