/*
 * Declares the asynchronous Symerex web client, where every call takes a CancellationToken.
 * Parties can be created, fetched by string id or by numeric public id, and updated, and tracks
 * can be queued, voted on or removed. Live connections come from two factories: one needs an admin
 * password, and the read-only one needs only the party id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Web {
    public interface ISymerexApi : IDisposable, ISymerexWebService {
        ILiveApi CreateLiveConnection(string partyId, string adminPassword);
        ILiveApi CreateReadOnlyLiveConnection(string partyId);

        Task<RestParty> CreatePartyAsync(RestParty parameters, CancellationToken token);
        Task EnqueueOrVoteAsync(string partyId, RestTrack track, CancellationToken token);
        Task<RestTrack> GetNextTrackAsync(string partyId, CancellationToken token);
        Task<RestParty> GetPartyAsync(string id, CancellationToken token);
        Task<RestParty> GetPartyAsync(int publicPartyId, CancellationToken token);
        Task<RestTrack[]> GetQueueAsync(string partyId, CancellationToken token);
        Task RemoveTrackAsync(RestParty party, RestTrack track, CancellationToken token);
        Task RemoveVoteAsync(string partyId, RestTrack track, CancellationToken token);
        Task UpdatePartyAsync(RestParty party, CancellationToken token);
    }

    /// <summary>
    /// Both ISymerexApi and ILiveApi expose the service address through this interface.
    /// </summary>
    public interface ISymerexWebService {
        Uri Endpoint { get; }
    }
}
