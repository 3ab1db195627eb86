using System.Threading.Tasks;
using Symerex.Desktop.Properties;
using SpotiFire;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Signs the user in to Spotify on the program's session, which it waits for.
    /// </summary>
    public class LoginModel : BaseModel
    {
        private bool _IsLoggedIn = false;
        private string _Username;

        public bool IsLoggedIn
        {
            get { return _IsLoggedIn; }
            private set { SetProperty(ref this._IsLoggedIn, value); }
        }

        public string Username
        {
            get { return _Username; }
            set { SetProperty(ref this._Username, value); }
        }

        /// <summary>
        /// Signs in as <see cref="Username"/>.
        /// </summary>
        /// <param name="password">The password, or null if a login blob is given.</param>
        /// <param name="blob">A remembered login blob, or null if a password is given.</param>
        /// <param name="remember">Whether the user name and login blob are remembered for the next start.</param>
        public Task LoginAsync(string password, string blob, bool remember)
        {
            return this.LoginAsync(this.Username, password, blob, remember);
        }

        /// <summary>
        /// Signs in as the given user. A refused sign-in faults the task with a
        /// <see cref="LoginException"/>.
        /// </summary>
        /// <param name="username">The Spotify user name.</param>
        /// <param name="password">The password, or null if a login blob is given.</param>
        /// <param name="blob">A remembered login blob, or null if a password is given.</param>
        /// <param name="remember">Whether the user name and login blob are remembered for the next start.</param>
        public async Task LoginAsync(string username, string password, string blob, bool remember)
        {
            var session = await Spotify.Task;
            await session.Login(username, password, remember, blob);

            this.Username = session.UserName;
            this.IsLoggedIn = session.ConnectionState == ConnectionState.LoggedIn;

            if (remember)
            {
                // Settings.Default is shared with other threads, so writes and the save go under
                // its lock.
                lock (Settings.Default)
                {
                    Settings.Default.SpotifyUsername = session.UserName;
                    Settings.Default.SpotifyLoginBlob = session.LoginBlob;
                    Settings.Default.Save();
                }
            }
        }
    }
}
