/*
 * Keeps a local, observable copy of a party's track queue in step with a remote service. A static
 * OpenAsync or OpenReadOnlyAsync creates a live connection and fetches the starting queue through
 * ISymerexApi. Only then does it build the instance, which subscribes to the live connection's
 * events. Server pushes arrive through OnQueueChanged and rewrite the local list under queueLock,
 * while connection and queue-event notifications are re-raised to subscribers. Enqueue and vote
 * requests go straight to the API; removal and skip change the local list first and then tell the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Collections;
using Symerex.Web;

namespace Symerex.Core
{
    public class TrackQueue : ObservableObject, IDisposable, INotifyCollectionChanged, INotifyPropertyChanged,
                              IReadOnlyList<Track>
    {
        /// <summary>
        /// Null for read-only queues. The constructor contract and the invariant require a
        /// non-blank value whenever IsReadOnly is false. Only RemoveAsync sends it to the server.
        /// </summary>
        readonly string adminPassword;
        readonly ILiveApi liveApi;
        readonly SmartObservableCollection<Track> queue;
        /// <summary>
        /// Guards the reads and writes of queue made by the indexer, the enumerator, RemoveAsync,
        /// Pop and ProcessQueueUpdate, so a live server update cannot interleave with a local
        /// removal or skip.
        /// </summary>
        readonly object queueLock;

        ISymerexApi _Api;
        bool _IsReadOnly;
        string _PartyId;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public event EventHandler<ConnectionRestoredEventArgs> ConnectionRestored;

        public event EventHandler<QueueEventReceivedEventArgs> QueueEventReceived;

        public ISymerexApi Api
        {
            get
            {
                return _Api;
            }
            private set
            {
                // Set only by the constructor, so a non-null Api holds for the object's whole
                // life.
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _Api, value);
            }
        }

        public int Count
        {
            get
            {
                return queue.Count;
            }
        }

        public Track Current
        {
            get
            {
                // The front entry is treated as the playing track and is null when the list is
                // empty. ProcessQueueUpdate keeps this entry in place across server updates, and
                // SkipAsync removes it.
                return queue.FirstOrDefault();
            }
        }

        public ConnectionState ConnectionState
        {
            get
            {
                return liveApi.ConnectionState;
            }
        }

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

        public bool HasTracks
        {
            get
            {
                return Count > 0;
            }
        }

        public string PartyId
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));

                return _PartyId;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                SetProperty(ref _PartyId, value);
            }
        }

        public Track this[int index]
        {
            get
            {
                lock (queueLock)
                {
                    return queue[index];
                }
            }
        }

        /// <summary>
        /// Private, so instances come only from the Open factories, which have already created
        /// liveApi and fetched the initial tracks. From here on the queue owns liveApi and disposes
        /// it in Dispose.
        /// </summary>
        TrackQueue(ISymerexApi api, ILiveApi liveApi, IEnumerable<Track> tracks, string partyId,
                   string adminPassword, bool isReadOnly)
        {
            Contract.Requires<ArgumentNullException>(api != null);
            Contract.Requires<ArgumentNullException>(liveApi != null);
            Contract.Requires<ArgumentNullException>(tracks != null);
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(isReadOnly || !string.IsNullOrWhiteSpace(adminPassword));

            Api = api;
            PartyId = partyId;
            IsReadOnly = isReadOnly;
            this.adminPassword = adminPassword;

            queue = new SmartObservableCollection<Track>(tracks);
            queueLock = new object();
            // Hooked before the live-connection events below, so the first server update is
            // already forwarded as this object's CollectionChanged.
            queue.CollectionChanged += (s, e) => Raise(CollectionChanged, e);

            // Live handlers are attached last, after queue and queueLock exist, because an update
            // that arrived earlier would find no lock or list to work on.
            this.liveApi = liveApi;
            this.liveApi.ConnectionLost += OnConnectionLost;
            this.liveApi.ConnectionRestored += OnConnectionRestored;
            this.liveApi.QueueChanged += OnQueueChanged;
            this.liveApi.QueueEventReceived += OnQueueEventReceived;
        }

        /// <summary>
        /// Restates the constructor's preconditions as object invariants, so a writable queue with
        /// a blank password is never a valid state.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();

            Contract.Invariant(IsReadOnly || !string.IsNullOrWhiteSpace(adminPassword));
            Contract.Invariant(_Api != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(_PartyId));
            Contract.Invariant(queue != null);
        }

        ~TrackQueue()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Every EnqueueOrVote overload funnels into the (name, spotifyId, token) form. None of
        /// them touch the local list, so the change shows up only when the server pushes a new
        /// queue through OnQueueChanged.
        /// </summary>
        public Task EnqueueOrVoteAsync(Track track)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot enqueue or vote if the TrackQueue is read-only.");

            return EnqueueOrVoteAsync(track, CancellationToken.None);
        }

        public Task EnqueueOrVoteAsync(Track track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot enqueue or vote if the TrackQueue is read-only.");

            return EnqueueOrVoteAsync(track.TrackName, track.SpotifyId, token);
        }

        public Task EnqueueOrVoteAsync(string name, string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(name));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot enqueue or vote if the TrackQueue is read-only.");

            return EnqueueOrVoteAsync(name, spotifyId, CancellationToken.None);
        }

        public Task EnqueueOrVoteAsync(string name, string spotifyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(name));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot enqueue or vote if the TrackQueue is read-only.");

            // Checked before the call, so a token that is already cancelled never reaches the API.
            token.ThrowIfCancellationRequested();
            return Api.EnqueueOrVoteAsync(PartyId, name, spotifyId, token);
        }

        /// <summary>
        /// Copies the list under queueLock and enumerates the copy. Callers can therefore iterate
        /// while server updates or removals change the queue, without the enumerator seeing those
        /// changes.
        /// </summary>
        public IEnumerator<Track> GetEnumerator()
        {
            Contract.Ensures(Contract.Result<IEnumerator<Track>>() != null);

            List<Track> snapshot;
            lock (queueLock)
            {
                snapshot = queue.ToList();
            }

            return snapshot.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            Contract.Ensures(Contract.Result<System.Collections.IEnumerator>() != null);

            return GetEnumerator();
        }

        public Task RemoveAsync(Track track)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the TrackQueue is read-only.");

            return RemoveAsync(track, CancellationToken.None);
        }

        public Task RemoveAsync(Track track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the TrackQueue is read-only.");

            return RemoveAsync(spotifyId: track.SpotifyId, token: token);
        }

        public Task RemoveAsync(string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the TrackQueue is read-only.");

            return RemoveAsync(spotifyId, CancellationToken.None);
        }

        /// <summary>
        /// Removes locally first, under the lock, and contacts the server only if at least one
        /// track matched. When none match, the returned task completes with false and no request is
        /// made. Every entry with that SpotifyId is removed, so duplicates all go at once.
        /// </summary>
        public Task RemoveAsync(string spotifyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the TrackQueue is read-only.");

            token.ThrowIfCancellationRequested();

            lock (queueLock)
            {
                if (!queue.RemoveWhere(t => t.SpotifyId == spotifyId).Any())
                {
                    return Task.FromResult(false);
                }
            }

            return Api.RemoveTrackAsync(PartyId, adminPassword, spotifyId, token);
        }

        public Task SkipAsync()
        {
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot skip if the TrackQueue is read-only.");

            return SkipAsync(CancellationToken.None);
        }

        /// <summary>
        /// Drops the front track locally before the live connection signals the next track, so
        /// Current already shows the following track while the signal is in flight. On an empty
        /// queue Pop changes nothing, but the signal is still sent.
        /// </summary>
        public Task SkipAsync(CancellationToken token)
        {
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot skip if the TrackQueue is read-only.");

            token.ThrowIfCancellationRequested();
            Pop();

            return liveApi.SignalNextTrackAsync(token);
        }

        /// <summary>
        /// Called from both Dispose() and the finalizer. The disposing flag is not consulted, so
        /// both paths run the same unsubscription and liveApi disposal. SuppressFinalize sits in
        /// the finally block so that it runs even if disposing the connection throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                liveApi.ConnectionLost -= OnConnectionLost;
                liveApi.ConnectionRestored -= OnConnectionRestored;
                liveApi.QueueChanged -= OnQueueChanged;
                liveApi.QueueEventReceived -= OnQueueEventReceived;
                liveApi.Dispose();
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        void Pop()
        {
            lock (queueLock)
            {
                if (queue != null && queue.Any())
                {
                    queue.RemoveAt(0);
                }
            }
        }

        void OnConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            Raise(ConnectionLost, e);
        }

        void OnConnectionRestored(object sender, ConnectionRestoredEventArgs e)
        {
            Raise(ConnectionRestored, e);
        }

        /// <summary>
        /// The server sends the full queue as RestTrack items. These are converted to Track objects
        /// and merged by ProcessQueueUpdate.
        /// </summary>
        void OnQueueChanged(object sender, QueueChangedEventArgs e)
        {
            ProcessQueueUpdate(e.Queue);
        }

        void OnQueueEventReceived(object sender, QueueEventReceivedEventArgs e)
        {
            Raise(QueueEventReceived, e);
        }

        void ProcessQueueUpdate(IEnumerable<RestTrack> restTracks)
        {
            Contract.Requires<ArgumentNullException>(restTracks != null);

            // The Select is lazy, so the Track objects are created when the other overload
            // enumerates the sequence inside the lock.
            ProcessQueueUpdate(restTracks.Select(t => new Track(t)));
        }

        /// <summary>
        /// Keeps the local first track and replaces everything after it with the server list minus
        /// the server's first entry. For example, local [A, B] with server [X, Y, Z] becomes [A, Y,
        /// Z]. An empty local list takes the whole server list, so [] with [X, Y] becomes [X, Y].
        /// </summary>
        void ProcessQueueUpdate(IEnumerable<Track> tracks)
        {
            Contract.Requires<ArgumentNullException>(tracks != null);

            lock (queueLock)
            {
                if (queue.Count > 0)
                {
                    queue.ReplaceAll(new[]
                    {
                        queue[0]
                    }.Concat(tracks.Skip(1)));
                }
                else
                {
                    queue.AddRange(tracks);
                }
            }
        }

        /// <summary>
        /// Accepts only a writable party with a non-blank AdminPassword, and forwards its Id,
        /// AdminPassword and Api.
        /// </summary>
        public static Task<TrackQueue> OpenAsync(Party party)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(party.AdminPassword));
            Contract.Requires<ArgumentException>(!party.IsReadOnly);

            return OpenAsync(party, CancellationToken.None);
        }

        public static Task<TrackQueue> OpenAsync(Party party, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(party.AdminPassword));
            Contract.Requires<ArgumentException>(!party.IsReadOnly);

            return OpenAsync(party.Id, party.AdminPassword, party.Api, token);
        }

        public static Task<TrackQueue> OpenAsync(string partyId, string adminPassword, ISymerexApi api)
        {
            Contract.Requires<ArgumentException>(api != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(adminPassword));

            return OpenAsync(partyId, adminPassword, api, CancellationToken.None);
        }

        /// <summary>
        /// The live connection is created before the queue is fetched. If the fetch fails or is
        /// cancelled, the connection is disposed and the exception rethrown. Otherwise the new
        /// TrackQueue takes it over.
        /// </summary>
        public static async Task<TrackQueue> OpenAsync(string partyId, string adminPassword, ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentException>(api != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(partyId));
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(adminPassword));

            token.ThrowIfCancellationRequested();
            ILiveApi liveApi = api.CreateLiveConnection(partyId, adminPassword);

            RestTrack[] apiTracks;
            try
            {
                // ConfigureAwait(false) lets the rest of this method, including construction of
                // the queue, finish off the caller's synchronization context.
                apiTracks = await api.GetQueueAsync(partyId, token).ConfigureAwait(false);
            }
            catch
            {
                // No queue will own the live connection, so it is closed here.
                liveApi.Dispose();
                throw;
            }
            IEnumerable<Track> tracks = apiTracks.Select(restTrack => new Track(restTrack));
            // Passing false makes the queue writable. adminPassword was already required to be
            // non-blank above, which meets the constructor's contract.
            return new TrackQueue(api, liveApi, tracks, partyId, adminPassword, false);
        }

        /// <summary>
        /// Unlike OpenAsync, this makes no password or read-only check on party, so any party can
        /// be opened for viewing.
        /// </summary>
        public static Task<TrackQueue> OpenReadOnlyAsync(Party party)
        {
            Contract.Requires<ArgumentNullException>(party != null);

            return OpenReadOnlyAsync(party, CancellationToken.None);
        }

        public static Task<TrackQueue> OpenReadOnlyAsync(Party party, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(party != null);

            return OpenReadOnlyAsync(party.Id, party.Api, token);
        }

        public static Task<TrackQueue> OpenReadOnlyAsync(string partyId, ISymerexApi api)
        {
            Contract.Requires<ArgumentException>(api != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(partyId));

            return OpenReadOnlyAsync(partyId, api, CancellationToken.None);
        }

        /// <summary>
        /// Follows the same steps as the writable OpenAsync, but with a connection that needs no
        /// password. The queue is built with a null password and IsReadOnly set to true, so the
        /// contracts of every enqueue, remove and skip method reject calls on it.
        /// </summary>
        public static async Task<TrackQueue> OpenReadOnlyAsync(string partyId, ISymerexApi api, CancellationToken token)
        {
            Contract.Requires<ArgumentException>(api != null);
            Contract.Requires<ArgumentException>(!string.IsNullOrWhiteSpace(partyId));

            token.ThrowIfCancellationRequested();
            ILiveApi liveApi = api.CreateReadOnlyLiveConnection(partyId);

            RestTrack[] apiTracks;
            try
            {
                apiTracks = await api.GetQueueAsync(partyId, token).ConfigureAwait(false);
            }
            catch
            {
                // No queue will own the live connection, so it is closed here.
                liveApi.Dispose();
                throw;
            }
            IEnumerable<Track> tracks = apiTracks.Select(restTrack => new Track(restTrack));
            return new TrackQueue(api, liveApi, tracks, partyId, null, true);
        }
    }
}
