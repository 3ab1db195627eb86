using System.Configuration;

namespace Symerex.Desktop.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the .NET settings provider. <see cref="Default"/> is
    /// shared by all threads; callers lock it around reads, writes and <c>Save</c>.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The party server's API root that every party call goes to. Set in the program's
        /// .exe.config.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://party-host.example/api/")]
        public string SymerexApiBaseUrl
        {
            get { return (string)this[nameof(SymerexApiBaseUrl)]; }
        }

        /// <summary>
        /// The parties opened before, as a JSON array of parties.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("[]")]
        public string PreviousParties
        {
            get { return (string)this[nameof(PreviousParties)]; }
            set { this[nameof(PreviousParties)] = value; }
        }

        /// <summary>
        /// The remembered Spotify user name; blank if none.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SpotifyUsername
        {
            get { return (string)this[nameof(SpotifyUsername)]; }
            set { this[nameof(SpotifyUsername)] = value; }
        }

        /// <summary>
        /// The remembered Spotify login blob, used instead of the password; blank if none.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SpotifyLoginBlob
        {
            get { return (string)this[nameof(SpotifyLoginBlob)]; }
            set { this[nameof(SpotifyLoginBlob)] = value; }
        }

        /// <summary>
        /// The folder of Spotify's music cache. Environment variables in it are expanded.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"%LOCALAPPDATA%\Symerex\SpotifyCache")]
        public string SpotifyCacheDirectory
        {
            get { return (string)this[nameof(SpotifyCacheDirectory)]; }
            set { this[nameof(SpotifyCacheDirectory)] = value; }
        }

        /// <summary>
        /// Whether the player's controls fade out while the mouse is not over them.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool DoFadeOutControlsOnMouseOver
        {
            get { return (bool)this[nameof(DoFadeOutControlsOnMouseOver)]; }
            set { this[nameof(DoFadeOutControlsOnMouseOver)] = value; }
        }
    }
}
