/*
 * Wraps a SpotiFire Playlist for display, exposing its name, track count, owner's display name and
 * a total duration. The constructor stores the playlist and sums its track durations once. The
 * other getters read through to the playlist on each access. An implicit conversion turns the view
 * model back into the playlist.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using GalaSoft.MvvmLight.CommandWpf;
using SpotiFire;

namespace Symerex.Desktop.ViewModels {
    public class PlaylistViewModel : BaseViewModel {
        private Playlist _Playlist;
        private TimeSpan _TotalDuration;

        /// <summary>
        /// The total duration is summed once from the playlist's tracks as they are now.
        /// </summary>
        public PlaylistViewModel(Playlist playlist) {
            Contract.Requires<ArgumentNullException>(playlist != null);

            Playlist = playlist;
            var totalDuration = TimeSpan.Zero;
            foreach (var track in playlist.Tracks) {
                totalDuration += track.Duration;
            }
            // This is stored as a snapshot, while TrackCount reads the live count, so after the
            // track list changes the two can disagree.
            TotalDuration = totalDuration;
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(_Playlist != null);
        }

        public override string Name {
            get {
                var name = Playlist.Name;
                // A null, empty or whitespace-only playlist name is shown as "Starred"; any other
                // name is returned as is.
                return string.IsNullOrWhiteSpace(name) ? "Starred" : name;
            }
            set {
                // Name is read-only here: every set throws, whatever the value.
                throw new NotSupportedException($"Setting the name on a {GetType().Name} is not supported.");
            }
        }

        public Playlist Playlist {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<Playlist>() != null);
                return _Playlist;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _Playlist, value);
            }
        }

        [Pure]
        public int TrackCount {
            get {
                Contract.Assume(Playlist.Tracks != null);
                return Playlist.Tracks.Count;
            }
        }

        public TimeSpan TotalDuration {
            [Pure]
            get {
                return _TotalDuration;
            }
            private set {
                SetProperty(ref _TotalDuration, value);
            }
        }

        public string Username {
            [Pure]
            get {
                Contract.Assume(Playlist.Owner != null);
                return Playlist.Owner.DisplayName;
            }
        }

        [Pure]
        public static implicit operator Playlist(PlaylistViewModel playlist) {
            // A null view model converts to null rather than throwing.
            return playlist?.Playlist;
        }
    }
}
