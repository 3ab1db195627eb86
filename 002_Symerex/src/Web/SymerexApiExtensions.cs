/*
 * Lets callers pass a RestParty or plain id strings instead of building request objects
 * themselves. String overloads build new RestParty or RestTrack objects that set only the fields
 * the call needs. Some overloads chain to a sibling overload here instead of calling the interface
 * directly, so their preconditions are checked twice. The exception type named for a blank string
 * differs between overloads: some name ArgumentNullException and others ArgumentException.
 */
using JetBrains.Annotations;
using System;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Web
{
    /// <summary>
    /// Convenience overloads over ISymerexApi that check arguments with Code Contracts, then
    /// forward to the interface methods that take a CancellationToken. Overloads without a token
    /// pass CancellationToken.None, so those calls cannot be cancelled.
    /// </summary>
    public static class SymerexApiExtensions
    {
        /// <summary>
        /// The party must already carry a non-blank CountryCode, Name and SpotifyUser. It is passed
        /// through unchanged, and the task result is whatever RestParty the interface returns.
        /// </summary>
        public static Task<RestParty> CreatePartyAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] RestParty parameters)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(parameters != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(parameters.CountryCode));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(parameters.Name));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(parameters.SpotifyUser));

            return api.CreatePartyAsync(parameters, CancellationToken.None);
        }

        /// <summary>
        /// Checks that track has a non-blank Name and SpotifyId before passing it through as given.
        /// Every precondition here, including a whitespace-only string, names
        /// ArgumentNullException.
        /// </summary>
        public static Task EnqueueOrVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] RestTrack track)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(track.Name));
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(track.SpotifyId));

            return api.EnqueueOrVoteAsync(partyId, track, CancellationToken.None);
        }

        /// <summary>
        /// Passes the three strings and CancellationToken.None to an EnqueueOrVoteAsync overload
        /// that takes them with a token, such as the one below.
        /// </summary>
        public static Task EnqueueOrVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string trackName,
            [NotNull] string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(trackName));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return api.EnqueueOrVoteAsync(partyId, trackName, spotifyId, CancellationToken.None);
        }

        /// <summary>
        /// Builds a RestTrack holding only Name and SpotifyId; all its other properties keep their
        /// defaults.
        /// </summary>
        public static Task EnqueueOrVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string trackName,
            [NotNull] string spotifyId,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(trackName));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return api.EnqueueOrVoteAsync(partyId, new RestTrack() { Name = trackName, SpotifyId = spotifyId }, token);
        }

        /// <summary>
        /// A blank or null partyId is reported as ArgumentNullException here.
        /// </summary>
        public static Task<RestTrack> GetNextTrackAsync(
             [NotNull] this ISymerexApi api,
             [NotNull] string partyId)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(partyId));

            return api.GetNextTrackAsync(partyId, CancellationToken.None);
        }

        /// <summary>
        /// Delegates to the token overload below, which checks the same preconditions again and
        /// sends only party.Id.
        /// </summary>
        public static Task<RestTrack> GetNextTrackAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] RestParty party)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));

            return GetNextTrackAsync(api, party, CancellationToken.None);
        }

        /// <summary>
        /// Only party.Id reaches the interface, so the party's other fields need not be filled in.
        /// </summary>
        public static Task<RestTrack> GetNextTrackAsync(
           [NotNull] this ISymerexApi api,
           [NotNull] RestParty party,
           CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));

            return api.GetNextTrackAsync(party.Id, token);
        }

        /// <summary>
        /// Looks up a party by id alone. A blank id is reported as ArgumentNullException.
        /// </summary>
        public static Task<RestParty> GetPartyAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string id)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(id));

            return api.GetPartyAsync(id, CancellationToken.None);
        }

        /// <summary>
        /// Returns the interface's RestTrack array for the party. A blank partyId is reported as
        /// ArgumentNullException.
        /// </summary>
        public static Task<RestTrack[]> GetQueueAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(partyId));

            return api.GetQueueAsync(partyId, CancellationToken.None);
        }

        /// <summary>
        /// Chains to the token overload below, so the party checks run twice before party.Id is
        /// sent.
        /// </summary>
        public static Task<RestTrack[]> GetQueueAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] RestParty party)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));

            return GetQueueAsync(api, party, CancellationToken.None);
        }

        /// <summary>
        /// Like the GetNextTrackAsync party overload, it reads nothing from party except Id.
        /// </summary>
        public static Task<RestTrack[]> GetQueueAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] RestParty party,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));

            return api.GetQueueAsync(party.Id, token);
        }

        /// <summary>
        /// Passes the given party and track objects on whole. The party must carry both Id and
        /// AdminPassword, and the track a SpotifyId. The party is checked before the track.
        /// </summary>
        public static Task RemoveTrackAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] RestParty party,
            [NotNull] RestTrack track)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.AdminPassword));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(track.SpotifyId));

            return api.RemoveTrackAsync(party, track, CancellationToken.None);
        }

        /// <summary>
        /// Wraps partyId and adminPassword in a new RestParty holding only those two fields. The
        /// caller's track object is passed on as given.
        /// </summary>
        public static Task RemoveTrackAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string adminPassword,
            [NotNull] RestTrack track)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(track.SpotifyId));

            return api.RemoveTrackAsync(new RestParty() { AdminPassword = adminPassword, Id = partyId }, track, CancellationToken.None);
        }

        /// <summary>
        /// Chains to the token overload below with CancellationToken.None.
        /// </summary>
        public static Task RemoveTrackAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string adminPassword,
            [NotNull] string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return RemoveTrackAsync(api, partyId, adminPassword, spotifyId, CancellationToken.None);
        }

        /// <summary>
        /// Builds both request objects from strings. For example, ("p1", "pw", "t9") sends a party
        /// with Id "p1" and AdminPassword "pw", and a track with only SpotifyId "t9".
        /// </summary>
        public static Task RemoveTrackAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string adminPassword,
            [NotNull] string spotifyId,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(adminPassword));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return api.RemoveTrackAsync(new RestParty() { AdminPassword = adminPassword, Id = partyId }, new RestTrack() { SpotifyId = spotifyId }, token);
        }

        /// <summary>
        /// Unlike removing a track, removing a vote takes no admin password. It needs only the
        /// party id and a track with a SpotifyId.
        /// </summary>
        public static Task RemoveVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] RestTrack track)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(track.SpotifyId));

            return api.RemoveVoteAsync(partyId, track, CancellationToken.None);
        }

        /// <summary>
        /// Chains to the token overload below with CancellationToken.None.
        /// </summary>
        public static Task RemoveVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return RemoveVoteAsync(api, partyId, spotifyId, CancellationToken.None);
        }

        /// <summary>
        /// Builds a RestTrack that holds only SpotifyId. For example, spotifyId "t9" gives a track
        /// with Name left unset.
        /// </summary>
        public static Task RemoveVoteAsync(
            [NotNull] this ISymerexApi api,
            [NotNull] string partyId,
            [NotNull] string spotifyId,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(spotifyId));

            return api.RemoveVoteAsync(partyId, new RestTrack() { SpotifyId = spotifyId }, token);
        }

        /// <summary>
        /// Only party.Id is required. The whole party object, with whatever other fields the caller
        /// filled in, is passed to the interface.
        /// </summary>
        public static Task UpdatePartyAsync(
             [NotNull] this ISymerexApi api,
             [NotNull] RestParty party)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!String.IsNullOrWhiteSpace(party.Id));

            return api.UpdatePartyAsync(party, CancellationToken.None);
        }
    }
}
