using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Symerex.Desktop.Properties;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SpotiFire;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Resolves the display name of a track's artists and loads background image URLs for the
    /// track's first artist. Images come from fanart.tv, found by MusicBrainz id, and are cached
    /// per Spotify artist id across all instances. The constructor starts loading the name, but
    /// images load only when LoadFanartsAsync is called.
    /// </summary>
    public class ArtistModel : SessionModel
    {
        /// <summary>
        /// Queried first for a MusicBrainz id; {0} is the Spotify artist id, not the track id.
        /// </summary>
        const string FanartServiceFormatString = "https://fanart-relay.example/api/fanart/{0}";

        /// <summary>
        /// {0} is the MusicBrainz id and {1} the application key from the resources.
        /// </summary>
        const string FanartTvArtistQueryFormatString = "http://webservice.fanart.tv/v3/music/{0}?api_key={1}";

        /// <summary>
        /// Posted with an empty JSON object body when no id or no images can be found; {0} is the
        /// Spotify artist id.
        /// </summary>
        const string MissingFanartFormatString = "https://fanart-relay.example/api/fanart/report/{0}";

        /// <summary>
        /// limit=1 asks for only the best match; {0} is the URL-encoded artist name.
        /// </summary>
        const string MusicBrainzArtistQueryFormatString = "http://musicbrainz.org/ws/2/artist?query={0}&fmt=json&limit=1";

        /// <summary>
        /// One client for every instance, so the User-Agent header set in the static constructor
        /// goes with every request.
        /// </summary>
        static readonly HttpClient httpClient;

        /// <summary>
        /// Keyed by Spotify artist id, so tracks whose first artist is the same share one
        /// collection instance. Only lookups that found an "artistbackground" array are stored, so
        /// misses are queried again on every load.
        /// </summary>
        static readonly ConcurrentDictionary<string, ObservableCollection<string>> fanartCache;

        static readonly Random random;

        /// <summary>
        /// Stays 0 until a fanart load picks an index; RandomFanartImage reads the image at this
        /// position.
        /// </summary>
        int randomFanartIndex;

        string _ArtistName;

        ObservableCollection<string> _FanartImages;

        string _TrackSpotifyId;

        /// <summary>
        /// Null until LoadArtistNameAsync finishes with a non-blank name; the log messages fall
        /// back to "null" for this reason.
        /// </summary>
        public string ArtistName
        {
            get
            {
                return _ArtistName;
            }
            private set
            {
                // Blank values are rejected here, which is why LoadArtistNameAsync checks the name
                // before assigning it.
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                this.SetProperty(ref this._ArtistName, value);

                // Name forwards to ArtistName, so bindings on Name must be told as well.
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Replaced as a whole rather than filled in place, so that the change notification for
        /// RandomFanartImage fires.
        /// </summary>
        public ObservableCollection<string> FanartImages
        {
            get
            {
                Contract.Ensures(Contract.Result<ObservableCollection<string>>() != null);

                return this._FanartImages;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                this.SetProperty(ref this._FanartImages, value);

                // RandomFanartImage is computed from this collection and randomFanartIndex, so it
                // changes whenever the collection is swapped.
                RaisePropertyChanged("RandomFanartImage");
            }
        }

        public override string Name
        {
            get
            {
                return this.ArtistName;
            }
            set
            {
                throw new NotSupportedException("Setting the name on an album is not allowed.");
            }
        }

        public string RandomFanartImage
        {
            get
            {
                // With 5 images and index 3 this returns the fourth URL; with the initial empty
                // collection, Count 0 is not greater than 0 and the result is null.
                return this.FanartImages.Count > this.randomFanartIndex ? this.FanartImages[this.randomFanartIndex] : null;
            }
        }

        public string TrackSpotifyId
        {
            get
            {
                // Holds once the constructor has set the id; the setter rejects blank values.
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));

                return this._TrackSpotifyId;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                this.SetProperty(ref this._TrackSpotifyId, value);
            }
        }

        static ArtistModel()
        {
            random = new Random();

            httpClient = new HttpClient();

            fanartCache = new ConcurrentDictionary<string, ObservableCollection<string>>();

            var assembly = Assembly.GetExecutingAssembly().GetName();

            // The header value is the assembly name and version separated by a space.
            httpClient.DefaultRequestHeaders.Add("User-Agent", $"{assembly.Name} {assembly.Version}");
        }

        /// <summary>
        /// Starts loading the name of the given track's artists. Fanart is loaded only when
        /// <see cref="LoadFanartsAsync"/> is called.
        /// </summary>
        public ArtistModel(Session session, string trackSpotifyId)
            : base(session)
        {
            Contract.Requires<ArgumentNullException>(session != null);
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(trackSpotifyId));

            // Assigned before anything else runs, so the non-null invariant on _FanartImages holds
            // from the start.
            this.FanartImages = new ObservableCollection<string>();
            this.TrackSpotifyId = trackSpotifyId;

            // Not awaited, so the constructor returns at once and ArtistName stays null until the
            // load completes.
            this.LoadArtistNameAsync();
        }

        public override int GetHashCode()
        {
            // Mixes the session's hash with the track id's hash, the same two values the
            // constructor takes.
            return (unchecked(29 * 486187739) + this.Session.GetHashCode()) * 486187739 + this.TrackSpotifyId.GetHashCode();
        }

        /// <summary>
        /// Goes from the track to its first artist, then to that artist's Spotify id and the cache.
        /// On a miss it finds a MusicBrainz id, queries fanart.tv and caches the parsed URLs.
        /// Featured artists are ignored, so for "A feat. B" only A's images are used.
        /// </summary>
        public async Task LoadFanartsAsync()
        {
            this.Log.Trace(() => $"Loading fanart for '{this.ArtistName ?? "null"}' / {this.TrackSpotifyId}.");

            ObservableCollection<string> fanarts = null;

            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                // The nested using blocks dispose the artist link, artist, track and link in
                // reverse order once the awaited loads and requests inside them finish.
                using (var link = this.Session.ParseLink(LinkBuilder.TrackIdToLink(this.TrackSpotifyId)))
                {
                    using (var track = await link.AsTrack().LoadAsync())
                    {
                        using (var artist = await track.Artists[0].LoadAsync())
                        {
                            using (var artistLink = artist.GetLink())
                            {
                                // Concatenating with "" turns the link into its string form before
                                // the id is extracted.
                                var spotifyId = LinkBuilder.LinkToId("" + artistLink);

                                // A hit skips every network request, and fanarts then holds the
                                // cached collection.
                                if (!fanartCache.TryGetValue(spotifyId, out fanarts))
                                {
                                    var musicBrainzId = await this.GetMusicBrainzIdAsync(artist);

                                    if (string.IsNullOrWhiteSpace(musicBrainzId))
                                    {
                                        ReportMissingFanart(spotifyId);

                                        // Returning here leaves FanartImages and randomFanartIndex
                                        // as they were.
                                        return;
                                    }

                                    // Declared outside the try so the finally can dispose the
                                    // response even when reading or parsing the body throws.
                                    HttpResponseMessage fanartResponse = null;

                                    try
                                    {
                                        fanartResponse = await httpClient.GetAsync(string.Format(FanartTvArtistQueryFormatString, musicBrainzId, Properties.Resources.FanartTvApplicationKey));

                                        if (fanartResponse.IsSuccessStatusCode)
                                        {
                                            using (var fanartStream = await fanartResponse.Content.ReadAsStreamAsync())
                                            {
                                                using (var textReader = new StreamReader(fanartStream))
                                                {
                                                    using (var jsonReader = new JsonTextReader(textReader))
                                                    {
                                                        var data = JObject.Load(jsonReader);

                                                        JToken fanartImages;

                                                        if (data.TryGetValue("artistbackground", out fanartImages))
                                                        {
                                                            // Each element's "url" value becomes one entry, and
                                                            // an element without "url" yields a null entry.
                                                            fanarts = new ObservableCollection<string>(from bgImg in (JArray)fanartImages
                                                                                                        select (string)bgImg["url"]);

                                                            // If another load stored the same key first, TryAdd
                                                            // does nothing, and this model keeps its own
                                                            // collection while the cache keeps the earlier one.
                                                            fanartCache.TryAdd(spotifyId, fanarts);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Only 404 is reported as missing fanart; other
                                            // failure codes are just logged.
                                            if (fanartResponse.StatusCode == HttpStatusCode.NotFound)
                                            {
                                                this.Log.Debug(() => $"No fanart for '{this.ArtistName ?? "null"}' found.");

                                                ReportMissingFanart(spotifyId);
                                            }
                                            else
                                            {
                                                this.Log.Warn(() => $"Error code {fanartResponse.StatusCode} was returned by fanart.tv. Fanart could not be loaded");
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        fanartResponse?.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Still null here when the cache missed and no "artistbackground" array was parsed.
            if (fanarts != null)
            {
                // Next(count) yields 0 to count - 1, so 5 images give an index from 0 to 4. An
                // empty array gives 0, which RandomFanartImage handles by returning null. The
                // index is set first, since setting FanartImages raises RandomFanartImage, and
                // the shared Random is locked, since models load on several threads at once.
                lock (random)
                {
                    this.randomFanartIndex = random.Next(fanarts.Count);
                }

                this.FanartImages = fanarts;

                this.Log.Trace(() => $"Found {fanarts.Count} background images for '{this.ArtistName ?? "null"}'.");

                this.Log.Trace(() => $"Fanart images for '{this.ArtistName}' are: {string.Join(", ", fanarts)}.");
            }
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            return this.Name;
        }

        /// <summary>
        /// On .NET Framework 4 and later, this attribute lets the AccessViolationException catch
        /// below actually run.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        async Task LoadArtistNameAsync()
        {
            // Starts empty so that a failed load leaves nothing to assign at the end.
            var artistName = string.Empty;

            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                using (var link = this.Session.ParseLink(LinkBuilder.TrackIdToLink(this.TrackSpotifyId)))
                {
                    using (var track = await link.AsTrack().LoadAsync())
                    {
                        /*
                         * Create a new artist list and iterate over all artists of the track
                         * that are not null.
                         */
                        var artists = new List<Artist>(2);

                        try
                        {
                            // Artists A, B and C become "A feat. B & C"; a single artist A stays
                            // "A".
                            try
                            {
                                // Each artist is loaded in turn and added only after it loads, so
                                // the finally disposes exactly the artists that were loaded.
                                foreach (var artist in track.Artists.Where(a => a != null))
                                {
                                    artists.Add(await artist.LoadAsync());
                                }

                                /*
                                 * The artist name consists of the first artist and all other artists
                                 * that collaborated on the song.
                                 */
                                artistName = artists.Count > 1 ? $"{artists.First().Name} feat. {string.Join(" & ", artists.Skip(1).Select(a => a.Name))}" : artists.First().Name;
                            }
                            catch (AccessViolationException ex)
                            {
                                // After this exception artistName is still the empty string it
                                // started as, and the name is left unset.
                                this.Log.Warn($"An AccessViolationException was thrown while loading the name of artist '{this.TrackSpotifyId}': " + ex.ToString(), ex);
                            }
                        }
                        finally
                        {
                            // Runs whether or not the name was built, so the loaded artists are
                            // released before the track's using block ends.
                            foreach (var loadedArtist in artists)
                            {
                                loadedArtist.Dispose();
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(artistName))
            {
                this.ArtistName = artistName;
            }
        }

        /// <summary>
        /// Returns the POST task and ends with the app's default timeout; the callers here don't
        /// await it, so a failure surfaces only on the returned task.
        /// </summary>
        static Task ReportMissingFanart(string artistId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(artistId));

            return httpClient.PostAsync(string.Format(MissingFanartFormatString, artistId), new StringContent("{ }"), App.GetDefaultTimeoutCt());
        }

        /// <summary>
        /// Starts two requests together: the relay lookup by Spotify id and the MusicBrainz search
        /// by name. An id from the relay wins and cancels the search; otherwise the first
        /// MusicBrainz match is used. Returns null when neither source yields an id.
        /// </summary>
        private async Task<string> GetMusicBrainzIdAsync(Artist artist)
        {
            Contract.Requires<ArgumentNullException>(artist != null);

            string musicBrainzId = null;

            using (SynchronizationContextBlock.GoToDefaultContext())
            {
                string spotifyId;

                using (var artistLink = artist.GetLink())
                {
                    spotifyId = LinkBuilder.LinkToId("" + artistLink);
                }

                // Both requests are started before either is awaited, so they run at the same
                // time.
                var fanartRequestMessage = httpClient.GetAsync(string.Format(FanartServiceFormatString, spotifyId), App.GetDefaultTimeoutCt());

                // The linked source lets the MusicBrainz request be cancelled on its own while
                // still ending at the app's default timeout.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(App.GetDefaultTimeoutCt());

                // UrlEncode turns, for example, spaces into '+' so names with spaces or '&' stay
                // one query value.
                var musicBrainzRequestMessage = httpClient.GetAsync(string.Format(MusicBrainzArtistQueryFormatString, HttpUtility.UrlEncode(artist.Name)), cts.Token);

                // A timeout or cancellation of the relay request is swallowed by the empty catch,
                // so the MusicBrainz answer is used instead.
                try
                {
                    using (var fanartResponse = await fanartRequestMessage)
                    {
                        if (fanartResponse.IsSuccessStatusCode)
                        {
                            using (var responseStream = await fanartResponse.Content.ReadAsStreamAsync())
                            {
                                using (var textReader = new StreamReader(responseStream))
                                {
                                    using (var jsonReader = new JsonTextReader(textReader))
                                    {
                                        var data = JObject.Load(jsonReader);

                                        JToken mbid;

                                        if (data.TryGetValue("musicBrainzID", out mbid))
                                        {
                                            // Cancelling drops the MusicBrainz search, whose
                                            // result is no longer needed once the relay has
                                            // supplied the id.
                                            cts.Cancel();
                                            return (string)mbid;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }

                // Awaited only when the relay gave no id; this await is outside the try, so a
                // cancellation here propagates to the caller.
                using (var musicBrainzResponse = await musicBrainzRequestMessage)
                {
                    if (musicBrainzResponse.IsSuccessStatusCode)
                    {
                        JObject data = null;

                        using (var responseStream = await musicBrainzResponse.Content.ReadAsStreamAsync())
                        {
                            using (var textReader = new StreamReader(responseStream))
                            {
                                using (var jsonReader = new JsonTextReader(textReader))
                                {
                                    data = JObject.Load(jsonReader);
                                }
                            }
                        }

                        JToken artistCount, artists;

                        // A response with count 0, or without an "artists" array, leaves the id
                        // null.
                        if (data != null && data.TryGetValue("count", out artistCount) && (int)artistCount > 0 && data.TryGetValue("artists", out artists))
                        {
                            var artistData = (JObject)artists.FirstOrDefault();

                            JToken musicBrainzIdToken;

                            if (artistData != null && artistData.TryGetValue("id", out musicBrainzIdToken))
                            {
                                musicBrainzId = (string)musicBrainzIdToken;
                            }
                        }
                    }
                    else
                    {
                        // As in LoadFanartsAsync, only 404 triggers a missing-fanart report, and
                        // other codes are logged.
                        if (musicBrainzResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            this.Log.Debug(() => $"No fanart for artist '{this.ArtistName ?? "null"}' found.");

                            ReportMissingFanart(spotifyId);
                        }
                        else
                        {
                            this.Log.Warn(() => $"Error code {musicBrainzResponse.StatusCode} was returned by MusicBrainz. Fanart could not be loaded");
                        }
                    }
                }
            }

            // A null result makes LoadFanartsAsync report the artist as missing and stop without
            // touching FanartImages.
            return musicBrainzId;
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            Contract.Invariant(this._FanartImages != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(this._TrackSpotifyId));
            // Holds because Random.Next(count) never returns a negative value, and the field
            // otherwise keeps its initial 0.
            Contract.Invariant(this.randomFanartIndex >= 0);
        }
    }
}
