/*
 * Extension methods that defer work onto a WPF Dispatcher and that wait for loadable objects to
 * finish loading. Each DispatchIn overload fills in defaults and forwards to the full form for its
 * return kind. Whole milliseconds become a TimeSpan, and a missing priority becomes Background.
 * The full form waits out the delay off the dispatcher and then queues the callback on it. The
 * LoadAsync methods poll IsLoaded every 3 ms and return the same instance once it reports true.
 */
using System;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Threading;
using SpotiFire;

namespace Symerex.Desktop
{
    public static partial class Extensions
    {
        public static Task DispatchIn(this Dispatcher dispatcher, Action callback, int milliseconds)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0);

            // Example: DispatchIn(cb, 250) becomes a 250 ms TimeSpan, then picks up Background
            // priority in the next overload before reaching the waiting form.
            return dispatcher.DispatchIn(callback, TimeSpan.FromMilliseconds(milliseconds));
        }

        public static Task DispatchIn(this Dispatcher dispatcher, Action callback, TimeSpan time)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);

            return dispatcher.DispatchIn(callback, time, DispatcherPriority.Background);
        }

        public static Task DispatchIn(this Dispatcher dispatcher, Action callback, int milliseconds, DispatcherPriority priority)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0);

            return dispatcher.DispatchIn(callback, TimeSpan.FromMilliseconds(milliseconds), priority);
        }

        public static async Task DispatchIn(this Dispatcher dispatcher, Action callback, TimeSpan time, DispatcherPriority priority)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);

            // Zero and negative spans skip the delay entirely, so the TimeSpan overloads, which
            // have no range check, treat a negative time like zero; the callback is still queued
            // through InvokeAsync rather than run inline.
            if (time > TimeSpan.Zero)
                await Task.Delay(time).ConfigureAwait(false);

            await dispatcher.InvokeAsync(callback, priority);
        }

        public static Task<T> DispatchIn<T>(this Dispatcher dispatcher, Func<T> callback, int milliseconds)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0);

            return dispatcher.DispatchIn(callback, TimeSpan.FromMilliseconds(milliseconds));
        }

        public static Task<T> DispatchIn<T>(this Dispatcher dispatcher, Func<T> callback, TimeSpan time)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);

            return dispatcher.DispatchIn(callback, time, DispatcherPriority.Background);
        }

        public static Task<T> DispatchIn<T>(this Dispatcher dispatcher, Func<T> callback, int milliseconds, DispatcherPriority priority)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0);

            return dispatcher.DispatchIn(callback, TimeSpan.FromMilliseconds(milliseconds), priority);
        }

        public static async Task<T> DispatchIn<T>(this Dispatcher dispatcher, Func<T> callback, TimeSpan time, DispatcherPriority priority)
        {
            Contract.Requires<ArgumentNullException>(dispatcher != null);
            Contract.Requires<ArgumentNullException>(callback != null);

            if (time > TimeSpan.Zero)
                await Task.Delay(time).ConfigureAwait(false);

            // The returned task completes with the callback's own return value once the dispatcher
            // has run it at the given priority.
            return await dispatcher.InvokeAsync(callback, priority);
        }

        internal static Task<PlaylistContainer> LoadAsync(this PlaylistContainer playlistContainer)
        {
            Contract.Requires<ArgumentNullException>(playlistContainer != null);
            return playlistContainer.LoadAsync(CancellationToken.None);
        }

        internal static async Task<PlaylistContainer> LoadAsync(
            this PlaylistContainer playlistContainer, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(playlistContainer != null);

            // An already cancelled token throws before any polling, even when the container is
            // already loaded.
            token.ThrowIfCancellationRequested();
            while (!playlistContainer.IsLoaded)
            {
                // Polls every 3 ms. The token is passed to Delay so cancellation ends the wait
                // with a TaskCanceledException, while CancellationToken.None waits until IsLoaded
                // becomes true.
                await Task.Delay(3, token).ConfigureAwait(false);
            }

            return playlistContainer;
        }

        internal static Task<T> LoadAsync<T>(this T item) where T : IAsyncLoaded
        {
            Contract.Requires<ArgumentNullException>(item != null);
            return item.LoadAsync(CancellationToken.None);
        }

        /// <summary>
        /// Same polling as the PlaylistContainer overload, for any IAsyncLoaded; returning T rather
        /// than the interface keeps the caller's concrete type.
        /// </summary>
        internal static async Task<T> LoadAsync<T>(this T item, CancellationToken token)
            where T : IAsyncLoaded
        {
            Contract.Requires<ArgumentNullException>(item != null);

            token.ThrowIfCancellationRequested();
            while (!item.IsLoaded)
            {
                await Task.Delay(3, token).ConfigureAwait(false);
            }

            return item;
        }
    }
}
