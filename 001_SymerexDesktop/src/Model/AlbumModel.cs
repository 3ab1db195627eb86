using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Symerex.Core;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpotiFire;
using Extensions = SpotiFire.Extensions;

namespace Symerex.Desktop.Model
{
    /// <summary>
    ///     Provides a model for a Track from an Album.
    /// </summary>
    public class AlbumModel : SessionModel
    {
        /// <summary>
        ///     Gets or sets the name of the album this track is on.
        /// </summary>
        /// <value>The name of the album.</value>
        /// <exception cref="System.ArgumentNullException">The name of the album cannot be null or empty.</exception>
        public string AlbumName
        {
            get { return this._AlbumName; }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                this.SetProperty(ref this._AlbumName, value);
                // Name simply reads AlbumName, so listeners bound to Name are told of the change
                // too.
                this.RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        ///     Gets the URL of the album's cover. Can point to an image of any size.
        /// </summary>
        /// <value>The cover.</value>
        public string Cover
        {
            get { return this._Cover; }
            private set { this.SetProperty(ref this._Cover, value); }
        }

        /// <summary>
        ///     Gets the name of the album.
        /// </summary>
        /// <value>The name of the album.</value>
        public override string Name
        {
            get
            {
                return this.AlbumName;
            }
            // Name is read-only for albums; it always comes from AlbumName.
            set { throw new NotSupportedException("Setting the name on an album is not allowed."); }
        }

        /// <summary>
        ///     Gets the ID of the Spotify track.
        /// </summary>
        /// <remarks>
        ///     In general, an Album may have multiple covers but this class only allows using one. It thus needs a Spotify track to fetch
        ///     its album cover.
        /// 
        ///     Do not use directly, use a <see cref="LoadAlbumNameAsync"/> and <see cref="LoadCoverAsync"/> instead.
        /// </remarks>
        /// <value>The track spotify id.</value>
        /// <exception cref="System.ArgumentNullException">The Spotify track ID cannot be null or empty.</exception>
        public string TrackSpotifyId
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));

                return this._TrackSpotifyId;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                this.SetProperty(ref this._TrackSpotifyId, value);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AlbumModel"/> class for the album of the given track and
        ///     starts loading the album's name and cover.
        /// </summary>
        /// <param name="session">The session the album is loaded with.</param>
        /// <param name="trackSpotifyId">The Spotify ID of a track on the album.</param>
        public AlbumModel(Session session, string trackSpotifyId)
            : base(session)
        {
            Contract.Requires<ArgumentNullException>(session != null);
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(trackSpotifyId));

            this.TrackSpotifyId = trackSpotifyId;

            this.LoadAlbumNameAsync();
            this.LoadCoverAsync();
        }

        /// <summary>
        ///     Serves as a hash function for a <see cref="AlbumModel"/> object.
        /// </summary>
        /// <returns> A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table. </returns>
        public override int GetHashCode()
        {
            unchecked {
                var hash = 29;
                // Both Session and TrackSpotifyId feed the hash; the invariant guarantees the
                // track ID is never blank.
                hash = hash * 486187739 + this.Session.GetHashCode();
                hash = hash * 486187739 + this.TrackSpotifyId.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        ///     Returns a string that represents the current object.
        /// </summary>
        /// <returns> A string that represents the current object. </returns>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            return this.Name;
        }

        private async Task LoadAlbumNameAsync()
        {
            // Loading runs on the default context; the album, track and link objects are disposed
            // once the name is read.
            using (SynchronizationContextBlock.GoToDefaultContext()) {
                using (var link = LinkExtensions.ParseLink(this.Session, LinkBuilder.TrackIdToLink(this.TrackSpotifyId)))
                using (var track = await Extensions.LoadAsync(link.AsTrack()))
                using (var loadedAlbum = await Extensions.LoadAsync(track.Album)) {
                    // The setter rejects a null or blank name, so an album with no name throws
                    // here.
                    this.AlbumName = loadedAlbum.Name;
                }
            }
        }

        private async Task LoadCoverAsync()
        {
            string url = null;
            try {
                using (SynchronizationContextBlock.GoToDefaultContext()) {
                    using (var link = LinkExtensions.ParseLink(this.Session, LinkBuilder.TrackIdToLink(this.TrackSpotifyId))) {
                        using (var track = await Extensions.LoadAsync(link.AsTrack()))
                        using (var album = await Extensions.LoadAsync(track.Album))
                        using (var albumLink = album.GetLink()) {
                            var albumId = LinkBuilder.LinkToId(albumLink.ToString());

                            // The cache is keyed by album ID and shared by all instances, so
                            // tracks from the same album fetch the cover only once per process.
                            if (!albumCoverCache.TryGetValue(albumId, out url)) {
                                this.Log.Debug(() =>
                                    $"Loading cover for album '{this.AlbumName}'.");

                                // The album ID is appended to the shared base address, giving a
                                // request like albums/{id}.
                                using (var response = await httpClient.GetAsync(albumId)) {
                                    // A failed status leaves url null and nothing is cached, so a
                                    // later load retries the request.
                                    if (response.IsSuccessStatusCode) {
                                        using (var stream = await response.Content.ReadAsStreamAsync())
                                        using (var streamReader = new StreamReader(stream))
                                        using (var jsonReader = new JsonTextReader(streamReader)) {
                                            var images = (JArray) JObject.Load(jsonReader)["images"];
                                            // An empty images array also leaves url null and
                                            // uncached; Cover is then set to null.
                                            if (images.Any()) {
                                                // Picks the widest image; for widths 64, 300 and 640
                                                // the 640-wide URL is chosen. Two concurrent loads
                                                // may both fetch, and TryAdd keeps whichever adds
                                                // first.
                                                url = (string) images.MaxBy(img => (int) img["width"])["url"];
                                                albumCoverCache.TryAdd(albumId, url);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                this.Log.Warn($"An exception of type '{e.GetType().FullName}' occured while loading the cover for album {this.AlbumName}.", e);
                return;
            }

            // Assigned only after the using blocks have left the default synchronization context.
            this.Cover = url;
        }

        #region Instance Fields

        private static readonly ConcurrentDictionary<string, string> albumCoverCache =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// One client is shared by all instances and calls, so connections are reused across loads.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient {
            BaseAddress = new Uri("https://api.spotify.com/v1/albums/")
        };

        private string _AlbumName;

        private string _Cover;

        private string _TrackSpotifyId;

        #endregion

        #region Invariants

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            // The track ID must always be set, because every load builds its link from it.
            Contract.Invariant(!string.IsNullOrWhiteSpace(this._TrackSpotifyId));
        }

        #endregion
    }
}
