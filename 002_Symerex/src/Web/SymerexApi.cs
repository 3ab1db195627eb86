/*
 * Wraps one HttpClient whose base address is the party server's API root and turns each call into
 * an async request against a relative path under "parties/". Requests with a body serialize an
 * object through JsonHttpContent, mostly with UTF-8 without a byte-order mark and the shared
 * Symerex settings. Reads return the response through ReadAsJson, while writes only check the
 * status code. Calls that need admin rights send an "Admin-Password" header, and the live
 * connections it creates hold a reference to this instance. Disposing it disposes the shared
 * client, so it must outlive those connections and any pending calls.
 */
using System;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Core;

namespace Symerex.Web
{
    public class SymerexApi : Entity, ISymerexApi, IDisposable, ISymerexWebService
    {
        private readonly HttpClient httpClient;
        private readonly Encoding utf8NoBom;
        private Uri endpoint;

        public Uri Endpoint
        {
            get
            {
                // The constructor rejects a null root and the setter is private and used only
                // there, so the field stays non-null.
                Contract.Ensures(Contract.Result<Uri>() != null);

                return endpoint;
            }
            private set
            {
                endpoint = value;
            }
        }

        /// <summary>
        /// Chains to the URI constructor with the built-in server root.
        /// </summary>
        public SymerexApi()
            : this(Constants.ApiBaseUri)
        {
        }

        /// <summary>
        /// Talks to the party server whose API root (ending in "api/") is given.
        /// </summary>
        public SymerexApi(Uri apiRoot)
        {
            Contract.Requires<ArgumentNullException>(apiRoot != null);

            Endpoint = apiRoot;
            // Every request passes a relative path, which is resolved against this base. By the
            // Uri rules, a root without a trailing slash would have its last segment replaced, so
            // the "api/" ending matters.
            httpClient = new HttpClient { BaseAddress = apiRoot };
            utf8NoBom = new UTF8Encoding(false);
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SymerexApi()
        {
            Dispose(false);
        }

        public ILiveApi CreateLiveConnection(string partyId, string adminPassword)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(adminPassword));
            Contract.Ensures(Contract.Result<ILiveApi>() != null);

            return new LiveApi(this, partyId, adminPassword);
        }

        public ILiveApi CreateReadOnlyLiveConnection(string partyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Ensures(Contract.Result<ILiveApi>() != null);

            // A null admin password is what separates this connection from the one
            // CreateLiveConnection builds.
            return new LiveApi(this, partyId, null);
        }

        public Task<RestParty> CreatePartyAsync(RestParty parameters, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(parameters.SpotifyUser));

            // Checked before any request is built, so a token that is already cancelled throws
            // OperationCanceledException without sending anything.
            token.ThrowIfCancellationRequested();
            return httpClient.PostAsync("parties", new JsonHttpContent(parameters, utf8NoBom, JsonHttpContent.SymerexJsonSettings), token).ReadAsJson<RestParty>(JsonHttpContent.SymerexJsonSettings);
        }

        public async Task EnqueueOrVoteAsync(string partyId, RestTrack track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(track.Name));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(track.SpotifyId));

            token.ThrowIfCancellationRequested();
            var response = await httpClient.PostAsync($"parties/{partyId}/queue", new JsonHttpContent(track, utf8NoBom, JsonHttpContent.SymerexJsonSettings), token).ConfigureAwait(false);
            // A non-2xx status throws HttpRequestException, and the response body is dropped.
            response.EnsureSuccessStatusCode();
        }

        public Task<RestTrack> GetNextTrackAsync(string partyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            token.ThrowIfCancellationRequested();
            return httpClient.GetAsync($"parties/{partyId}/nextTrack", token).ReadAsJson<RestTrack>(JsonHttpContent.SymerexJsonSettings);
        }

        public Task<RestParty> GetPartyAsync(string id, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(id));

            token.ThrowIfCancellationRequested();
            return httpClient.GetAsync($"parties/{id}", token).ReadAsJson<RestParty>(JsonHttpContent.SymerexJsonSettings);
        }

        public Task<RestParty> GetPartyAsync(int publicPartyId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The integer is appended as text, so for example 42 requests "parties/byPublicID/42".
            return httpClient.GetAsync("parties/byPublicID/" + publicPartyId, token).ReadAsJson<RestParty>(JsonHttpContent.SymerexJsonSettings);
        }

        public Task<RestTrack[]> GetQueueAsync(string partyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            token.ThrowIfCancellationRequested();
            return httpClient.GetAsync($"parties/{partyId}/queue", token).ReadAsJson<RestTrack[]>(JsonHttpContent.SymerexJsonSettings);
        }

        public async Task RemoveTrackAsync(RestParty party, RestTrack track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(party.AdminPassword));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(party.Id));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(track.SpotifyId));

            token.ThrowIfCancellationRequested();
            // This uses the one-argument JsonHttpContent constructor, so encoding and serializer
            // settings are whatever that type uses by default.
            var content = new JsonHttpContent(track);
            // The password travels as a content header on the request body, not in the JSON.
            content.Headers.Add("Admin-Password", party.AdminPassword);
            var response = await httpClient.PostAsync($"parties/{party.Id}/queue/removeTrack", content, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task RemoveVoteAsync(string partyId, RestTrack track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(track.SpotifyId));

            token.ThrowIfCancellationRequested();
            var response = await httpClient.PostAsync($"parties/{partyId}/queue/removeVote", new JsonHttpContent(track, utf8NoBom, JsonHttpContent.SymerexJsonSettings), token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public async Task UpdatePartyAsync(RestParty party, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(party.Id));

            token.ThrowIfCancellationRequested();
            var partyContent = new JsonHttpContent(party, utf8NoBom, JsonHttpContent.SymerexJsonSettings);
            partyContent.Headers.Add("Admin-Password", party.AdminPassword);
            // This stays null when the party has no complete fallback playlist. In that case only
            // the party PUT is sent.
            JsonHttpContent fallbackPlaylistContent = null;
            if (IsValidFallbackPlaylist(party.FallbackPlaylist))
            {
                fallbackPlaylistContent = new JsonHttpContent(party.FallbackPlaylist, utf8NoBom, JsonHttpContent.SymerexJsonSettings);
                fallbackPlaylistContent.Headers.Add("Admin-Password", party.AdminPassword);
            }
            // Both requests run at the same time. A completed null task stands in for the missing
            // playlist request, so the results always form a two-element array with the party
            // response first.
            var responses = await Task.WhenAll(
                httpClient.PutAsync("parties/" + party.Id, partyContent, token),
                fallbackPlaylistContent == null ? Task.FromResult<HttpResponseMessage>(null) : httpClient.PostAsync($"parties/{party.Id}/queue/fallbackTracks", fallbackPlaylistContent, token)
            ).ConfigureAwait(false);
            foreach (var response in responses)
            {
                // A null entry is the skipped playlist request. Successful responses need no
                // further handling.
                if (response == null || response.IsSuccessStatusCode) continue;

                // The body is read before throwing so the server's error text becomes the
                // exception message. Because the loop throws on the first failure in array order,
                // a failed party PUT hides a failed playlist POST.
                var responseBody = await response.Content.ReadAsStringAsync();
                try
                {
                    response.EnsureSuccessStatusCode();
                }
                catch (HttpRequestException e)
                {
                    // The original status exception is kept as the inner exception.
                    throw new HttpRequestException(responseBody, e);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Both Dispose() and the finalizer reach this, and it disposes the client whatever the
        /// flag says.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // disposing is unused, since httpClient is a managed resource
            try
            {
                httpClient.Dispose();
            }
            finally
            {
                // This sits in finally so the finalizer is suppressed even when disposing the
                // client throws.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// A playlist counts as valid when Tracks is non-null (it may be empty) and Link, Name and
        /// Owner are all non-blank. Anything less means UpdatePartyAsync skips the fallback request
        /// without reporting it.
        /// </summary>
        private static bool IsValidFallbackPlaylist(RestPlaylist playlist) =>
            playlist != null && playlist.Tracks != null && !string.IsNullOrWhiteSpace(playlist.Link) && !string.IsNullOrWhiteSpace(playlist.Name) && !string.IsNullOrWhiteSpace(playlist.Owner);

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
        }
    }
}
