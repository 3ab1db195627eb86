/*
 * Defines the JSON shapes for parties, blacklists, playlists, tracks and search results, together
 * with LiveApi, which follows one party over a Socket.IO connection and an HttpClient on the same
 * server. The constructor builds both, adds the admin password to the header and query only when
 * one is given, and wires socket events to handlers. The connection handlers move ConnectionState
 * between Pending, Connected and Lost, using isReconnecting to report a loss once and a restore
 * once. Playlist changes refetch the queue through Api.GetQueueAsync and raise QueueChanged, and
 * play, pause, skip, next-track and volume messages become QueueEventReceived events.
 */
using Symerex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quobject.SocketIoClientDotNet.Client;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Web
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "For Serialization")]
    [JsonObject]
    public class RestParty
    {
        [JsonProperty]
        public string AdminPassword { get; set; }

        [JsonProperty]
        public RestBlacklist Blacklist { get; set; }

        /// <summary>
        /// Json.NET reads and writes this private field directly under "countryCode", so a
        /// deserialized value is stored exactly as sent; only values assigned through CountryCode
        /// are upper-cased.
        /// </summary>
        [JsonProperty("countryCode")]
        private string _CountryCode;

        [JsonIgnore]
        public string CountryCode
        {
            get { return _CountryCode; }
            // Upper-cases with the invariant culture, so "de" is stored as "DE"; null stays null.
            set { _CountryCode = value?.ToUpperInvariant(); }
        }

        /// <summary>
        /// The JSON key is "DateAdded" although the property is named DateCreated.
        /// </summary>
        [JsonProperty("DateAdded")]
        public DateTime DateCreated { get; set; }

        [JsonProperty]
        public RestPlaylist FallbackPlaylist { get; set; }

        [JsonProperty("_id")]
        public string Id { get; set; }

        /// <summary>
        /// The limit in whole seconds as it goes over JSON; null means no limit.
        /// </summary>
        [JsonProperty]
        private int? MaxTrackLength;

        [JsonIgnore]
        public TimeSpan MaximumTrackLength
        {
            // Null reads as Timeout.InfiniteTimeSpan; a stored 240 reads as four minutes.
            get { return MaxTrackLength == null ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(MaxTrackLength.Value); }
            // Timeout.InfiniteTimeSpan is stored as no limit. The cast truncates toward zero, so
            // 90.7 seconds is stored as 90.
            set { MaxTrackLength = value == Timeout.InfiniteTimeSpan ? (int?)null : (int)value.TotalSeconds; }
        }

        [JsonProperty]
        public string Name { get; set; }

        /// <summary>
        /// The public id is a number, unlike the string Id taken from "_id".
        /// </summary>
        [JsonProperty("publicPartyID")]
        public int PublicPartyId { get; set; }

        [JsonProperty]
        public string SpotifyUser { get; set; }
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "For Serialization")]
    [JsonObject]
    public class RestBlacklist
    {
        [JsonProperty]
        public string[] Artists { get; set; }

        [JsonProperty]
        public string[] Tracks { get; set; }
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "For Serialization")]
    [JsonObject]
    public class RestPlaylist
    {
        [JsonProperty("url")]
        public string Link { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public string Owner { get; set; }

        [JsonProperty]
        public System.Collections.Generic.List<RestTrack> Tracks
        {
            get { return _Tracks; }
            set { _Tracks = value; }
        }

        /// <summary>
        /// Starts as an empty list, so a playlist built in code, or read from JSON without a tracks
        /// key, has no null Tracks.
        /// </summary>
        private System.Collections.Generic.List<RestTrack> _Tracks = new System.Collections.Generic.List<RestTrack>();
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "For Serialization")]
    [JsonObject]
    public class RestTrack
    {
        [JsonProperty("added")]
        public DateTime? DateAdded { get; set; }

        [JsonProperty("played")]
        public DateTime? DatePlayed { get; set; }

        [JsonProperty("isFallbackTrack")]
        public bool IsFromFallbackPlaylist { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty("spotifyID")]
        public string SpotifyId { get; set; }

        [JsonProperty]
        public int Votes { get; set; }
    }

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "For Serialization")]
    [JsonObject]
    public class RestSearchResult
    {
        [JsonProperty]
        public string Artist { get; set; }

        [JsonProperty("_id")]
        public string Id { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty("popular")]
        public int Popularity { get; set; }
    }



    /// <summary>
    /// One instance serves one party: the party id and admin password are fixed at construction and
    /// go into both the HTTP header and the socket query.
    /// </summary>
    internal class LiveApi : Entity, ILiveApi, IDisposable, ISymerexWebService
    {
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;
        public event EventHandler<ConnectionRestoredEventArgs> ConnectionRestored;
        public event EventHandler<QueueChangedEventArgs> QueueChanged;
        public event EventHandler<QueueEventReceivedEventArgs> QueueEventReceived;

        /// <summary>
        /// Its BaseAddress is the API endpoint with its path kept, and relative request paths such
        /// as "parties/{id}/queue/nextTrack" resolve against it by the usual Uri rules.
        /// </summary>
        private readonly HttpClient httpClient;

        /// <summary>
        /// Null or whitespace means read-only mode (see IsReadOnly): no header, no query entry, and
        /// different handling of skip messages.
        /// </summary>
        private readonly string adminPassword;

        /// <summary>
        /// Set by Dispose before the socket closes, so the disconnect that close may cause is not
        /// reported as a lost connection.
        /// </summary>
        private bool isClosing;

        /// <summary>
        /// Set on a connect error and cleared once the connection is back. While it is set, further
        /// errors raise no new ConnectionLost, and the next connect counts as a restore.
        /// </summary>
        private bool isReconnecting;

        private readonly Socket socket;

        private ISymerexApi _Api;

        private ConnectionState _ConnectionState;

        private Uri _Endpoint;

        private string _PartyId;

        public ISymerexApi Api
        {
            get
            {
                return this._Api;
            }
            private set
            {
                Contract.Requires(value != null);
                this._Api = value;
            }
        }

        public ConnectionState ConnectionState
        {
            get
            {
                return this._ConnectionState;
            }
            private set
            {
                this._ConnectionState = value;
            }
        }

        public Uri Endpoint
        {
            get
            {
                Contract.Ensures(Contract.Result<Uri>() != null);

                return this._Endpoint;
            }
            private set
            {
                this._Endpoint = value;
            }
        }

        public bool IsReadOnly => string.IsNullOrWhiteSpace(this.adminPassword);

        public string PartyId
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(this._PartyId));

                return this._PartyId;
            }
            private set
            {
                Contract.Requires(!string.IsNullOrWhiteSpace(value));

                this._PartyId = value;
            }
        }

        public LiveApi(ISymerexApi api, string partyId, string adminPassword)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            this.Api = api;
            this.PartyId = partyId;
            this.adminPassword = adminPassword;
            this.ConnectionState = ConnectionState.Pending;
            this.Endpoint = new Uri(api.Endpoint, "/");

            this.httpClient = new HttpClient { BaseAddress = api.Endpoint };
            if (!this.IsReadOnly)
                this.httpClient.DefaultRequestHeaders.Add("Admin-Password", adminPassword);

            // Sent with the socket handshake; admin clients also send the password so the server
            // can tell them apart.
            var query = new System.Collections.Generic.Dictionary<string, string> { { "partyId", partyId } };
            if (!this.IsReadOnly)
                query.Add("adminPassword", adminPassword);
            // Each live connection gets its own manager, so every party keeps its own query.
            this.socket = IO.Socket(this.Endpoint.ToString(), new IO.Options { ForceNew = true, Query = query });
            this.socket.On(Socket.EVENT_CONNECT, this.OnConnect);
            this.socket.On(Socket.EVENT_RECONNECT, this.OnReconnect);
            this.socket.On(Socket.EVENT_CONNECT_ERROR, this.OnConnectionError);
            this.socket.On(Socket.EVENT_DISCONNECT, this.OnDisconnect);
            this.socket.On("playlistChange", this.OnPlaylistChange);
            this.socket.On("play", this.OnPlay);
            this.socket.On("pause", this.OnPause);
            this.socket.On("skip", this.OnSkip);
            this.socket.On("nextTrack", this.OnNextTrack);
            this.socket.On("changeVolume", this.OnChangeVolume);
        }

        ~LiveApi()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Checks the token before sending, posts with no body, and lets EnsureSuccessStatusCode
        /// throw HttpRequestException on a non-success status; the response is disposed either way.
        /// </summary>
        public async Task SignalNextTrackAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            using (HttpResponseMessage response = await this.httpClient.PostAsync($"parties/{this.PartyId}/queue/nextTrack", null, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Runs the same way from Dispose and from the finalizer. Finalization is suppressed in a
        /// finally block, so it is suppressed even if closing the socket throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                this.isClosing = true;
                this.socket.Close();
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Async void, so no exception can reach the socket handler that called it; every failure
        /// is caught and logged. The 15-second token cancels a slow fetch, and that cancellation
        /// lands in the general catch. QueueChanged is raised only after a successful fetch.
        /// </summary>
        private async void HandlePlaylistChange()
        {
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    RestTrack[] queue = await this.Api.GetQueueAsync(this.PartyId, timeout.Token).ConfigureAwait(false);
                    this.Raise(this.QueueChanged, new QueueChangedEventArgs(queue));
                }
            }
            catch (HttpRequestException ex)
            {
                Log.Error("A HTTP-related error occured while fetching the playlist after a change.", ex);
            }
            catch (JsonSerializationException ex)
            {
                Log.Error("An error occured while deserializing the JSON for a new queue.", ex);
            }
            catch (Exception ex)
            {
                Log.Error("An error occured while fetching the playlist after a change.", ex);
            }
        }

        /// <summary>
        /// A first connect only sets Connected. A connect that follows a connection error also
        /// raises ConnectionRestored and refetches the queue, because changes made while offline
        /// were missed.
        /// </summary>
        private void OnConnect(object data)
        {
            this.ConnectionState = ConnectionState.Connected;
            if (this.isReconnecting)
            {
                this.Raise(this.ConnectionRestored, new ConnectionRestoredEventArgs());
                this.HandlePlaylistChange();
            }
            this.isReconnecting = false;
        }

        /// <summary>
        /// Clears the flag first, so a connect event that follows does not raise a second restore.
        /// </summary>
        private void OnReconnect(object err)
        {
            this.isReconnecting = false;
            this.ConnectionState = ConnectionState.Connected;
            this.Raise(this.ConnectionRestored, new ConnectionRestoredEventArgs());
            this.HandlePlaylistChange();
        }

        /// <summary>
        /// Only the first error of a series marks the state Lost and raises ConnectionLost; later
        /// errors find isReconnecting set and stay silent. The error is passed on as a message only
        /// when it is a string, otherwise as null.
        /// </summary>
        private void OnConnectionError(object err)
        {
            if (!this.isReconnecting)
            {
                this.ConnectionState = ConnectionState.Lost;
                this.ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(err as string));
            }
            this.isReconnecting = true;
        }

        /// <summary>
        /// An unexpected disconnect marks the state Lost; the socket's manager reconnects by
        /// itself, and a second connect of our own would stop it. After Dispose, isClosing stops
        /// this.
        /// </summary>
        private void OnDisconnect(object err)
        {
            if (!this.isClosing)
            {
                this.ConnectionState = ConnectionState.Lost;
            }
        }

        private void OnPlaylistChange(object data)
        {
            this.HandlePlaylistChange();
        }

        private void OnPlay(object data)
        {
            this.Raise(this.QueueEventReceived, new QueueEventReceivedEventArgs(QueueOperation.Play));
        }

        private void OnPause(object data)
        {
            this.Raise(this.QueueEventReceived, new QueueEventReceivedEventArgs(QueueOperation.Pause));
        }

        /// <summary>
        /// Admin clients turn "skip" into a Skip operation, while read-only clients react to
        /// "nextTrack" below, so each kind of client raises Skip for exactly one of the two
        /// messages.
        /// </summary>
        private void OnSkip(object data)
        {
            if (!this.IsReadOnly)
            {
                this.Raise(this.QueueEventReceived, new QueueEventReceivedEventArgs(QueueOperation.Skip));
            }
        }

        private void OnNextTrack(object data)
        {
            if (this.IsReadOnly)
            {
                this.Raise(this.QueueEventReceived, new QueueEventReceivedEventArgs(QueueOperation.Skip));
            }
        }

        /// <summary>
        /// Parses the payload as a JSON object and reads "volume" as a double: {"volume":0.5}
        /// raises ChangeVolume 0.5, while 1.5 is only logged. The range check comes before
        /// construction because the volume args require 0.0 to 1.0. The catch filter handles only
        /// parse and cast failures; any other exception propagates.
        /// </summary>
        private void OnChangeVolume(object data)
        {
            try
            {
                double newVolume = JObject.Parse(data.ToString()).Value<double>("volume");
                if (newVolume >= 0.0 && newVolume <= 1.0)
                {
                    // The type argument is given explicitly so the ChangeVolume subclass is raised
                    // through the event declared with the base args type.
                    this.Raise<QueueEventReceivedEventArgs>(this.QueueEventReceived, new ChangeVolumeQueueEventReceivedArgs(newVolume));
                }
                else
                {
                    Log.Warn(() => string.Format("Queue Event 'ChangeVolume' received, but the new value ({0}) was not between 0.0 and 1.0.", newVolume));
                }
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is JsonReaderException || ex is FormatException)
            {
                Log.Warn(string.Format("Queue Event 'ChangeVolume' received, but the data ({0}) was not a floating point number.", data), ex);
            }
        }

        /// <summary>
        /// States as invariants the non-null API and endpoint and non-blank party id that the
        /// constructor sets up.
        /// </summary>
        [ContractInvariantMethod]
        private new void ObjectInvariant()
        {
            Contract.Invariant(this.Api != null);
            Contract.Invariant(this.Endpoint != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(this.PartyId));
        }
    }
}
