using System;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Web
{
    public static class LiveApiExtensions
    {
        /// <summary>
        ///     Signals that the next track should be played.
        /// </summary>
        /// <param name="liveApi">The <see cref="ILiveApi" />.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public static Task SignalNextTrackAsync(this ILiveApi liveApi)
        {
            Contract.Requires<ArgumentNullException>(liveApi != null);
            // A read-only instance has no admin password, so it cannot advance the queue; this
            // throws InvalidOperationException instead of sending the request.
            Contract.Requires<InvalidOperationException>(!liveApi.IsReadOnly, "Cannot signal the next track, ILiveApi is in read-only mode.");

            // The request cannot be cancelled.
            return liveApi.SignalNextTrackAsync(CancellationToken.None);
        }

        /// <summary>
        /// Returns a <see cref="Task{TResult}"/> representing the next <see cref="ILiveApi.QueueChanged"/> event.
        /// </summary>
        /// <param name="liveApi">The <see cref="ILiveApi"/>.</param>
        /// <returns>A <see cref="Task{TResult}"/> representing the next <see cref="ILiveApi.QueueChanged"/> event.</returns>
        public static Task<RestTrack[]> WhenQueueChangedAsync(this ILiveApi liveApi)
        {
            Contract.Requires<ArgumentNullException>(liveApi != null);

            // The task completes on the next QueueChanged only; if no event is ever raised, it
            // never completes.
            var tcs = new TaskCompletionSource<RestTrack[]>();

            EventHandler<QueueChangedEventArgs> handler = null;
            // The handler removes itself after the first event. TrySetResult tolerates a second
            // event that is already in flight.
            handler = (s, e) => {
                tcs.TrySetResult(e.Queue);
                liveApi.QueueChanged -= handler;
            };

            liveApi.QueueChanged += handler;

            return tcs.Task;
        }
    }
}
