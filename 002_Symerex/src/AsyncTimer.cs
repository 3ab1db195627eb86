/*
 * Runs an asynchronous callback again and again on a background task, first after an optional
 * delay and then with a pause of Period after each run finishes. The constructor starts Loop at
 * once through Task.Run. Stop, StopIn and Dispose end it by canceling cancelCts. Its token is
 * linked with the caller's token into cancelCt, the one token that Loop and the callback see.
 * Exceptions from the callback are swallowed, so only cancellation of cancelCt ends the loop.
 */
using System;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex
{
    public class AsyncTimer : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Shorthand with no initial delay: for a period of 500, the first callback runs at once
        /// and each later one starts 500 ms after the previous one completes.
        /// </summary>
        public AsyncTimer(Func<CancellationToken, Task> callback, int periodMs, CancellationToken token)
            : this(callback, 0, periodMs, token)
        {
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(periodMs >= 0);
        }

        public AsyncTimer(Func<CancellationToken, Task> callback, long periodMs, CancellationToken token)
            : this(callback, 0L, periodMs, token)
        {
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(periodMs >= 0L);
        }

        public AsyncTimer(Func<CancellationToken, Task> callback, int dueTimeMs, int periodMs, CancellationToken token)
            : this(callback, TimeSpan.FromMilliseconds(dueTimeMs), TimeSpan.FromMilliseconds(periodMs), token)
        {
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(dueTimeMs >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(periodMs >= 0);
        }

        public AsyncTimer(Func<CancellationToken, Task> callback, long dueTimeMs, long periodMs, CancellationToken token)
            : this(callback, TimeSpan.FromMilliseconds(dueTimeMs), TimeSpan.FromMilliseconds(periodMs), token)
        {
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(dueTimeMs >= 0L);
            Contract.Requires<ArgumentOutOfRangeException>(periodMs >= 0L);
        }

        /// <summary>
        /// Throws at once if the caller's token is already canceled. The loop task starts here, so
        /// no separate start call is needed.
        /// </summary>
        public AsyncTimer(Func<CancellationToken, Task> callback, TimeSpan dueTime, TimeSpan period, CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(callback != null);
            Contract.Requires<ArgumentOutOfRangeException>(dueTime >= TimeSpan.Zero);
            Contract.Requires<ArgumentOutOfRangeException>(period >= TimeSpan.Zero);
            cancelCts = new CancellationTokenSource();
            token.ThrowIfCancellationRequested();
            this.callback = callback;
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelCts.Token, token);
            cancelCt = linkedCts.Token;
            this.dueTime = dueTime;
            Period = period;
            loop = Task.Run(Loop, cancelCt);
        }

        ~AsyncTimer()
        {
            Dispose(false);
        }

        #endregion

        #region Fields

        private readonly Func<CancellationToken, Task> callback;
        private readonly CancellationToken cancelCt;
        private readonly CancellationTokenSource cancelCts;
        private readonly CancellationTokenSource linkedCts;
        /// <summary>
        /// True only inside the flow started by Loop, including code the callback runs, which lets
        /// Dispose tell that it was called from the callback.
        /// </summary>
        private readonly AsyncLocal<bool> isInLoop = new AsyncLocal<bool>();
        private readonly TimeSpan dueTime;
        private readonly Task loop;

        #endregion

        #region Properties

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Read afresh before each pause, so a new value applies from the next wait; zero makes the
        /// callbacks run back to back.
        /// </summary>
        public TimeSpan Period { get; set; }

        #endregion

        #region Methods

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The returned task completes with true once the loop task ends, whatever state it ends
        /// in, so it never surfaces the loop's exceptions.
        /// </summary>
        public Task Stop()
        {
            var tcs = new TaskCompletionSource<bool>();
            loop.ContinueWith(t => tcs.TrySetResult(true));
            cancelCts.Cancel();
            return tcs.Task;
        }

        public void StopIn(int milliseconds)
        {
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0);
            StopIn((long) milliseconds);
        }

        public void StopIn(long milliseconds)
        {
            Contract.Requires<ArgumentOutOfRangeException>(milliseconds >= 0L);
            StopIn(TimeSpan.FromMilliseconds(milliseconds));
        }

        public void StopIn(TimeSpan time)
        {
            // Schedules cancellation of cancelCts after the given time; a later call made before
            // it fires replaces the earlier schedule.
            cancelCts.CancelAfter(time);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Stop().Wait blocks until the loop ends, including any running callback, except
                // in the loop's own callback, which would wait for itself. The finalizer calls
                // this too.
                var stopped = Stop();
                if (!isInLoop.Value)
                    stopped.Wait();
                IsRunning = false;
                if (disposing)
                {
                    linkedCts.Dispose();
                    cancelCts.Dispose();
                }
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        private async Task Loop()
        {
            isInLoop.Value = true;
            cancelCt.ThrowIfCancellationRequested();
            if (dueTime > TimeSpan.Zero)
                await Task.Delay(dueTime, cancelCt).ConfigureAwait(false);
            // Set only after the initial delay, and reset only by Dispose, not when the loop ends
            // by cancellation.
            IsRunning = true;

            do
            {
                cancelCt.ThrowIfCancellationRequested();

                try
                {
                    await callback(cancelCt).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation through the timer's own token ends the loop; an
                    // OperationCanceledException tied to any other token is swallowed like other
                    // failures, and the loop goes on.
                    if (ex.CancellationToken == cancelCt)
                        throw;
                }
                catch (Exception) {}

                // The pause starts only after the callback has finished, so the time between
                // starts is the callback's duration plus Period.
                await Task.Delay(Period, cancelCt).ConfigureAwait(false);
            } while (true);
        }

        #endregion
    }
}
