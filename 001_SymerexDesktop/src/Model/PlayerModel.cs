using Symerex.Collections;
using Symerex.Core;
using Symerex.Desktop.Audio;
using Symerex.Desktop.Audio.Output;
using Symerex.Web;
using GalaSoft.MvvmLight.Threading;
using NAudio;
using NAudio.Wave;
using NLog;
using SpotiFire;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Playlist = SpotiFire.Playlist;
using Track = Symerex.Core.Track;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// A decorator around the Party class that manipulates the local player state.
    /// </summary>
    public class PlayerModel : SessionModel, IDisposable
    {
        /// <summary>
        /// A logger for libspotify log messages.
        /// </summary>
        static readonly Logger spotifyLog = LogManager.GetLogger("libspotify");

        /// <summary>
        /// The AudioOutputManager instance.
        /// </summary>
        readonly AudioOutputManager audioOut;

        private int currentChannelCount;
        private int currentSampleRate;

        /// <summary>
        /// Is this instance disposed?
        /// </summary>
        private int isDisposed = 0;

        /// <summary>
        /// A lock to prevent changing the playback state and other things at the same time;
        /// </summary>
        readonly object playerLock = new object();

        /// <summary>
        /// The playlist in which tracks are saved if this feature is enabled.
        /// </summary>
        Playlist playlist = null;

        /// <summary>
        /// A lock to prevent concurrent accesses to the playlist property.
        /// </summary>
        readonly object playlistLock = new object();

        readonly AsyncTimer playProgressLoop;

        /// <summary>
        /// A lock to prevent concurrent queue modification operations.
        /// </summary>
        readonly AsyncLock queueOperationLock = new AsyncLock();

        private bool _CreatePlaylistFromParty = false;
        private PlaybackState _PlaybackState = PlaybackState.Stopped;
        private Party _Party;
        private SmartObservableCollection<TrackModel> _Queue;
        private PlaylistContainer _UserPlaylistContainer = null;

        /// <summary>
        /// Should the player create a playlist from the played tracks, and save it to the
        /// user's library?
        /// </summary>
        public bool CreatePlaylistFromParty
        {
            get { return _CreatePlaylistFromParty; }
            set { SetProperty(ref _CreatePlaylistFromParty, value); }
        }

        /// <summary>
        /// Gets the track that the player is currently playing.
        /// </summary>
        public TrackModel Current => Queue.FirstOrDefault();

        /// <summary>
        /// Is this player instance playing?
        /// </summary>
        public bool IsPlaying => PlaybackState == PlaybackState.Playing;

        /// <summary>
        /// Is the wrapped party in read-only mode?
        /// </summary>
        public bool IsReadOnly => Party.IsReadOnly || Party.Queue.IsReadOnly;

        /// <summary>
        /// Gets the playback state of this instance.
        /// </summary>
        public PlaybackState PlaybackState
        {
            get { return _PlaybackState; }
            private set
            {
                SetProperty(ref _PlaybackState, value);
                RaisePropertyChanged(nameof(IsPlaying));
            }
        }

        /// <summary>
        /// Gets the wrapped Party instance.
        /// </summary>
        public Party Party
        {
            // The contracts make Party and Queue non-null for the whole lifetime, as
            // ObjectInvariant also states.
            get { Contract.Ensures(Contract.Result<Party>() != null); return _Party; }
            private set { Contract.Requires<ArgumentNullException>(value != null); SetProperty(ref _Party, value); }
        }

        /// <summary>
        /// Gets the queue of tracks that the given player instance plays.
        /// </summary>
        public SmartObservableCollection<TrackModel> Queue
        {
            get { Contract.Ensures(Contract.Result<SmartObservableCollection<TrackModel>>() != null); return _Queue; }
            private set { Contract.Requires<ArgumentNullException>(value != null); SetProperty(ref _Queue, value); }
        }

        /// <summary>
        /// Gets the user's playlist container.
        /// </summary>
        public PlaylistContainer UserPlaylistContainer
        {
            get { return _UserPlaylistContainer; }
            private set { SetProperty(ref _UserPlaylistContainer, value); }
        }

        /// <summary>
        /// Gets or sets the output volume.
        /// </summary>
        /// <value>
        /// The output volume.
        /// </value>
        public double Volume
        {
            // Volume is kept in the range 0.0 to 1.0; values outside it are rejected.
            get { Contract.Ensures(Contract.Result<double>() >= 0.0 && Contract.Result<double>() <= 1.0); return audioOut.Volume; }
            set
            {
                Contract.Requires<ArgumentOutOfRangeException>(value >= 0.0 && value <= 1.0);
                audioOut.Volume = value;
                RaisePropertyChanged(nameof(Volume));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlayerModel"/> class that plays the queue
        /// of the given party through the given session.
        /// </summary>
        /// <param name="party">The party whose queue is played.</param>
        /// <param name="session">The streaming session that plays the tracks.</param>
        public PlayerModel(Party party, Session session)
            : base(session)
        {
            Contract.Requires<ArgumentNullException>(party != null);
            Contract.Requires<ArgumentNullException>(session != null);

            audioOut = new AudioOutputManager();
            Party = party;
            // The local queue starts empty; the first load below fills it and starts playback.
            Queue = new SmartObservableCollection<TrackModel>();
            UserPlaylistContainer = session.PlaylistContainer;

            Party.Queue.CollectionChanged += OnQueueChanged;
            Party.Queue.ConnectionLost += OnQueueConnectionLost;
            Party.Queue.ConnectionRestored += OnQueueConnectionRestored;
            Party.Queue.QueueEventReceived += OnQueueEventReceived;

            Session.GetAudioBufferStats += OnGetAudioBufferStats;
            Session.LogMessage += OnSessionLogMessage;
            Session.MusicDelivered += OnMusicDelivery;
            Session.PlayTokenLost += OnPlayTokenLost;
            Session.StreamingError += OnStreamingError;

            // Started after the output and the queue exist, since its first tick runs at once.
            playProgressLoop = new AsyncTimer(UpdatePlayProgressAsync, 250, CancellationToken.None);

            LoadQueueAsync(Party.Queue);
        }

        /// <summary>
        /// Finalizes this instance.
        /// Only Dispose revokes the connection to the queue.
        /// </summary>
        ~PlayerModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes this instance, revoking the connection to the queue.
        /// </summary>
        public void Dispose() => Dispose(true);

        /// <summary>
        /// Goes to a target play state.
        /// </summary>
        /// <param name="newPlaybackState">The target play state.</param>
        public void GoToPlayState(PlaybackState newPlaybackState)
        {
            lock (playerLock)
            {
                // All transitions run under playerLock; a target equal to the current state, or
                // one not listed for that state, does nothing.
                var previousPlaybackState = PlaybackState;
                Log.Trace(() => $"Going from PlaybackState {previousPlaybackState} to PlaybackState {newPlaybackState}.");

                switch (previousPlaybackState)
                {
                    case PlaybackState.Playing:
                        switch (newPlaybackState)
                        {
                            case PlaybackState.Paused:
                                Session.PlayerPause();
                                audioOut.Pause();
                                PlaybackState = newPlaybackState;
                                break;

                            case PlaybackState.Stopped:
                                Session.PlayerPause();
                                audioOut.Stop();
                                Session.PlayerUnload();
                                PlaybackState = newPlaybackState;
                                break;
                        }
                        break;

                    case PlaybackState.Paused:
                        switch (newPlaybackState)
                        {
                            case PlaybackState.Playing:
                                try
                                {
                                    // Resuming from pause only continues the loaded track. An
                                    // MmException from the audio device counts as an unplayable
                                    // track and moves on.
                                    Session.PlayerPlay();
                                    audioOut.Play();
                                    PlaybackState = newPlaybackState;
                                }
                                catch (AggregateException ex)
                                {
                                    if (ex.InnerException is MmException)
                                    {
                                        // No SpotifyException exists here, so null is passed and
                                        // the log shows "N/A" as the error.
                                        OnTrackNotPlayable(Current, newPlaybackState, ex: null);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                break;

                            case PlaybackState.Stopped:
                                Session.PlayerPause();
                                Session.PlayerUnload();
                                audioOut.Stop();
                                PlaybackState = newPlaybackState;
                                break;
                        }
                        break;

                    case PlaybackState.Stopped:
                        switch (newPlaybackState)
                        {
                            case PlaybackState.Playing:
                                // Starting from stopped always loads the first queued track
                                // afresh; with an empty queue the state stays Stopped.
                                var trackModel = Current;
                                if (trackModel != null)
                                {
                                    try
                                    {
                                        var loadTrack = ToSpotiFireTrackAsync(Session, trackModel);

                                        // Pausing and unloading first clears any track still
                                        // loaded in the session before the new one is loaded.
                                        Session.PlayerPause();
                                        Session.PlayerUnload();
                                        // Blocks until the track is loaded; a load failure is
                                        // thrown unwrapped, so a SpotifyException reaches the catch.
                                        Session.PlayerLoad(loadTrack.GetAwaiter().GetResult());
                                        Session.PlayerPlay();

                                        audioOut.Play();
                                        PlaybackState = newPlaybackState;
                                    }
                                    catch (SpotifyException e)
                                    {
                                        // Only unplayable or forbidden tracks are skipped; every
                                        // other Spotify error propagates to the caller.
                                        if (e.Error == Error.TrackNotPlayable || e.Error == Error.PermissionDenied)
                                        {
                                            OnTrackNotPlayable(trackModel, newPlaybackState, e);
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }
                                break;
                        }
                        break;

                    default:
                        throw new InvalidOperationException("Undefined previous PlaybackState: " + previousPlaybackState);
                }
            }
        }

        /// <summary>
        /// Pushes and saves the current play state, and changes it to the given state.
        /// </summary>
        /// <param name="state">The new play state.</param>
        public PlayerStateFrame PushPlayState(PlaybackState state)
        {
            // The frame holds the state before the change; disposing it (as PopAsync does) returns
            // the player to that state.
            var current = PlayerStateFrame.Capture(this);
            GoToPlayState(state);
            return current;
        }

        /// <summary>
        /// Starts or resumes the player.
        /// </summary>
        public void Play()
        {
            GoToPlayState(PlaybackState.Playing);
        }

        /// <summary>
        /// Pauses the player.
        /// </summary>
        public void Pause()
        {
            GoToPlayState(PlaybackState.Paused);
        }

        /// <summary>
        /// Convenience method that starts or pauses the player.
        /// </summary>
        public void PlayOrPause()
        {
            // The lock is reentrant, so holding it here keeps the read of the state and the
            // transition as one step.
            lock (playerLock)
            {
                switch (PlaybackState)
                {
                    case PlaybackState.Playing:
                        GoToPlayState(PlaybackState.Paused);
                        break;

                    case PlaybackState.Paused:
                    case PlaybackState.Stopped:
                        GoToPlayState(PlaybackState.Playing);
                        break;
                }
            }
        }

        /// <summary>
        /// Removes the given track from the queue owned by the currently played party.
        /// </summary>
        /// <param name="track">The track to remove.</param>
        /// <returns>
        /// A task that can be used to await the operation's completion.
        /// </returns>
        public Task RemoveAsync(Track track)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the party is opened in readonly mode.");
            return RemoveAsync(track, CancellationToken.None);
        }

        /// <summary>
        /// Removes the given track from the queue owned by the currently played party.
        /// </summary>
        /// <param name="track">The track to remove.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>
        /// A task that can be used to await the operation's completion.
        /// </returns>
        public Task RemoveAsync(Track track, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(track != null);
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the party is opened in readonly mode.");
            return RemoveAsync(track.SpotifyId, token);
        }

        /// <summary>
        /// Removes the given track from the queue owned by the currently played party.
        /// </summary>
        /// <param name="spotifyId">The Spotify ID of the track to remove.</param>
        /// <returns>
        /// A task that can be used to await the operation's completion.
        /// </returns>
        public Task RemoveAsync(string spotifyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the party is opened in readonly mode.");
            return RemoveAsync(spotifyId, CancellationToken.None);
        }

        /// <summary>
        /// Removes the given track from the queue owned by the currently played party.
        /// </summary>
        /// <param name="spotifyId">The Spotify ID of the track to remove.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>
        /// A task that can be used to await the operation's completion.
        /// </returns>
        public Task RemoveAsync(string spotifyId, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(spotifyId));
            Contract.Requires<InvalidOperationException>(!IsReadOnly, "Cannot remove if the party is opened in readonly mode.");
            return Party.Queue.RemoveAsync(spotifyId, token);
        }

        /// <summary>
        /// Stops the player.
        /// </summary>
        public void Stop()
        {
            GoToPlayState(PlaybackState.Stopped);
        }

        /// <summary>
        /// Skips the currently playing track.
        /// </summary>
        public Task SkipAsync()
        {
            Contract.Requires<InvalidOperationException>(!IsReadOnly);
            return SkipAsync(CancellationToken.None);
        }

        /// <summary>
        /// Skips the currently playing track.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        public async Task SkipAsync(CancellationToken token)
        {
            Contract.Requires<InvalidOperationException>(!IsReadOnly);

            // Checked before any queue work, so a skip after disposal fails instead of touching
            // disposed objects.
            if (isDisposed == 1)
            {
                throw new ObjectDisposedException(typeof(PlayerModel).FullName);
            }

            Log.Debug("Skipping the track.");

            // The local queue is popped before the shared party queue is told to skip.
            await PopAsync(token);
            await Party.Queue.SkipAsync(token);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        [SecurityCritical, HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // CompareExchange makes disposal run at most once, even when Dispose is called twice.
            // The finalizer touches no managed object, since those may be finalized already.
            if (disposing && Interlocked.CompareExchange(ref isDisposed, 1, 0) == 0)
            {
                try
                {
                    // Playback is stopped before the event handlers are detached and the output
                    // disposed, so no delivery reaches a disposed output.
                    Stop();

                    Party.Queue.CollectionChanged -= OnQueueChanged;
                    Party.Queue.ConnectionLost -= OnQueueConnectionLost;
                    Party.Queue.ConnectionRestored -= OnQueueConnectionRestored;
                    Party.Queue.QueueEventReceived -= OnQueueEventReceived;

                    Session.GetAudioBufferStats -= OnGetAudioBufferStats;
                    Session.LogMessage -= OnSessionLogMessage;
                    Session.MusicDelivered -= OnMusicDelivery;
                    Session.PlayTokenLost -= OnPlayTokenLost;
                    Session.StreamingError -= OnStreamingError;

                    audioOut.Dispose();
                    playProgressLoop.Stop();
                    queueOperationLock.Dispose();

                    // The playlist field is taken and cleared atomically so a concurrent progress
                    // tick cannot keep using the disposed playlist.
                    var partyPlaylist = Interlocked.Exchange(ref playlist, null);

                    if (partyPlaylist != null)
                    {
                        try
                        {
                            partyPlaylist.Dispose();
                        }
                        catch (AccessViolationException)
                        {
                        }
                    }

                    Party.Dispose();
                }
                finally
                {
                    // In finally so the finalizer is suppressed even when one of the teardown
                    // steps throws.
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Loads a new set of tracks into the play queue in a manner that only changes what has
        /// to change.
        /// </summary>
        /// <param name="changedQueue">The changed queue.</param>
        /// <param name="playIfQueueWasEmpty">if set to <c>true</c>, the player will start playing when the queue was empty before.</param>
        private Task LoadQueueAsync(IEnumerable<Track> changedQueue, bool playIfQueueWasEmpty = true)
        {
            Contract.Requires<ArgumentNullException>(changedQueue != null);

            if (isDisposed != 0)
            {
                throw new ObjectDisposedException(typeof(PlayerModel).FullName);
            }

            // Only the first and second tracks get fanart and prefetch, so the next track is ready
            // when the current one ends.
            var newQueue = changedQueue.Select(t => new TrackModel(this, t)).ToList();
            var current = newQueue.FirstOrDefault();

            if (current != null)
            {
                current.Artist.LoadFanartsAsync();
                current.IsPlaying = true;
            }

            var next = newQueue.ElementAtOrDefault(1);

            if (next != null)
            {
                next.Artist.LoadFanartsAsync();
                next.PrefetchAsync();
            }

            // Requests one compaction of the large object heap at the next full collection, since
            // rebuilt queues and artwork leave large objects behind.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

            // Runs on the UI dispatcher because the queue is bound to the view; the async lock
            // keeps it from overlapping PopAsync. The returned task ends when the update has.
            async Task UpdateLocalQueue()
            {
                using (await queueOperationLock.LockAsync())
                {
                    if (Queue.Any())
                    {
                        // The head is kept as it is, so an update from the party never interrupts
                        // the playing track; only the rest is replaced.
                        Queue.ReplaceAll(new[] { Queue.First() }.Concat(newQueue.Skip(1)));
                    }
                    else
                    {
                        Queue.AddRange(newQueue);

                        // Playback starts on its own only when the local queue went from empty to
                        // filled.
                        if (playIfQueueWasEmpty)
                        {
                            Play();
                        }
                    }
                }
            }

            return DispatcherHelper.UIDispatcher.InvokeAsync(UpdateLocalQueue).Task.Unwrap();
        }

        void OnGetAudioBufferStats(object sender, AudioBufferStatsEventArgs e)
        {
            var stats = audioOut.GetAudioBufferStatistics();

            e.Samples = (int)stats.SampleCount;
            e.Stutters = e.Stutters;
        }

        void OnMusicDelivery(object sender, MusicDeliveryEventArgs e)
        {
            try
            {
                // Zero frames mark a discontinuity or end of stream, so the output is stopped
                // rather than fed.
                if (e.Frames != 0)
                {
                    // ConsumedFrames tells libspotify how many frames were accepted; the rest are
                    // delivered again later.
                    e.ConsumedFrames = audioOut.EnqueueSamples(
                        e.Samples, e.Frames,
                        new AudioFormat(e.Channels, e.Rate)
                    );

                    currentChannelCount = e.Channels;
                    currentSampleRate = e.Rate;
                }
                else
                {
                    audioOut.Stop();
                }
            }
            catch (AggregateException agg)
            {
                var mm = agg.InnerException as MmException;

                // The MmException inside is reported when present, otherwise the whole aggregate.
                OnSampleEnqueueFailed((Exception)mm ?? agg);
            }
        }

        /// <summary>
        /// Another client took the play token, so playback is paused instead of stopped and can
        /// resume.
        /// </summary>
        void OnPlayTokenLost(object sender, SessionEventArgs e)
        {
            Pause();
        }

        void OnQueueChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The sender is the party queue, which must be an IEnumerable of tracks for this cast
            // to hold.
            LoadQueueAsync((IEnumerable<Track>)sender);
        }

        void OnQueueConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            ShowMessage(Resources.Strings.PlayerViewStrings.ConnectionLostMessage, UserMessageLevel.Error);
        }

        void OnQueueConnectionRestored(object sender, ConnectionRestoredEventArgs e)
        {
            ShowMessage(Resources.Strings.PlayerViewStrings.ConnectionRestoredMessage, UserMessageLevel.Success);
        }

        void OnQueueEventReceived(object sender, QueueEventReceivedEventArgs e)
        {
            switch (e.Operation)
            {
                case QueueOperation.ChangeVolume:
                    // Remote volume commands go through the same range check as local ones.
                    Volume = ((ChangeVolumeQueueEventReceivedArgs)e).Volume;
                    break;

                case QueueOperation.Play:
                    GoToPlayState(PlaybackState.Playing);
                    break;

                case QueueOperation.Pause:
                    GoToPlayState(PlaybackState.Paused);
                    break;

                case QueueOperation.Skip:
                    // Read-only players cannot skip on the shared queue, so they only drop their
                    // local head. A failed skip or pop is shown to the user rather than lost.
                    if (!IsReadOnly)
                    {
                        SkipAsync().ContinueWith(t => ShowMessage(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                    }
                    else
                    {
                        PopAsync(CancellationToken.None).ContinueWith(t => ShowMessage(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
                    }
                    break;
            }
        }

        void OnSampleEnqueueFailed(Exception ex)
        {
            var current = Current;

            Log.Error(
                $"An error occured while enqueing samples for '{current?.Name ?? "N/A"}' by '{current?.Artist.Name ?? "N/A"}', playing the next track instead.",
                ex);

            ShowMessage(
                string.Format(Resources.Strings.SpotifyErrors.TrackNotPlayableErrorMessage, current?.Name ?? "N/A"),
                UserMessageLevel.Error);

            Task skip;

            if (IsReadOnly)
            {
                skip = PopAsync(CancellationToken.None);
            }
            else
            {
                skip = SkipAsync();
            }

            // Playback is resumed whatever the outcome of the skip, including a failed or
            // cancelled one.
            skip.ContinueWith(
                t => GoToPlayState(PlaybackState.Playing));
        }

        void OnSessionLogMessage(object sender, SessionEventArgs e)
        {
            // libspotify messages start with a prefix ending in a space; text after it is used,
            // and its first letter 'E' marks an error.
            int first = e.Message.IndexOf(' ');
            int cut = first < 0 ? 0 : first;

            var logMessage = e.Message.Substring(cut).Trim();

            // An empty message after trimming throws here.
            if (logMessage[0] == 'E')
            {
                spotifyLog.Error(() => logMessage.Substring(logMessage.IndexOf(' ')).Trim());
            }
            else
            {
                spotifyLog.Info(() => logMessage.Substring(logMessage.IndexOf(' ')).Trim());
            }
        }

        void OnStreamingError(object sender, SessionEventArgs e)
        {
            Log.Warn("Streaming error '{0}' occured, stopping playback.", e.Error);
            Stop();
        }

        void OnTrackNotPlayable(TrackModel trackModel, PlaybackState newPlaybackState, SpotifyException ex)
        {
            Contract.Requires<ArgumentNullException>(trackModel != null);

            Log.Error(() => $"Track '{trackModel.Name}' by '{trackModel.Artist.Name}' not playable ({ex?.Error.ToString() ?? "N/A"}), playing the next one instead.");

            ShowMessage(
                string.Format(Resources.Strings.SpotifyErrors.TrackNotPlayableErrorMessage, trackModel.Name),
                UserMessageLevel.Error);

            Task skip;

            if (IsReadOnly)
            {
                skip = PopAsync(CancellationToken.None);
            }
            else
            {
                skip = SkipAsync();
            }

            // Returns to the state that was being entered, after the unplayable track has left the
            // queue.
            skip.ContinueWith(t => GoToPlayState(newPlaybackState));
        }

        async Task PopAsync(CancellationToken token)
        {
            // Checked again inside the dispatcher call, since cancellation may come while the call
            // waits in the queue.
            token.ThrowIfCancellationRequested();

            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

            await DispatcherHelper.UIDispatcher.InvokeAsync(async () =>
            {
                token.ThrowIfCancellationRequested();

                // The player stops while the head is removed and returns to its earlier state when
                // the frame is disposed, which loads the new head if it was playing.
                using (await queueOperationLock.LockAsync(token))
                using (PushPlayState(PlaybackState.Stopped))
                {
                    // An empty queue is tolerated; the pop then does nothing.
                    if (Queue.Count > 0)
                    {
                        Queue.RemoveAt(0);
                    }

                    if (Queue.Count > 0)
                    {
                        // The new head is marked playing, and the one after it gets its fanart
                        // loaded ahead of time.
                        Queue[0].IsPlaying = true;
                    }

                    if (Queue.Count > 1)
                    {
                        Queue[1].Artist.LoadFanartsAsync();
                    }
                }
            }, DispatcherPriority.Background, token).Task.Unwrap();
        }

        /// <summary>
        /// Updates the play progress of the current track and advances the queue once the
        /// track has ended, optionally saving it to the party playlist.
        /// </summary>
        /// <param name="ct">The cancellation token.</param>
        async Task UpdatePlayProgressAsync(CancellationToken ct)
        {
            var current = Current;

            if (!IsPlaying || current == null)
            {
                return;
            }

            long position = audioOut.Position;
            // Channel count and sample rate are copied once so one pass works with one format,
            // even if the delivery thread changes them meanwhile.
            int channelCount = currentChannelCount;
            int sampleRate = currentSampleRate;
            var elapsed = TimeSpan.Zero;

            // Stays at zero until the first delivery with frames has set the format, so a track
            // without delivered audio yet reports no progress and no division by zero occurs.
            if (channelCount != 0 && sampleRate != 0)
            {
                // Audio position is in bytes; dividing by channels times 2 turns it into frames,
                // assuming 16-bit samples. Example: 1,764,000 bytes at 2 channels gives 441,000
                // frames, which at 44,100 Hz is 10,000 ms.
                position /= currentChannelCount * 2;
                elapsed = TimeSpan.FromMilliseconds(position * 1000d / currentSampleRate);
            }

            var progress = current.UpdatePlayProgress(elapsed);

            // IsPlaying is checked again because the player may have paused or stopped during the
            // progress update. Read-only parties never advance the queue or save tracks from here.
            if (!IsPlaying || !progress.HasEnded || IsReadOnly)
            {
                return;
            }

            // The skip starts before the playlist work, so the next track is not held up by
            // playlist loading; it is awaited last so its failures still surface.
            var skip = SkipAsync();

            if (CreatePlaylistFromParty)
            {
                Playlist partyPlaylist;

                // The playlist is created lazily, once per player, under the lock so two progress
                // ticks cannot each create one.
                lock (playlistLock)
                {
                    partyPlaylist = playlist;

                    if (partyPlaylist == null)
                    {
                        // UserPlaylistContainer must be set before this feature is enabled,
                        // otherwise this throws a null reference.
                        partyPlaylist = playlist = UserPlaylistContainer.Playlists.Create(string.Format(
                            "Symerex - {0} - {1} - {2}",
                            Party.Name, DateTime.Today.ToShortDateString(), Party.PublicId));
                    }
                }

                await partyPlaylist.LoadAsync();

                // The SpotiFire track is disposed after adding; the playlist keeps its own
                // reference.
                using (var track = await ToSpotiFireTrackAsync(Session, current))
                {
                    partyPlaylist.Tracks.Add(track);
                }
            }

            await skip;
        }

        static Task<SpotiFire.Track> ToSpotiFireTrackAsync(Session session, Track track)
        {
            Contract.Requires<ArgumentNullException>(session != null);
            Contract.Requires<ArgumentNullException>(track != null);

            // The Spotify ID is turned into a track link, and the link is parsed by the session.
            var link = session.ParseLink(LinkBuilder.TrackIdToLink(track.SpotifyId));

            Contract.Assume(link != null);

            SpotiFire.Track spotifyTrack = link.AsTrack();

            if (spotifyTrack == null)
            {
                // this should never happen at runtime. Ever.
                throw new InvalidOperationException(
                    "The track returned by the Spotify Link was null. This SHOULD NOT happen at runtime.");
            }

            // CheckPost rethrows load faults as they are, not wrapped in an AggregateException.
            return spotifyTrack.LoadAsync()
                .ContinueWith(CheckPost);
        }

        /// <summary>
        /// Checks the result of a the track loader.
        /// </summary>
        /// <param name="task">The task returning a loaded Track instance.</param>
        /// <returns>The loaded SpotiFire Track instance.</returns>
        private static SpotiFire.Track CheckPost(Task<SpotiFire.Track> task)
        {
            Contract.Ensures(Contract.Result<SpotiFire.Track>() != null);
            return task.GetAwaiter().GetResult();
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            Contract.Invariant(audioOut != null);
            Contract.Invariant(_Party != null);
            Contract.Invariant(_Queue != null);
        }
    }
}
