using Symerex.Core;
using Symerex.Desktop.Resources.Strings;
using Symerex.Web;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SpotiFire;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Owns the open party's player and the streaming login. Opening a party always closes the
    /// previous one first, so at most one player exists at a time.
    /// </summary>
    public class MainModel : SessionModel, IDisposable
    {
        /// <summary>
        /// Guards replacing and closing the player. Close takes it again while OpenParty already
        /// holds it, which works because C# locks are re-entrant on the same thread.
        /// </summary>
        private readonly object partyLock = new object();
        private ISymerexApi _SymerexApi;
        private bool _IsPartyOpen = false;
        private LoginModel _LoginModel;
        private PlayerModel _Player;

        public ISymerexApi SymerexApi
        {
            get
            {
                Contract.Ensures(Contract.Result<ISymerexApi>() != null);
                return _SymerexApi;
            }

            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref this._SymerexApi, value);
            }
        }

        public bool IsPartyOpen
        {
            get { return _IsPartyOpen; }
            private set { SetProperty(ref this._IsPartyOpen, value); }
        }

        public LoginModel LoginModel
        {
            get
            {
                Contract.Ensures(Contract.Result<LoginModel>() != null);
                return _LoginModel;
            }

            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref this._LoginModel, value);
            }
        }

        public PlayerModel Player
        {
            get { return _Player; }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref this._Player, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainModel"/> class on the process's
        /// streaming session, waiting until that session has been created.
        /// </summary>
        public MainModel()
            : this(Spotify.Task.Result)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainModel"/> class on the given streaming
        /// session.
        /// </summary>
        /// <param name="session">The streaming session the parties are played with.</param>
        public MainModel(Session session)
            : base(session)
        {
            Contract.Requires<ArgumentNullException>(session != null);

            lock (Properties.Settings.Default)
            {
                this.SymerexApi = new SymerexApi(new Uri(Properties.Settings.Default.SymerexApiBaseUrl));
            }
            this.LoginModel = new LoginModel();
        }

        /// <summary>
        /// The API client and login model must never be null once the object is built, while the
        /// player is null whenever no party is open.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(this._SymerexApi != null);
            Contract.Invariant(this._LoginModel != null);
        }

        /// <summary>
        /// Runs only if Dispose was never called, so an abandoned model still releases its player.
        /// </summary>
        ~MainModel()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Opens a new party.
        /// </summary>
        /// <param name="party">The party that is to be opened.</param>
        /// <exception cref="ArgumentNullException">if <paramref name="party"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">if the user is not logged in to Spotify.</exception>
        public void OpenParty(Party party)
        {
            Contract.Requires<ArgumentNullException>(party != null);

            // Checked before taking the lock, so a logged-out call leaves the currently open party
            // untouched.
            if (!this.LoginModel.IsLoggedIn)
            {
                throw new InvalidOperationException("User must be logged in to Spotify to create a party. " +
                    "Call LoginModel.LoginAsync before calling this method.");
            }

            lock (this.partyLock)
            {
                // The old player must be disposed before a new one is built on the same session,
                // or two players would compete for playback.
                this.Close();

                this.Log.Info(() => $"Opening party {party.Id}.");
                this.Player = new PlayerModel(party, this.Session);

                // Saving the recent-parties list runs in the background so opening a party does
                // not wait on disk I/O. The party counts as open before the save finishes.
                Task.Run(() =>
                {
                    string prevParties;
                    lock (Properties.Settings.Default)
                    {
                        prevParties = Properties.Settings.Default.PreviousParties;
                    }

                    var parties = JsonConvert
                        .DeserializeObject<List<RestParty>>(prevParties);

                    // Keeps only the newest 75 entries before appending, so the list never grows
                    // past 76. For example, 100 stored entries drop the oldest 25, and adding this
                    // party gives 76.
                    parties = parties.Skip(Math.Max(parties.Count - 75, 0)).ToList();
                    parties.Add(party);
                    prevParties = JsonConvert.SerializeObject(parties);
                    // Settings.Default is shared with other threads, so writes and the save go
                    // under its lock.
                    lock (Properties.Settings.Default)
                    {
                        Properties.Settings.Default.PreviousParties = prevParties;
                        Properties.Settings.Default.Save();
                    }
                });

                this.Log.Info(() => $"Party {party.Id} opened.");
                // Set last, so the flag only turns on once the new player is assigned.
                this.IsPartyOpen = true;
            }
        }

        /// <summary>
        /// Opens a previously created party.
        /// </summary>
        /// <param name="partyId">The ID of the party that is to be opened.</param>
        /// <param name="adminPassword">The administration password of the party.</param>
        public Task OpenPartyAsync(string partyId, string adminPassword)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));

            return OpenPartyAsync(partyId, adminPassword, CancellationToken.None);
        }

        /// <summary>
        /// Opens a previously created party.
        /// </summary>
        /// <param name="partyId">The ID of the party that is to be opened.</param>
        /// <param name="adminPassword">The administration password of the party.</param>
        /// <param name="token">The cancellation token for the operation.</param>
        public async Task OpenPartyAsync(string partyId, string adminPassword, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));

            // Checked before the server call so a token that is already cancelled never reaches
            // the network.
            token.ThrowIfCancellationRequested();
            this.Log.Info(() => $"Loading and opening party {partyId}.");
            var party = await Party.OpenAsync(partyId, adminPassword, this.SymerexApi, token);
            // OpenParty then runs on the continuation, so the login check happens only after the
            // party has been fetched.
            this.OpenParty(party);
        }

        /// <summary>
        /// Opens a previously created party.
        /// </summary>
        /// <param name="publicPartyId">The ID of the party that is to be opened.</param>
        /// <param name="adminPassword">The administration password of the party.</param>
        public Task OpenPartyAsync(int publicPartyId, string adminPassword)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));

            return OpenPartyAsync(publicPartyId, adminPassword, CancellationToken.None);
        }

        /// <summary>
        /// Opens a previously created party.
        /// </summary>
        /// <param name="publicPartyId">The ID of the party that is to be opened.</param>
        /// <param name="adminPassword">The administration password of the party.</param>
        /// <param name="token">The cancellation token for the operation.</param>
        public async Task OpenPartyAsync(int publicPartyId, string adminPassword, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));

            // Same flow as the string-ID overload, but it looks the party up by its public numeric
            // ID.
            token.ThrowIfCancellationRequested();
            this.Log.Info(() => $"Loading and opening party {publicPartyId}.");
            var party = await Party.OpenAsync(publicPartyId, adminPassword, this.SymerexApi, token);
            this.OpenParty(party);
        }

        /// <summary>
        /// Opens a previously created party for read-only access.
        /// </summary>
        /// <param name="partyId">The ID of the party that is to be opened.</param>
        public Task OpenPartyReadOnlyAsync(string partyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            return OpenPartyReadOnlyAsync(partyId, CancellationToken.None);
        }

        /// <summary>
        /// Opens a previously created party for read-only access.
        /// </summary>
        /// <param name="partyId">The ID of the party that is to be opened.</param>
        /// <param name="token">The cancellation token for the operation.</param>
        public async Task OpenPartyReadOnlyAsync(string partyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            token.ThrowIfCancellationRequested();
            this.Log.Info(() => $"Loading and opening read-only party {partyId}.");
            var party = await Party.OpenReadOnlyAsync(partyId, this.SymerexApi, token);
            this.OpenParty(party);
        }

        /// <summary>
        /// Opens a previously created party for read-only access.
        /// </summary>
        /// <param name="publicPartyId">The ID of the party that is to be opened.</param>
        public Task OpenPartyReadOnlyAsync(int publicPartyId)
        {
            return OpenPartyReadOnlyAsync(publicPartyId, CancellationToken.None);
        }

        /// <summary>
        /// Opens a previously created party for read-only access.
        /// </summary>
        /// <param name="publicPartyId">The ID of the party that is to be opened.</param>
        /// <param name="token">The cancellation token for the operation.</param>
        public async Task OpenPartyReadOnlyAsync(int publicPartyId, CancellationToken token)
        {
            // A read-only party still goes through OpenParty, so the user must be logged in even
            // without admin rights.
            token.ThrowIfCancellationRequested();
            this.Log.Info(() => $"Loading and opening read-only party {publicPartyId}.");
            var party = await Party.OpenReadOnlyAsync(publicPartyId, this.SymerexApi, token);
            this.OpenParty(party);
        }

        /// <summary>
        /// Creates a new party in a concurrent manner.
        /// </summary>
        /// <returns>A task that completes when the party has been created on the server.</returns>
        /// <exception cref="InvalidOperationException">
        /// if the user is not logged in to Spotify.
        /// </exception>
        public Task CreatePartyAsync()
        {
            return this.CreatePartyAsync(CancellationToken.None);
        }

        /// <summary>
        /// Creates a new party in a concurrent manner.
        /// </summary>
        /// <param name="token">The cancellation token for the operation.</param>
        /// <returns>A task that completes when the party has been created on the server.</returns>
        /// <exception cref="InvalidOperationException">
        /// if the user is not logged in to Spotify.
        /// </exception>
        public async Task CreatePartyAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            this.Log.Info(() => "Creating a new party.");

            string username;
            lock (Properties.Settings.Default)
            {
                username = Properties.Settings.Default.SpotifyUsername;
            }

            // Waits for the streaming session so that the party's country and user come from the
            // signed-in account.
            var session = await Spotify.Task;
            // The token only cancels the server request. Once the party has been created, it is
            // opened regardless.
            var party = await Party.CreateAsync(new RestParty
            {
                CountryCode = session.UserCountry,
                Name = MainModelStrings.DefaultPartyName,
                SpotifyUser = session.UserName
            }, this.SymerexApi, token);
            this.OpenParty(party);
        }

        /// <summary>
        /// Closes the current party. Does nothing if no party is opened.
        /// </summary>
        public void Close()
        {
            // Uses the same lock as OpenParty, so closing cannot interleave with a player being
            // swapped in.
            lock (this.partyLock)
            {
                try
                {
                    // Swaps the field to null in one step, so the player is disposed at most once
                    // even if Close is called repeatedly.
                    var player = Interlocked.Exchange(ref this._Player, null);
                    if (player != null)
                    {
                        player.Dispose();
                        // The field was changed directly instead of through SetProperty, so
                        // bindings have to be notified by hand.
                        RaisePropertyChanged(nameof(this.Player));
                    }
                }
                finally
                {
                    // In a finally block so the party reads as closed even if disposing the player
                    // throws.
                    IsPartyOpen = false;
                }
            }
        }

        /// <summary>
        /// Disposes of unmanaged resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> if both managed and unmanaged resources are to be disposed of.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Only explicit disposal closes the player, the only resource held; the finalizer
                // touches no managed object, since the player may be finalized already.
                if (disposing)
                    this.Close();
            }
            finally
            {
                // In a finally block so the finalizer is suppressed even if Close throws.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
