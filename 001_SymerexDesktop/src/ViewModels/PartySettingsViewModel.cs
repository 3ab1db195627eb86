/*
 * Backs a settings page for the current party: editing its name, choosing a fallback playlist from
 * the user's playlists, turning history playlists on or off, and logging out. The constructor
 * records the party's current name and fallback playlist, then starts loading the starred tracks
 * and the user's playlists in the background; those results feed FallbackPlaylist, UserPlaylists
 * and the search-filtered FilteredPlaylists. SaveAsync writes the edited values to the player, the
 * stored settings and the party, while Cancel restores only the party name, because PartyName
 * writes straight into the live party as the user types.
 */
namespace Symerex.Desktop.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Symerex.Collections;
    using Symerex.Core;
    using Symerex.Desktop.Model;
    using Symerex.Web;
    using GalaSoft.MvvmLight.Threading;

    public class PartySettingsViewModel : SettingsContentViewModel
    {
        /// <summary>
        /// A nonzero value makes SaveAsync throw ObjectDisposedException.
        /// </summary>
        private int isDisposed;
        /// <summary>
        /// Values taken at construction: the name lets Cancel undo live edits, and the fallback
        /// playlist lets SaveAsync skip an upload when the choice has not changed.
        /// </summary>
        private readonly string previousPartyName;
        private readonly bool previousDoCreatePlaylistFromParty;
        private readonly Symerex.Core.Playlist previousFallbackPlaylist;
        private bool _DoLogout;
        private bool _DoCreatePlaylistFromHistory;
        private PlaylistViewModel _FallbackPlaylist;
        private string _FallbackPlaylistQuery;
        private PlayerModel _Player;
        private PlaylistViewModel _StarredTracks;
        /// <summary>
        /// Filled once from the dispatcher by LoadUserPlaylistsAsync; every change re-announces
        /// FilteredPlaylists through Playlists_CollectionChanged.
        /// </summary>
        private readonly SmartObservableCollection<PlaylistViewModel> _UserPlaylists;

        /// <summary>
        /// Starts from the party's and the player's current values; the user's playlists load in
        /// the background and the returned task is not awaited.
        /// </summary>
        public PartySettingsViewModel(PlayerModel player)
        {
            Contract.Requires<ArgumentNullException>(player != null);

            this.Player = player;
            this.previousPartyName = player.Party.Name;
            this.previousDoCreatePlaylistFromParty = player.CreatePlaylistFromParty;
            this.previousFallbackPlaylist = player.Party.FallbackPlaylist;
            this.DoCreatePlaylistFromHistory = player.CreatePlaylistFromParty;

            this._UserPlaylists = new SmartObservableCollection<PlaylistViewModel>();
            // Subscribed before loading starts so that the AddRange at the end of loading
            // refreshes the filtered view.
            this._UserPlaylists.CollectionChanged += this.Playlists_CollectionChanged;

            // Playlists arrive later, so FallbackPlaylist and StarredTracks stay null until
            // loading finishes.
            this.LoadUserPlaylistsAsync();
        }

        public bool DoLogout
        {
            get => this._DoLogout;
            set => this.SetProperty(ref this._DoLogout, value);
        }

        public bool DoCreatePlaylistFromHistory
        {
            get => this._DoCreatePlaylistFromHistory;
            set => this.SetProperty(ref this._DoCreatePlaylistFromHistory, value);
        }

        public PlaylistViewModel FallbackPlaylist
        {
            get => this._FallbackPlaylist;
            set => this.SetProperty(ref this._FallbackPlaylist, value);
        }

        public string FallbackPlaylistQuery
        {
            get => this._FallbackPlaylistQuery;
            set
            {
                this.SetProperty(ref this._FallbackPlaylistQuery, value);
                // FilteredPlaylists is computed from the query on each read and has no field of
                // its own, so bindings must be told to read it again.
                this.RaisePropertyChanged(nameof(this.FilteredPlaylists));
            }
        }

        public IEnumerable<PlaylistViewModel> FilteredPlaylists
        {
            get
            {
                Contract.Ensures(Contract.Result<IEnumerable<PlaylistViewModel>>() != null);

                // A blank or whitespace-only query shows every playlist. Otherwise the match is a
                // case-insensitive substring test on the name, so "rock" matches "Classic Rock".
                IEnumerable<PlaylistViewModel> playlists = null;

                var search = this.FallbackPlaylistQuery;
                if (!string.IsNullOrWhiteSpace(search))
                {
                    playlists = from pl in this.UserPlaylists
                                where CultureInfo.InvariantCulture.CompareInfo.IndexOf(pl.Name, search, CompareOptions.IgnoreCase) >= 0
                                select pl;
                }
                else
                {
                    playlists = this.UserPlaylists;
                }

                var starredPlaylist = this.StarredTracks;
                // Starred tracks are always listed first and are never filtered out, but they
                // appear only once their load has finished.
                return starredPlaylist == null ? playlists : new[] { starredPlaylist }.Concat(playlists);
            }
        }

        /// <summary>
        /// Nothing on this page can fail validation, so saving is never blocked here.
        /// </summary>
        public override bool IsValid => true;

        public Party Party
        {
            get
            {
                Contract.Ensures(Contract.Result<Party>() != null);
                return this.Player.Party;
            }
        }

        public string PartyName
        {
            get => this.Party.Name;
            set
            {
                // The change goes straight into the shared party object and is not staged, so only
                // Cancel can take it back.
                this.Party.Name = value;
                this.RaisePropertyChanged(nameof(this.PartyName));
            }
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(this._Player != null);
        }

        public PlayerModel Player
        {
            get
            {
                Contract.Ensures(Contract.Result<PlayerModel>() != null);
                return this._Player;
            }

            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                this.SetProperty(ref this._Player, value);
            }
        }

        public PlaylistViewModel StarredTracks
        {
            get => this._StarredTracks;
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                this.SetProperty(ref this._StarredTracks, value);
            }
        }

        public SmartObservableCollection<PlaylistViewModel> UserPlaylists
        {
            get
            {
                Contract.Ensures(Contract.Result<SmartObservableCollection<PlaylistViewModel>>() != null);
                return this._UserPlaylists;
            }
        }

        public override void Cancel()
        {
            // Logout, the history flag and the fallback playlist are only applied in SaveAsync, so
            // the name is the only value to restore.
            this.Party.Name = this.previousPartyName;
        }

        public override async Task SaveAsync(CancellationToken token)
        {
            if (this.isDisposed != 0)
            {
                throw new ObjectDisposedException(typeof(PartySettingsViewModel).FullName);
            }

            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                token.ThrowIfCancellationRequested();

                this.Log.Info("Saving party settings.");
                // The history flag is applied whether or not the party is read-only.
                this.Player.CreatePlaylistFromParty = this.DoCreatePlaylistFromHistory;

                if (this.DoLogout)
                {
                    this.Log.Info("User will be logged out.");
                    // Locking the shared settings object keeps both credential fields and the Save
                    // call together against other code that locks it.
                    lock (Symerex.Desktop.Properties.Settings.Default)
                    {
                        Symerex.Desktop.Properties.Settings.Default.SpotifyUsername = string.Empty;
                        Symerex.Desktop.Properties.Settings.Default.SpotifyLoginBlob = string.Empty;
                        Symerex.Desktop.Properties.Settings.Default.Save();
                    }
                }

                var fallbackPlaylist = (SpotiFire.Playlist)this.FallbackPlaylist;
                var party = this.Party;
                // A read-only party keeps its fallback playlist, and the playlist is loaded first
                // so that its link and tracks can be read.
                if (fallbackPlaylist != null && !party.IsReadOnly)
                {
                    await fallbackPlaylist.LoadAsync(token);
                    token.ThrowIfCancellationRequested();
                    using (var link = fallbackPlaylist.GetLink())
                    {
                        // The upload happens only for a different playlist. Links are trimmed and
                        // compared without case, so "ABC " matches a previous "abc" and nothing is
                        // sent.
                        if (link != null
                            && !link.ToString().Trim().Equals((this.previousFallbackPlaylist.Link ?? string.Empty).Trim(), StringComparison.InvariantCultureIgnoreCase)
                            && fallbackPlaylist.Tracks != null)
                        {
                            this.Log.Info(() => $"Fallback playlist will be '{fallbackPlaylist.Name}' by '{fallbackPlaylist?.Owner?.DisplayName ?? "N/A"}'.");
                            var tracks = new List<RestTrack>();
                            // All tracks load at once, and the loop below runs only after every
                            // load has finished.
                            await Task.WhenAll(from track in fallbackPlaylist.Tracks select track.LoadAsync(token));

                            foreach (var track in fallbackPlaylist.Tracks)
                            {
                                using (var trackLink = track.GetLink())
                                {
                                    var id = LinkBuilder.LinkToId(trackLink.ToString());
                                    // A track is kept only if its id contains a run of 22 letters
                                    // or digits; any other track is left out of the saved list.
                                    if (Regex.IsMatch(id, @"[0-9a-zA-Z]{22}", RegexOptions.Compiled))
                                    {
                                        tracks.Add(new RestTrack { Name = track.Name, SpotifyId = id });
                                    }
                                }
                            }

                            var fallback = new RestPlaylist
                            {
                                Link = link.ToString().Trim(),
                                Name = string.IsNullOrWhiteSpace(fallbackPlaylist.Name)
                                                    ? "Starred"
                                                    : fallbackPlaylist.Name,
                                Owner = fallbackPlaylist.Owner == null
                                                    ? "N/A"
                                                    : fallbackPlaylist.Owner.DisplayName,
                                Tracks = tracks
                            };

                            token.ThrowIfCancellationRequested();
                            // The new playlist is only set on the party object here; the Update
                            // call below is what sends it.
                            party.FallbackPlaylist = new Symerex.Core.Playlist(party.Id, fallback);
                        }
                    }
                }

                // The party is updated even when the fallback playlist did not change, so a
                // renamed party is still saved.
                if (!party.IsReadOnly)
                {
                    await party.Update(token);
                    this.Log.Info(() => "Party settings saved.");
                }
            }
        }

        private async Task LoadUserPlaylistsAsync()
        {
            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                this.Log.Debug(() => "Loading the users starred tracks.");
                // Starred tracks load first and are published at once, so they show up before the
                // slower playlist container finishes.
                var starred = await this.Player.Session.Starred.LoadAsync();
                var starredPlaylist = new PlaylistViewModel(starred);
                this.StarredTracks = starredPlaylist;

                this.Log.Debug(() => "Loading fallback playlists.");
                var playlistContainer = await this.Player.Session.PlaylistContainer.LoadAsync();
                var playlists = new List<SpotiFire.Playlist>(playlistContainer.Playlists.Count);

                // Playlists that are null or have a blank name are skipped before any loading.
                var relevantPlaylists = from p in playlistContainer.Playlists
                                        where p != null
                                        where !string.IsNullOrWhiteSpace(p.Name)
                                        select p;

                // Each playlist is awaited in turn, one after another. FallbackPlaylistSelector
                // needs loaded playlists, so this loop must finish before the selection below.
                foreach (var p in relevantPlaylists)
                {
                    var loadedPlaylist = await p.LoadAsync();
                    playlists.Add(loadedPlaylist);
                }

                this.Log.Debug(() => $"{playlists.Count} fallback playlists found.");
                // Playlists are sorted by name before wrapping, so the picker and its search
                // results stay in alphabetical order.
                var userPlaylists = playlists.OrderBy(p => p.Name).Select(p => new PlaylistViewModel(p)).ToList();

                this.Log.Trace(() => "These are: " + string.Join(", ", userPlaylists.Select(p => p.Name + "/" + p.Username)));

                // The collection and selection are changed on the UI dispatcher because the
                // loading above runs in the background context.
                await DispatcherHelper.RunAsync(() =>
                {
                    // Preselects the first playlist whose link matches the party's current
                    // fallback link; if none matches, the selection stays null.
                    this.FallbackPlaylist = userPlaylists.FirstOrDefault(this.FallbackPlaylistSelector);
                    // AddRange raises one CollectionChanged event, which refreshes
                    // FilteredPlaylists once for the whole batch.
                    lock (this.UserPlaylists)
                    {
                        this.UserPlaylists.AddRange(userPlaylists);
                    }
                });
            }
        }

        private bool FallbackPlaylistSelector(PlaylistViewModel p)
        {
            Contract.Requires<ArgumentNullException>(p != null);
            return this.FallbackPlaylistSelector(p.Playlist);
        }

        [System.Security.SecurityCritical]
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private bool FallbackPlaylistSelector(SpotiFire.Playlist p)
        {
            Contract.Requires<ArgumentNullException>(p != null);
            Contract.Requires<ArgumentException>(p.IsLoaded);

            bool ret;

            try
            {
                using (var link = p.GetLink())
                {
                    ret = link
                        .ToString()
                        .Trim()
                        .Equals((this.Party.FallbackPlaylist.Link ?? string.Empty).Trim(), StringComparison.InvariantCultureIgnoreCase);
                }
            }
            catch (AccessViolationException)
            {
                ret = false;
            }

            return ret;
        }

        private void Playlists_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the source collection may change the filtered result, so bindings are
            // told to read it again.
            this.RaisePropertyChanged(nameof(this.FilteredPlaylists));
        }
    }
}
