// Stand-in for SpotiFire/libspotify (Spotify's sign-in and streaming service, which can't be had).
// It delivers no music: the session signs users in locally, the player only records its state,
// and no event of the session is ever raised.

using System;
using System.Globalization;
using System.Security.Cryptography;

namespace SpotiFire
{
    /// <summary>
    /// Creates the one session of the process and hands it out.
    /// </summary>
    public static class Spotify
    {
        static readonly object gate = new object();

        static readonly System.Threading.Tasks.TaskCompletionSource<Session> session =
            new System.Threading.Tasks.TaskCompletionSource<Session>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completes with the session once <see cref="CreateSession"/> has created it.
        /// </summary>
        public static System.Threading.Tasks.Task<Session> Task => session.Task;

        /// <summary>
        /// Creates the session and completes <see cref="Task"/> with it. Only one session can be
        /// created per process. The key and locations are not checked or written to.
        /// </summary>
        public static System.Threading.Tasks.Task<Session> CreateSession(
            byte[] applicationKey, string cacheLocation, string settingsLocation, string userAgent)
        {
            if (applicationKey == null)
                throw new ArgumentNullException(nameof(applicationKey));

            lock (gate)
            {
                if (session.Task.IsCompleted)
                    throw new InvalidOperationException("A Spotify session has already been created in this process.");

                session.SetResult(new Session());
            }

            return session.Task;
        }
    }

    public enum ConnectionState
    {
        LoggedOut,
        LoggedIn,
    }

    /// <summary>
    /// A Spotify session. Signing in accepts any non-blank user name with a non-blank password or
    /// a non-blank saved login blob; nothing is sent anywhere.
    /// </summary>
    public sealed class Session : IDisposable
    {
        readonly object gate = new object();

        bool isShutDown;
        string loadedTrackId;
        bool isPlaying;

        internal Session()
        {
        }

        // The stand-in never raises these: it has no log, no audio, no play token and no stream.
#pragma warning disable CS0067
        public event EventHandler<AudioBufferStatsEventArgs> GetAudioBufferStats;
        public event EventHandler<SessionEventArgs> LogMessage;
        public event EventHandler<MusicDeliveryEventArgs> MusicDelivered;
        public event EventHandler<SessionEventArgs> PlayTokenLost;
        public event EventHandler<SessionEventArgs> StreamingError;
#pragma warning restore CS0067

        public ConnectionState ConnectionState { get; private set; } = ConnectionState.LoggedOut;

        /// <summary>The signed-in user's name; null while logged out.</summary>
        public string UserName { get; private set; }

        /// <summary>
        /// The signed-in user's two-letter country code; null while logged out. Without an
        /// account to read it from, the stand-in takes the computer's region.
        /// </summary>
        public string UserCountry { get; private set; }

        /// <summary>
        /// After a sign-in, a Base64 blob of random bytes (no secret) that can be remembered and
        /// passed to <see cref="Login"/> instead of the password; null while logged out.
        /// </summary>
        public string LoginBlob { get; private set; }

        /// <summary>The signed-in user's starred tracks (empty); null while logged out.</summary>
        public Playlist Starred { get; private set; }

        /// <summary>The signed-in user's playlists (none at first); null while logged out.</summary>
        public PlaylistContainer PlaylistContainer { get; private set; }

        /// <summary>
        /// Signs in at once. The task faults with a <see cref="LoginException"/>
        /// (<see cref="Error.BADUSERNAMEORPASSWORD"/>) unless the user name is not blank and
        /// either the password or the blob is not blank.
        /// </summary>
        public System.Threading.Tasks.Task Login(string userName, string password, bool remember, string blob = null)
        {
            lock (gate)
            {
                if (isShutDown)
                    return System.Threading.Tasks.Task.FromException(new ObjectDisposedException(nameof(Session)));

                if (string.IsNullOrWhiteSpace(userName)
                    || (string.IsNullOrWhiteSpace(password) && string.IsNullOrWhiteSpace(blob)))
                {
                    return System.Threading.Tasks.Task.FromException(new LoginException(Error.BADUSERNAMEORPASSWORD));
                }

                var blobBytes = new byte[16];
                using (var random = new RNGCryptoServiceProvider())
                {
                    random.GetBytes(blobBytes);
                }

                var owner = new User(userName);
                UserName = userName;
                UserCountry = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                LoginBlob = Convert.ToBase64String(blobBytes);
                Starred = new Playlist(string.Empty, owner, $"spotify:user:{userName}:starred");
                PlaylistContainer = new PlaylistContainer(owner);
                ConnectionState = ConnectionState.LoggedIn;
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>Logs out at once and stops the player.</summary>
        public System.Threading.Tasks.Task Logout()
        {
            lock (gate)
            {
                loadedTrackId = null;
                isPlaying = false;
                UserName = null;
                UserCountry = null;
                LoginBlob = null;
                Starred = null;
                PlaylistContainer = null;
                ConnectionState = ConnectionState.LoggedOut;
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>Logs out and ends the session; it cannot sign in again.</summary>
        public System.Threading.Tasks.Task Shutdown()
        {
            lock (gate)
            {
                isShutDown = true;
            }

            return Logout();
        }

        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>Records the track as loaded; no audio will follow.</summary>
        public void PlayerLoad(Track track)
        {
            if (track == null)
                throw new ArgumentNullException(nameof(track));

            lock (gate)
            {
                loadedTrackId = track.Id;
                isPlaying = false;
            }
        }

        /// <summary>Records the player as playing if a track is loaded; no audio is delivered.</summary>
        public void PlayerPlay()
        {
            lock (gate)
            {
                isPlaying = loadedTrackId != null;
            }
        }

        public void PlayerPause()
        {
            lock (gate)
            {
                isPlaying = false;
            }
        }

        public void PlayerUnload()
        {
            lock (gate)
            {
                loadedTrackId = null;
                isPlaying = false;
            }
        }

        /// <summary>Does nothing: there is nothing to fetch ahead.</summary>
        public void PlayerPrefetch(Track track)
        {
            if (track == null)
                throw new ArgumentNullException(nameof(track));
        }
    }

    public class SessionEventArgs : EventArgs
    {
        internal SessionEventArgs(Error error, string message)
        {
            Error = error;
            Message = message;
        }

        public Error Error { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Asks the handler how much audio is buffered.
    /// </summary>
    public class AudioBufferStatsEventArgs : EventArgs
    {
        internal AudioBufferStatsEventArgs()
        {
        }

        public int Samples { get; set; }

        public int Stutters { get; set; }
    }

    /// <summary>
    /// A block of 16-bit PCM audio; the handler sets how many frames it took.
    /// </summary>
    public class MusicDeliveryEventArgs : EventArgs
    {
        internal MusicDeliveryEventArgs(byte[] samples, int frames, int channels, int rate)
        {
            Samples = samples;
            Frames = frames;
            Channels = channels;
            Rate = rate;
        }

        public byte[] Samples { get; }

        public int Frames { get; }

        public int Channels { get; }

        public int Rate { get; }

        public int ConsumedFrames { get; set; }
    }
}
