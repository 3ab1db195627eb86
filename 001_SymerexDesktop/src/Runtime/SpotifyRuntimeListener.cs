namespace Symerex.Desktop.Runtime {

    using System;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using Symerex.Desktop.Properties;
    using NLog;
    using SpotiFire;

    /// <summary>
    /// Creates the Spotify session at startup, so that <see cref="Spotify.Task"/> completes with
    /// it, and shuts it down at the end.
    /// </summary>
    [Export(typeof(IRuntimeListener))]
    public class SpotifyRuntimeListener : IRuntimeListener {

        private static readonly Logger Log = LogManager.GetLogger(typeof(SpotifyRuntimeListener).FullName);

        /// <summary>
        /// The cache folder used when the setting is blank.
        /// </summary>
        private static readonly string DefaultCacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Symerex", "SpotifyCache");

        public Boolean TryStartup(out Exception ex) {
            try {
                string cacheDirectory;
                lock (Settings.Default) {
                    cacheDirectory = Settings.Default.SpotifyCacheDirectory;
                }

                if (string.IsNullOrWhiteSpace(cacheDirectory))
                    cacheDirectory = DefaultCacheDirectory;

                // The setting may hold environment variables, e.g. %LOCALAPPDATA%.
                cacheDirectory = Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(cacheDirectory)).FullName;

                var assembly = Assembly.GetExecutingAssembly().GetName();

                // libspotify takes an application key; none is known, so an empty one is passed.
                // The settings share the cache folder, which libspotify allows.
                Spotify.CreateSession(new byte[0], cacheDirectory, cacheDirectory, $"{assembly.Name} {assembly.Version}")
                    .GetAwaiter().GetResult();

                ex = null;
                return true;
            } catch (Exception e) {
                Log.Error(e, "The Spotify session could not be created.");
                ex = e;
                return false;
            }
        }

        /// <summary>
        /// Shuts the session down, if one was created.
        /// </summary>
        public void Shutdown() {
            if (Spotify.Task.Status == TaskStatus.RanToCompletion)
                Spotify.Task.Result.Shutdown().Wait();
        }

    }

}
