namespace Symerex.Desktop.Audio.Input {

    /// <summary>
    /// The export metadata of an <see cref="AudioSource"/> plug-in, read by MEF without creating
    /// the plug-in.
    /// </summary>
    public interface IAudioSourceMetadata {
    }

}
