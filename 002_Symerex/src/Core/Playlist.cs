/*
 * Wraps a RestPlaylist from the web layer as an observable playlist tied to a party id. It
 * converts back through ToRestPlaylist or an implicit cast. The constructor copies each field
 * through private setters, so change events fire during construction, but nothing outside the
 * class can alter the values afterwards. Name is read-only and mirrors PlaylistName.
 */
using Symerex.Web;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Symerex.Core {
    public class Playlist : ObservableObject {
        string _Link;
        string _Owner;
        string _PartyId;
        string _PlaylistName;
        Track[] _Tracks;

        /// <summary>
        /// The PartyId setter contract requires partyId to be non-blank. A null restPlaylist leaves
        /// Link, Owner and PlaylistName null. A missing track list yields an empty array, so Tracks
        /// is not null after construction.
        /// </summary>
        public Playlist(string partyId, RestPlaylist restPlaylist) {
            PartyId = partyId;
            Link = restPlaylist?.Link;
            Owner = restPlaylist?.Owner;
            PlaylistName = restPlaylist?.Name;
            Tracks = restPlaylist?.Tracks?.Select(t => new Track(t)).ToArray() ?? new Track[0];
        }

        #region Properties

        public string Link {
            get {
                return _Link;
            }
            private set {
                SetProperty(ref _Link, value);
            }
        }

        public override string Name {
            get {
                return PlaylistName;
            }
            set {
                // Assigning Name always throws. The title comes only from the RestPlaylist passed
                // to the constructor.
                throw new System.NotSupportedException(
                    "Setting the Playlists name is not supported.");
            }
        }

        public string Owner {
            get {
                return _Owner;
            }
            private set {
                SetProperty(ref _Owner, value);
            }
        }

        public string PartyId {
            get {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));

                return _PartyId;
            }
            private set {
                Contract.Requires<System.ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                SetProperty(ref _PartyId, value);
            }
        }

        public string PlaylistName {
            get {
                return _PlaylistName;
            }
            private set {
                SetProperty(ref _PlaylistName, value);
            }
        }

        public Track[] Tracks {
            get {
                return _Tracks;
            }
            private set {
                SetProperty(ref _Tracks, value);
            }
        }

        #endregion Properties

        /// <summary>
        /// Name here reads PlaylistName, so the round trip keeps the original title. Each track is
        /// converted through a cast to RestTrack.
        /// </summary>
        public RestPlaylist ToRestPlaylist() => new RestPlaylist {
            Link = Link,
            Name = Name,
            Owner = Owner,
            Tracks = Tracks.Select(t => (RestTrack)t).ToList(),
        };

        public override string ToString() {
            Contract.Ensures(Contract.Result<string>() != null);

            return Name;
        }

        /// <summary>
        /// A null Playlist converts to a null RestPlaylist instead of throwing.
        /// </summary>
        public static implicit operator RestPlaylist(Playlist playlist)
            => playlist?.ToRestPlaylist();

        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();

            Contract.Invariant(!string.IsNullOrWhiteSpace(_PartyId));
        }
    }
}
