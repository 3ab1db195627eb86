/*
 * View-side model of one track that extends a core track with its album, artist, owning player,
 * live play progress and a remove command. The constructor starts an asynchronous load of the
 * duration, and its continuation stores a zero-played TrackProgress. Until that load finishes,
 * PlayProgress is the default value and Duration reads as zero. UpdatePlayProgress then replaces
 * the progress from the elapsed time, and each change also announces PlayProgressPercentage.
 */
using System;
using System.Diagnostics.Contracts;

using GalaSoft.MvvmLight.CommandWpf;

using SpotiFire;

namespace Symerex.Desktop.Model
{
    public class TrackModel :
        Symerex.Core.Track
    {
        AlbumModel _Album;
        ArtistModel _Artist;

        public AlbumModel Album
        {
            get
            {
                Contract.Ensures(Contract.Result<AlbumModel>() != null);

                return _Album;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                SetProperty(ref _Album, value);
            }
        }

        public ArtistModel Artist
        {
            get
            {
                Contract.Ensures(Contract.Result<ArtistModel>() != null);

                return _Artist;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                SetProperty(ref _Artist, value);
            }
        }

        /// <summary>
        /// Read from PlayProgress, so it is zero until the duration load has completed.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                return PlayProgress.TotalTime;
            }

        }

        public bool IsCurrent
        {
            get
            {
                return (Core.Track)Player.Current == this;
            }
        }

        bool _IsPlaying;

        public bool IsPlaying
        {
            get
            {
                return _IsPlaying;
            }
            set
            {
                SetProperty(ref _IsPlaying, value);
            }
        }

        TrackProgress _PlayProgress;

        public TrackProgress PlayProgress
        {
            get
            {
                return _PlayProgress;
            }

            private set
            {
                SetProperty(ref _PlayProgress, value);
                // PlayProgressPercentage is derived from PlayProgress, so its change is raised by
                // hand here.
                RaisePropertyChanged("PlayProgressPercentage");
            }
        }

        public double PlayProgressPercentage
        {
            get
            {
                return PlayProgress.Percentage;
            }
        }

        PlayerModel _Player;

        public PlayerModel Player
        {
            get
            {
                Contract.Ensures(Contract.Result<PlayerModel>() != null);

                return _Player;
            }

            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                SetProperty(ref _Player, value);
            }
        }

        /// <summary>
        /// Wraps the given core track for the given player and starts loading its album, artist
        /// and duration.
        /// </summary>
        public TrackModel(PlayerModel player, Symerex.Core.Track track)
            : base(track)
        {
            Contract.Requires<ArgumentNullException>(player != null);
            Contract.Requires<ArgumentNullException>(track != null);

            Player = player;
            // The album and artist models are both built from the session and this track's
            // SpotifyId.
            Album = new AlbumModel(player.Session, SpotifyId);
            Artist = new ArtistModel(player.Session, SpotifyId);
            // The command is enabled only while the player is not read-only.
            RemoveCommand = new RelayCommand(RemoveTrackFromPlayer, ThePlayerIsNotReadOnly);

            // Not awaited: the constructor returns at once, and the continuation sets PlayProgress
            // when the load ends.
            LoadDurationAsync(player.Session, SpotifyLink).ContinueWith(GetTrackDurationFromTask);
        }

        public override int GetHashCode()
        {
            // Combines the base hash with the album, artist, duration, playing flag and progress,
            // multiplying by the same constant at each step.
            var hashCode = unchecked(29 * 486187739);

            // Base
            hashCode += base.GetHashCode();

            // Fields
            hashCode = hashCode * 486187739 + Album.GetHashCode();
            hashCode = hashCode * 486187739 + Artist.GetHashCode();
            hashCode = hashCode * 486187739 + Duration.GetHashCode();
            hashCode = hashCode * 486187739 + IsPlaying.GetHashCode();
            hashCode = hashCode * 486187739 + PlayProgress.GetHashCode();

            return hashCode;
        }

        public async System.Threading.Tasks.Task PrefetchAsync()
        {
            try
            {
                // The link and the loaded track are both disposed once the session has been given
                // the prefetch request. ConfigureAwait(false) means that request may run on a
                // thread-pool thread rather than the caller's context.
                using (var spotifyLink = Player.Session.ParseLink(SpotifyLink))
                using (var track = await spotifyLink.AsTrack().LoadAsync().ConfigureAwait(false))
                {
                    Player.Session.PlayerPrefetch(track);
                }
            }
            // SpotiFire bug
            catch (AccessViolationException) { }
        }

        public TrackProgress UpdatePlayProgress(TimeSpan timePlayed)
        {
            // Negative times are rejected. The total comes from Duration: for example, 1:30 played
            // of a 3:00 track gives Percentage 0.5. Before the duration has loaded, the total is
            // zero and Percentage is 0.
            Contract.Requires<ArgumentOutOfRangeException>(timePlayed >= TimeSpan.Zero);

            var result = new TrackProgress(timePlayed, Duration);
            PlayProgress = result;

            return result;
        }

        static async System.Threading.Tasks.Task<TrackProgress> LoadDurationAsync
        (
            Session session,
            string spotifyLink
        )
        {
            // Static, so it touches no instance state; the result carries zero time played and the
            // loaded track's full duration.
            Contract.Requires<ArgumentNullException>(session != null);
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyLink));

            using (var link = session.ParseLink(spotifyLink))
            using (var track = await link.AsTrack().LoadAsync().ConfigureAwait(false))
            {
                return new TrackProgress(TimeSpan.Zero, track.Duration);
            }
        }

        RelayCommand _RemoveCommand;

        public RelayCommand RemoveCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);

                return _RemoveCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                SetProperty(ref _RemoveCommand, value);
            }
        }

        RelayCommand _RemoveAndAddToBlacklistCommand;

        public RelayCommand RemoveAndAddToBlacklistCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);

                return _RemoveAndAddToBlacklistCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                SetProperty(ref _RemoveAndAddToBlacklistCommand, value);
            }
        }

        /// <summary>
        /// The command cannot await an async void method, so any failure of the removal is caught
        /// here and sent twice: once as an error-level user notice with the exception's text, and
        /// once as an ErrorMessage carrying the exception.
        /// </summary>
        async void RemoveTrackFromPlayer()
        {
            try
            {
                await Player.RemoveAsync(this);
            }
            catch (Exception ex)
            {
                BaseModel.DefaultMessenger.Send
                (
                    new Messaging.ShowUserMessageMessage(ex)
                );

                BaseModel.DefaultMessenger.Send(new Messaging.ErrorMessage(ex));
            }
        }

        bool ThePlayerIsNotReadOnly()
        {
            return !Player.IsReadOnly;
        }

        /// <summary>
        /// Runs as the ContinueWith callback. If the load faulted, Result throws an
        /// AggregateException, this continuation faults in turn, and PlayProgress keeps whatever
        /// value it had.
        /// </summary>
        TrackProgress GetTrackDurationFromTask(System.Threading.Tasks.Task<TrackProgress> task)
        {
            return PlayProgress = task.Result;
        }


        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            // The constructor assigns the album, artist and player before it returns, and their
            // setters refuse null, so these conditions hold from then on.
            Contract.Invariant(_Album != null);
            Contract.Invariant(_Artist != null);
            Contract.Invariant(_Player != null);
        }
    }
}
