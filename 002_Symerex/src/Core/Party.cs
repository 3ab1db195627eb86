using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Web;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Symerex.Core
{
    /// <summary>
    /// Represents a Symerex party.
    /// </summary>
    public class Party : ObservableObject, IDisposable
    {
        /// <summary>
        /// All overloads that take no api parameter share this one static instance.
        /// </summary>
        static readonly SymerexApi defaultApi = new SymerexApi();

        /// <summary>
        /// Creates a new party with the specified settings asynchronously.
        /// </summary>
        /// <param name="parameters">The party's settings.</param>
        /// <returns>A task which asynchronously returns a connected Party object on success.</returns>
        /// <exception cref="ArgumentException">One of <paramref name="parameters"/>'s fields was not valid or
        /// could not be parsed in a valid format.</exception>
        /// <exception cref="JsonWebException"><paramref name="parameters"/> possibly contained invalid data,
        /// the Symerex server is unavailable or an internal error occured on the server side.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="parameters"/> must not be <c>null</c>.</exception>
        public static Task<Party> CreateAsync([NotNull] RestParty parameters)
        {
            // Each overload repeats the full precondition list, so a bad argument fails at the
            // entry point the caller used, before any request is made.
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.SpotifyUser));
            return CreateAsync(parameters, defaultApi);
        }

        /// <summary>
        /// Creates a new party with the specified settings asynchronously.
        /// </summary>
        public static Task<Party> CreateAsync([NotNull] RestParty parameters, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.SpotifyUser));
            return CreateAsync(parameters, defaultApi, token);
        }

        /// <summary>
        /// Creates a new party with the specified settings asynchronously.
        /// </summary>
        public static Task<Party> CreateAsync([NotNull] RestParty parameters, [NotNull] ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.SpotifyUser));
            Contract.Requires<ArgumentNullException>(api != null);
            return CreateAsync(parameters, api, CancellationToken.None);
        }

        /// <summary>
        /// Creates a new party with the specified settings asynchronously.
        /// </summary>
        public static async Task<Party> CreateAsync([NotNull] RestParty parameters, [NotNull] ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.SpotifyUser));
            Contract.Requires<ArgumentNullException>(api != null);
            // Cancellation is checked once before any request. After that, the token is passed on
            // to each call.
            token.ThrowIfCancellationRequested();
            var party = await api.CreatePartyAsync(parameters, token).ConfigureAwait(false);
            // The queue can only be opened after the create call returns, because it needs the Id
            // and AdminPassword taken from the server's response rather than from parameters.
            var queue = await TrackQueue.OpenAsync(party.Id, party.AdminPassword, api, token).ConfigureAwait(false);
            return new Party(api, party, queue);
        }

        /// <summary>
        /// Opens an existing party with its Id and administration password asynchronously.
        /// </summary>
        /// <param name="partyId">The party's Id.</param>
        /// <param name="adminPassword">The party's admin password.</param>
        /// <returns>A task which asynchronously returns the party on success.</returns>
        /// <exception cref="ArgumentNullException">Neither <paramref name="partyId"/> nor
        /// <paramref name="adminPassword"/> may be null or empty.</exception>
        /// <exception cref="JsonWebException">The server sent an invalid response or the party 
        /// does not exist or the Symerex server is unavailable.</exception>
        public static Task<Party> OpenAsync([NotNull] string partyId, [NotNull] string adminPassword)
        {
            // A blank or whitespace id also raises ArgumentNullException here, not only a null
            // one.
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            return OpenAsync(partyId, adminPassword, defaultApi);
        }

        /// <summary>
        /// Opens an existing party with its Id and administration password asynchronously.
        /// </summary>
        public static Task<Party> OpenAsync([NotNull] string partyId, [NotNull] string adminPassword, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            return OpenAsync(partyId, adminPassword, defaultApi, token);
        }

        /// <summary>
        /// Opens an existing party with its Id and administration password asynchronously.
        /// </summary>
        public static Task<Party> OpenAsync([NotNull] string partyId, [NotNull] string adminPassword, [NotNull] ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentNullException>(api != null);
            return OpenAsync(partyId, adminPassword, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens an existing party with its Id and administration password asynchronously.
        /// </summary>
        public static async Task<Party> OpenAsync([NotNull] string partyId, [NotNull] string adminPassword, [NotNull] ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentNullException>(api != null);

            token.ThrowIfCancellationRequested();

            // Both requests need only partyId, so they are started together rather than one after
            // the other.
            var restPartyTask = api.GetPartyAsync(partyId, token);
            var trackQueueTask = TrackQueue.OpenAsync(partyId, adminPassword, api, token);
            // After this await completes, both tasks have finished successfully, so reading Result
            // below neither blocks nor throws. If either task fails or is cancelled, the exception
            // surfaces here and no Party is built.
            try
            {
                await Task.WhenAll(restPartyTask, trackQueueTask).ConfigureAwait(false);
            }
            catch
            {
                // A queue that opened belongs to no party, so it is closed here.
                if (trackQueueTask.Status == TaskStatus.RanToCompletion)
                    trackQueueTask.Result.Dispose();
                throw;
            }
            var restParty = restPartyTask.Result;
            // This overwrites whatever password the fetched object holds, so the Party built below
            // carries the caller's password. The non-read-only invariant requires that password to
            // be non-blank.
            restParty.AdminPassword = adminPassword;
            return new Party(api, restParty, trackQueueTask.Result);
        }

        /// <summary>
        /// Opens the party with the given public party id and administration password
        /// asynchronously.
        /// </summary>
        public static Task<Party> OpenAsync(int publicPartyId, [NotNull] string adminPassword)
        {
            // The public id is not range-checked. Any int, including zero or a negative value, is
            // passed on to the server.
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            return OpenAsync(publicPartyId, adminPassword, defaultApi);
        }

        /// <summary>
        /// Opens the party with the given public party id and administration password
        /// asynchronously.
        /// </summary>
        public static Task<Party> OpenAsync(int publicPartyId, [NotNull] string adminPassword, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            return OpenAsync(publicPartyId, adminPassword, defaultApi, token);
        }

        /// <summary>
        /// Opens the party with the given public party id and administration password
        /// asynchronously.
        /// </summary>
        public static Task<Party> OpenAsync(int publicPartyId, [NotNull] string adminPassword, [NotNull] ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentNullException>(api != null);

            return OpenAsync(publicPartyId, adminPassword, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens the party with the given public party id and administration password
        /// asynchronously.
        /// </summary>
        public static async Task<Party> OpenAsync(int publicPartyId, [NotNull] string adminPassword, [NotNull] ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentNullException>(api != null);

            token.ThrowIfCancellationRequested();
            // The queue needs the string Id, which only the server's result holds, so this path
            // runs its two requests one after the other.
            var restParty = await api.GetPartyAsync(publicPartyId, token).ConfigureAwait(false);
            restParty.AdminPassword = adminPassword;

            // The password comes from restParty, which was set from the caller's argument on the
            // line above.
            var queue = await TrackQueue.OpenAsync(restParty.Id, restParty.AdminPassword, api, token)
                                        .ConfigureAwait(false);

            return new Party(api, restParty, queue);
        }

        /// <summary>
        /// Opens an existing party with administration rights.
        /// </summary>
        /// <param name="restParty">The ISymerexApi.RestParty object.</param>
        /// <returns>A task which asynchronously returns the party on success.</returns>
        /// <exception cref="ArgumentException">The object did not contain enough information.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="restParty"/> may not be null.</exception>
        public static Task<Party> OpenAsync(RestParty restParty)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.AdminPassword));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            return OpenAsync(restParty, defaultApi);
        }

        /// <summary>
        /// Opens an existing party with administration rights.
        /// </summary>
        public static Task<Party> OpenAsync(RestParty restParty, ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.AdminPassword));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            Contract.Requires<ArgumentNullException>(api != null);
            return OpenAsync(restParty, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens an existing party with administration rights.
        /// </summary>
        public static Task<Party> OpenAsync(RestParty restParty, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.AdminPassword));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            return OpenAsync(restParty, defaultApi, token);
        }

        /// <summary>
        /// Opens an existing party with administration rights.
        /// </summary>
        public static async Task<Party> OpenAsync([NotNull] RestParty restParty,
                                                  [NotNull] ISymerexApi api,
                                                  CancellationToken token)
        {
            // These checks match the shorter overloads, so a caller coming straight here gets the
            // same argument errors.
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.AdminPassword));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));

            token.ThrowIfCancellationRequested();
            // No server fetch happens here. The Party takes its settings exactly as the caller
            // supplied them in restParty, so stale values stay stale until refreshed.
            var queue = await TrackQueue.OpenAsync(restParty.Id, restParty.AdminPassword, api, token)
                                        .ConfigureAwait(false);
            return new Party(api, restParty, queue);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync([NotNull] string partyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            return OpenReadOnlyAsync(partyId, defaultApi);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync([NotNull] string partyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            return OpenReadOnlyAsync(partyId, defaultApi, token);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync([NotNull] string partyId, [NotNull] ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(api != null);
            return OpenReadOnlyAsync(partyId, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static async Task<Party> OpenReadOnlyAsync([NotNull] string partyId, [NotNull] ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(api != null);
            token.ThrowIfCancellationRequested();

            // A guest open fetches the party and its read-only queue at the same time. Neither
            // request needs the result of the other.
            var restParty = api.GetPartyAsync(partyId, token);
            var queue = TrackQueue.OpenReadOnlyAsync(partyId, api, token);
            try
            {
                await Task.WhenAll(restParty, queue).ConfigureAwait(false);
            }
            catch
            {
                // A queue that opened belongs to no party, so it is closed here.
                if (queue.Status == TaskStatus.RanToCompletion)
                    queue.Result.Dispose();
                throw;
            }
            // The final true marks the party read-only. That is what lets it exist without an
            // admin password.
            return new Party(api, restParty.Result, queue.Result, true);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync(int publicPartyId)
        {
            return OpenReadOnlyAsync(publicPartyId, defaultApi);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync(int publicPartyId, CancellationToken token)
        {
            return OpenReadOnlyAsync(publicPartyId, defaultApi, token);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync(int publicPartyId, [NotNull] ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            return OpenReadOnlyAsync(publicPartyId, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static async Task<Party> OpenReadOnlyAsync(int publicPartyId, [NotNull] ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            token.ThrowIfCancellationRequested();

            var restParty = await api.GetPartyAsync(publicPartyId, token).ConfigureAwait(false);
            // The queue is opened with the Id from the server's result, not with the public id
            // passed in.
            var queue = await TrackQueue.OpenReadOnlyAsync(restParty.Id, api, token).ConfigureAwait(false);
            return new Party(api, restParty, queue, true);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        /// <param name="restParty">The ISymerexApi.RestParty object.</param>
        /// <returns>A task which asynchronously returns the party on success.</returns>
        /// <exception cref="ArgumentException">The object did not contain enough information.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="restParty"/> may not be null.</exception>
        public static Task<Party> OpenReadOnlyAsync(RestParty restParty)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            return OpenReadOnlyAsync(restParty, defaultApi);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync(RestParty restParty, ISymerexApi api)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            Contract.Requires<ArgumentNullException>(api != null);
            return OpenReadOnlyAsync(restParty, api, CancellationToken.None);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static Task<Party> OpenReadOnlyAsync(RestParty restParty, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            return OpenReadOnlyAsync(restParty, defaultApi, token);
        }

        /// <summary>
        /// Opens an existing party for guest usage.
        /// </summary>
        public static async Task<Party> OpenReadOnlyAsync([NotNull] RestParty restParty,
                                                          [NotNull] ISymerexApi api,
                                                          CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(restParty.Id));
            token.ThrowIfCancellationRequested();

            // As with the admin variant, restParty is used as given. Only the queue is loaded from
            // the server.
            var queue = await TrackQueue.OpenReadOnlyAsync(restParty.Id, api, token).ConfigureAwait(false);
            return new Party(api, restParty, queue, true);
        }

        private string _AdminPassword;
        private ISymerexApi _Api;
        private Blacklist _Blacklist;
        private string _CountryCode;
        private DateTime _DateCreated;
        private Playlist _FallbackPlaylist;
        private string _Id;
        private bool _IsReadOnly;
        private TimeSpan _MaximumTrackLength;
        private int _PublicId;
        private TrackQueue _Queue;
        private string _SpotifyUser;

        Party(ISymerexApi api, RestParty restParty, TrackQueue queue)
            : this(api, restParty, queue, false)
        {
        }

        Party(ISymerexApi api, RestParty restParty, TrackQueue queue, bool isReadOnly)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(restParty != null);
            Contract.Requires<ArgumentNullException>(queue != null);

            IsReadOnly = isReadOnly;
            AdminPassword = isReadOnly ? null : restParty.AdminPassword;
            Api = api;
            Id = restParty.Id;
            Queue = queue;
            Name = restParty.Name;
            CountryCode = restParty.CountryCode;
            DateCreated = restParty.DateCreated;
            MaximumTrackLength = restParty.MaximumTrackLength;
            PublicId = restParty.PublicPartyId;
            SpotifyUser = restParty.SpotifyUser;
            Blacklist = new Blacklist(api, Id, restParty.Blacklist);
            SetProperty(ref _FallbackPlaylist, new Playlist(Id, restParty.FallbackPlaylist), nameof(FallbackPlaylist));
        }

        /// <summary>
        /// Gets the admin password associated with the party.
        /// <para />
        /// The value will be <c>null</c> if the party instance is read-only.
        /// </summary>
        public string AdminPassword
        {
            get
            {
                // Read-only instances may return null here. Every other instance always returns a
                // non-blank password.
                Contract.Ensures(IsReadOnly || !string.IsNullOrWhiteSpace(_AdminPassword));
                return _AdminPassword;
            }
            private set
            {
                // This check reads IsReadOnly, so IsReadOnly has to be assigned before
                // AdminPassword wherever both are set. Otherwise a read-only party with a null
                // password would be rejected.
                Contract.Requires<ArgumentNullException>(IsReadOnly || !string.IsNullOrWhiteSpace(value));
                SetProperty(ref _AdminPassword, value);
            }
        }

        /// <summary>
        /// Gets the API object associated with the party.
        /// </summary>
        public ISymerexApi Api
        {
            get
            {
                Contract.Ensures(Contract.Result<ISymerexApi>() != null);
                return _Api;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _Api, value);
            }
        }

        /// <summary>
        /// Gets the party's blacklist.
        /// </summary>
        public Blacklist Blacklist
        {
            get
            {
                Contract.Ensures(Contract.Result<Blacklist>() != null);
                return _Blacklist;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _Blacklist, value);
            }
        }

        /// <summary>
        /// Gets the country code associated with the party.
        /// </summary>
        public string CountryCode
        {
            get
            {
                Contract.Ensures(Contract.Result<string>() != null);
                return _CountryCode;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _CountryCode, value);
            }
        }

        /// <summary>
        /// Gets the date this object was created at by the Symerex server.
        /// </summary>
        public DateTime DateCreated
        {
            get
            {
                return _DateCreated;
            }
            private set
            {
                SetProperty(ref _DateCreated, value);
            }
        }

        /// <summary>
        /// Gets or sets the playlist which is used to fill the queue when it is empty.
        /// </summary>
        public Playlist FallbackPlaylist
        {
            get
            {
                Contract.Ensures(Contract.Result<Playlist>() != null);
                return _FallbackPlaylist;
            }
            set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                // A guest party cannot change its fallback playlist. With contract rewriting
                // enabled, this surfaces as InvalidOperationException.
                Contract.Requires<InvalidOperationException>(!IsReadOnly);
                SetProperty(ref _FallbackPlaylist, value);
            }
        }

        /// <summary>
        /// Gets the party's Id.
        /// </summary>
        public string Id
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));
                return _Id;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                SetProperty(ref _Id, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current object is read-only or not.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return _IsReadOnly;
            }
            private set
            {
                SetProperty(ref _IsReadOnly, value);
            }
        }

        /// <summary>
        /// Gets the maximum length a track may have.
        /// </summary>
        public TimeSpan MaximumTrackLength
        {
            get
            {
                return _MaximumTrackLength;
            }
            private set
            {
                SetProperty(ref _MaximumTrackLength, value);
            }
        }

        /// <summary>
        /// Gets the public party Id to which the party corresponds.
        /// </summary>
        public int PublicId
        {
            get
            {
                return _PublicId;
            }
            private set
            {
                SetProperty(ref _PublicId, value);
            }
        }

        /// <summary>
        /// Gets the track queue.
        /// </summary>
        public TrackQueue Queue
        {
            get
            {
                Contract.Ensures(Contract.Result<TrackQueue>() != null);
                return _Queue;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                // The queue must belong to this same party. Since the check reads Id, Id has to be
                // assigned before Queue.
                Contract.Requires<ArgumentException>(value.PartyId == Id);
                SetProperty(ref _Queue, value);
            }
        }

        /// <summary>
        /// Gets the Spotify user which owns the playlist we base the queue off.
        /// </summary>
        public string SpotifyUser
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));
                return _SpotifyUser;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                SetProperty(ref _SpotifyUser, value);
            }
        }

        /// <summary>
        /// This declares the state every Party must keep between public calls. Any constructor or
        /// setter change has to leave all of these conditions true.
        /// </summary>
        [ContractInvariantMethod]
        private new void ObjectInvariant()
        {
            // This mirrors the AdminPassword getter's postcondition. A password may be blank only
            // on a read-only party.
            Contract.Invariant(IsReadOnly || !string.IsNullOrWhiteSpace(_AdminPassword));
            Contract.Invariant(_Api != null);
            Contract.Invariant(_Blacklist != null);
            // The CountryCode setter only rejects null, but this invariant also requires the value
            // to be non-blank. With runtime checking on, invariants are checked at the end of each
            // public method.
            Contract.Invariant(!string.IsNullOrWhiteSpace(_CountryCode));
            Contract.Invariant(!string.IsNullOrWhiteSpace(_Id));
            Contract.Invariant(_Queue != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(_SpotifyUser));
        }

        /// <summary>
        /// This runs only when Dispose was never called, because Dispose suppresses finalization.
        /// It goes through the same path with disposing set to false.
        /// </summary>
        ~Party()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes all resources held by this object.
        /// </summary>
        ///
        /// <remarks>
        /// Because there are no unmanaged resources to be held by the
        /// <see cref="Party"/> class, the <paramref name="disposing"/>
        /// parameter may be ignored.
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Converts the current Symerex party to a <see cref="Symerex.Web.RestParty"/> object.
        /// </summary>
        /// <returns>The Symerex Web party.</returns>
        public Symerex.Web.RestParty ToRestParty()
        {
            // For a read-only party, AdminPassword is null in the result.
            return new RestParty
            {
                AdminPassword = AdminPassword,
                Blacklist = Blacklist,
                CountryCode = CountryCode,
                DateCreated = DateCreated,
                FallbackPlaylist = FallbackPlaylist,
                Id = Id,
                MaximumTrackLength = MaximumTrackLength,
                Name = Name,
                PublicPartyId = PublicId,
                SpotifyUser = SpotifyUser
            };
        }

        /// <summary>
        /// Uploads local changes to the party asynchronously.
        /// </summary>
        /// <remarks>
        /// Only fields that may change are uploaded to the server.
        /// </remarks>
        public Task Update()
        {
            // The invariant already guarantees a non-blank Id. This precondition restates that
            // rule for callers.
            Contract.Requires<InvalidOperationException>(!string.IsNullOrWhiteSpace(Id));
            // A guest party cannot upload changes. This is checked before any request is made.
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "The party cannot be updated if it is read only.");
            return Update(CancellationToken.None);
        }

        /// <summary>
        /// Uploads local changes to the party asynchronously.
        /// </summary>
        ///
        /// <remarks>
        /// Only fields that may change are uploaded to the server.
        /// </remarks>
        public Task Update(CancellationToken token)
        {
            Contract.Requires<InvalidOperationException>(!string.IsNullOrWhiteSpace(Id));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "The party cannot be updated if it is read only.");
            // The whole Party is handed to the API, so the API decides which of its fields are
            // sent.
            return Api.UpdatePartyAsync(this, token);
        }

        /// <summary>
        /// Disposes all resources held by this object.
        /// </summary>
        ///
        /// <param name="disposing">
        /// If <c>true</c>, the function is being called by user code.
        /// </param>
        ///
        /// <remarks>
        /// There are no unmanaged resources to be held by the <see cref="Party"/> class.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // The finalizer also reaches this line. If a constructor threw before the queue
                // was assigned, _Queue is still null, hence the null-conditional call.
                _Queue?.Dispose();
            }
            finally
            {
                // This sits in finally so finalization is suppressed even when disposing the queue
                // throws.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Implicitly converts the given Symerex party to a <see cref="Symerex.Web.RestParty"/> object.
        /// </summary>
        public static implicit operator RestParty([CanBeNull] Party party)
        {
            // A null party converts to null rather than throwing.
            return party?.ToRestParty();
        }
    }
}
