/*
 * Holds one queued track as a bindable object, built either from a RestTrack received from the web
 * layer or copied from another Track, and it converts back to RestTrack implicitly. All setters
 * are private and go through SetProperty, so values are only written during construction.
 * Contracts keep the name non-blank, the Spotify id non-blank and free of colons, and votes
 * non-negative. There are two kinds of equality: Equals, == and GetHashCode compare all six
 * values, while EqualsOnSpotify compares only the Spotify id.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using Symerex.Web;

namespace Symerex.Core {
    /// <summary>
    ///     Track containing information about the name and votes.
    /// </summary>
    public class Track : ObservableObject, ICloneable, IEquatable<Track> {
        /// <summary>
        /// Backing fields, written only through the private setters below, so each write passes the
        /// contracts and raises change notification.
        /// </summary>
        DateTime _DateAdded;
        DateTime _DatePlayed;
        bool _IsFromFallbackPlaylist;
        string _SpotifyId;
        string _TrackName;
        int _Votes;

        /// <summary>
        /// Missing dates become default(DateTime), that is DateTime.MinValue. The Spotify id is
        /// passed through LinkBuilder.LinkToId, and that result must satisfy the setter's contract
        /// of being non-blank with no colon.
        /// </summary>
        public Track(RestTrack restTrack) {
            Contract.Requires<ArgumentNullException>(restTrack != null);

            DateAdded = restTrack.DateAdded ?? default(DateTime);
            DatePlayed = restTrack.DatePlayed ?? default(DateTime);
            IsFromFallbackPlaylist = restTrack.IsFromFallbackPlaylist;
            SpotifyId = LinkBuilder.LinkToId(restTrack.SpotifyId);
            TrackName = restTrack.Name;
            Votes = restTrack.Votes;
        }

        /// <summary>
        /// Copies through the setters, so the contracts are checked again on the copy; Clone relies
        /// on this constructor.
        /// </summary>
        public Track(Track track) {
            Contract.Requires<ArgumentNullException>(track != null);

            DateAdded = track.DateAdded;
            DatePlayed = track.DatePlayed;
            IsFromFallbackPlaylist = track.IsFromFallbackPlaylist;
            SpotifyId = track.SpotifyId;
            TrackName = track.TrackName;
            Votes = track.Votes;
        }

        /// <summary>
        ///     Date the track got added to the queue.
        /// </summary>
        public DateTime DateAdded {
            get { return _DateAdded; }
            private set { SetProperty(ref _DateAdded, value); }
        }

        /// <summary>
        ///     Date the track got played.
        /// </summary>
        public DateTime DatePlayed {
            get { return _DatePlayed; }
            private set { SetProperty(ref _DatePlayed, value); }
        }

        /// <summary>
        ///     Flag indicating whether this track was added from the fallback
        ///     playlist.
        /// </summary>
        public bool IsFromFallbackPlaylist {
            get { return _IsFromFallbackPlaylist; }
            private set { SetProperty(ref _IsFromFallbackPlaylist, value); }
        }

        /// <summary>
        /// Reads TrackName, so code that uses the base member sees the track name. Setting it
        /// always throws, which leaves construction as the only way to set a name.
        /// </summary>
        public override string Name {
            get { return TrackName; }
            set { throw new NotSupportedException("Setting the name on a track is not supported."); }
        }

        /// <summary>
        ///     SpotifyId of the track.
        /// </summary>
        /// <remarks>
        ///     Spotify generally refers to the canonical ID of a track as
        ///     <i>URI</i>.
        /// </remarks>
        public string SpotifyId {
            get {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));
                Contract.Ensures(!Contract.Result<string>().Contains(':'));
                return _SpotifyId;
            }
            // SpotifyLink is derived from this value and has no field of its own, so its change
            // notification is raised here as well.
            private set {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                Contract.Requires<ArgumentException>(!value.Contains(':'));

                SetProperty(ref _SpotifyId, value);
                RaisePropertyChanged("SpotifyLink");
            }
        }

        public string SpotifyLink {
            get { return LinkBuilder.TrackIdToLink(SpotifyId); }
        }

        /// <summary>
        ///     Name of the track.
        /// </summary>
        public string TrackName {
            get {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));
                return _TrackName;
            }
            // Name returns this value, so a change is also announced under Name.
            private set {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                SetProperty(ref _TrackName, value);
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        ///     Amount of votes.
        /// </summary>
        public int Votes {
            get {
                Contract.Ensures(Contract.Result<int>() >= 0);
                return _Votes;
            }
            // Negative counts are rejected, which keeps the stored vote count at zero or above.
            private set {
                Contract.Requires<ArgumentOutOfRangeException>(value >= 0);
                SetProperty(ref _Votes, value);
            }
        }

        /// <summary>
        ///     Clones the track.
        /// </summary>
        public object Clone() {
            Contract.Ensures(Contract.Result<object>() != null);
            return new Track(this);
        }

        /// <summary>
        ///     See <see cref="Equals(Track)" />
        /// </summary>
        public override bool Equals(object obj) {
            return Equals(obj as Track);
        }

        /// <summary>
        ///     True, if both tracks refer to the same track.
        /// </summary>
        public bool Equals(Track other) {
            if (other == null)
                return false;
            if (ReferenceEquals(other, this))
                return true;

            return SpotifyId == other.SpotifyId && DateAdded == other.DateAdded &&
                   DatePlayed == other.DatePlayed &&
                   IsFromFallbackPlaylist == other.IsFromFallbackPlaylist &&
                   TrackName == other.TrackName &&
                   Votes == other.Votes;
        }

        /// <summary>
        ///     True, if both tracks refer to the same Spotify track,
        /// </summary>
        public bool EqualsOnSpotify(RestTrack other) {
            if (other == null) return false;

            return SpotifyId == other.SpotifyId;
        }


        /// <summary>
        ///     True, if both tracks refer to the same Spotify track,
        /// </summary>
        public bool EqualsOnSpotify(Track other) {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;

            return SpotifyId == other.SpotifyId;
        }

        /// <summary>
        ///     Generated hash code.
        /// </summary>
        public override int GetHashCode() {
            return unchecked((((((29*486187739 + DateAdded.GetHashCode())*486187739 +
                    DatePlayed.GetHashCode())*486187739 +
                   IsFromFallbackPlaylist.GetHashCode())*486187739 +
                   SpotifyId.GetHashCode())*486187739 +
                   TrackName.GetHashCode())*486187739 +
                   Votes.GetHashCode());
        }

        /// <summary>
        ///     Human readable form of this track.
        /// </summary>
        public override string ToString() {
            Contract.Ensures(Contract.Result<string>() != null);
            return Name;
        }

        /// <summary>
        /// ReferenceEquals is used instead of == so that this operator does not call itself. Two
        /// nulls are equal, exactly one null is unequal, and otherwise Equals(Track) decides.
        /// </summary>
        public static bool operator ==(Track left, Track right) {
            if (ReferenceEquals(left, right))
                return true;

            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
                return false;

            return left.Equals(right);
        }

        public static bool operator !=(Track left, Track right) {
            return !(left == right);
        }

        /// <summary>
        /// Null converts to null instead of reaching the constructor, whose contract rejects null.
        /// </summary>
        public static implicit operator Track(RestTrack restTrack) {
            if (restTrack == null)
                return null;

            return new Track(restTrack);
        }

        /// <summary>
        /// Copies all six values into a new RestTrack, with Name taken from TrackName; a null track
        /// gives null.
        /// </summary>
        public static implicit operator RestTrack(Track track) {
            Contract.Ensures(Contract.Result<RestTrack>() == null ||
                             Contract.Result<RestTrack>().DateAdded ==
                             track.DateAdded &&
                             Contract.Result<RestTrack>().DatePlayed ==
                             track.DatePlayed &&
                             Contract.Result<RestTrack>().IsFromFallbackPlaylist ==
                             track.IsFromFallbackPlaylist &&
                             Contract.Result<RestTrack>().Name == track.Name &&
                             Contract.Result<RestTrack>().SpotifyId == track.SpotifyId &&
                             Contract.Result<RestTrack>().Votes == track.Votes);

            return track == null
                ? null
                : new RestTrack {
                      DateAdded = track.DateAdded,
                      DatePlayed = track.DatePlayed,
                      IsFromFallbackPlaylist = track.IsFromFallbackPlaylist,
                      Name = track.Name,
                      SpotifyId = track.SpotifyId,
                      Votes = track.Votes
                  };
        }

        /// <summary>
        /// The contract rewriter checks this after public members run. It restates the setter rules
        /// for the object as a whole.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(!string.IsNullOrWhiteSpace(_TrackName));
            Contract.Invariant(!string.IsNullOrWhiteSpace(_SpotifyId));
            Contract.Invariant(!_SpotifyId.Contains(':'));
            Contract.Invariant(_Votes >= 0);
        }
    }
}
