/*
 * Extension helpers for awaiting with cancellation, copying a stream from its start, probing a
 * socket connection, converting to Unix time and comparing strings without regard to case. The two
 * ConfigureAwait overloads wrap a task with WithCancellation, so an await can stop waiting when a
 * token fires. IsConnected and ThrowIfNotConnected share one probe: a zero-byte non-blocking send
 * on the socket, whose SocketException decides the result.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex
{
    public static class Extensions
    {
        /// <summary>
        /// Only zero bytes of it are ever sent, so its contents are never read.
        /// </summary>
        private static readonly byte[] ProbeBuffer = new byte[1];

        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Canceling the token ends the await with an OperationCanceledException but does not stop
        /// the wrapped task itself.
        /// </summary>
        internal static ConfiguredTaskAwaitable ConfigureAwait(this Task task, bool continueOnCapturedContext,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(task != null);
            return task.WithCancellation(token).ConfigureAwait(continueOnCapturedContext);
        }

        internal static ConfiguredTaskAwaitable<T> ConfigureAwait<T>(this Task<T> task, bool continueOnCapturedContext,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(task != null);
            return task.WithCancellation(token).ConfigureAwait(continueOnCapturedContext);
        }

        public static Task CopyToFromBeginningAsync(this Stream source, Stream target)
        {
            Contract.Requires<ArgumentNullException>(source != null);
            Contract.Requires<ArgumentException>(source.CanSeek);
            Contract.Requires<ArgumentException>(source.CanRead);
            Contract.Requires<ArgumentNullException>(target != null);
            Contract.Requires<ArgumentException>(target.CanWrite);
            return source.CopyToFromBeginningAsync(target, 81920);
        }

        public static Task CopyToFromBeginningAsync(this Stream source, Stream target, int bufferSize)
        {
            Contract.Requires<ArgumentNullException>(source != null);
            Contract.Requires<ArgumentException>(source.CanSeek);
            Contract.Requires<ArgumentException>(source.CanRead);
            Contract.Requires<ArgumentNullException>(target != null);
            Contract.Requires<ArgumentException>(target.CanWrite);
            Contract.Requires<ArgumentOutOfRangeException>(bufferSize > 0);
            return source.CopyToFromBeginningAsync(target, bufferSize, CancellationToken.None);
        }

        public static Task CopyToFromBeginningAsync(this Stream source, Stream target, int bufferSize,
            CancellationToken token)
        {
            Contract.Requires<ArgumentNullException>(source != null);
            Contract.Requires<ArgumentException>(source.CanSeek);
            Contract.Requires<ArgumentException>(source.CanRead);
            Contract.Requires<ArgumentNullException>(target != null);
            Contract.Requires<ArgumentException>(target.CanWrite);
            Contract.Requires<ArgumentOutOfRangeException>(bufferSize > 0);
            // Rewinds the source so the copy always starts at offset zero, whatever its current
            // position; the target is not rewound.
            source.Seek(0, SeekOrigin.Begin);
            return source.CopyToAsync(target, bufferSize, token);
        }

        public static bool IsConnected(this TcpClient tcpClient)
        {
            Contract.Requires<ArgumentNullException>(tcpClient != null);
            Contract.Requires<ArgumentException>(tcpClient.Client != null);
            return tcpClient.Client.IsConnected();
        }

        public static bool IsConnected(this Socket socket)
        {
            Contract.Requires<ArgumentNullException>(socket != null);
            try
            {
                socket.ThrowIfNotConnected();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool PassedSince(this TimeSpan time, DateTime date)
        {
            // Converts date to UTC first, treating an unspecified Kind as local time. For a
            // five-minute span and a date ten minutes ago it returns true, and an exact match of
            // the span also counts.
            return DateTime.UtcNow - date.ToUniversalTime() >= time;
        }

        public static void ThrowIfNotConnected(this TcpClient tcpClient)
        {
            Contract.Requires<ArgumentNullException>(tcpClient != null);
            Contract.Requires<ArgumentException>(tcpClient.Client != null);
            tcpClient.Client.ThrowIfNotConnected();
        }

        public static void ThrowIfNotConnected(this Socket socket)
        {
            Contract.Requires<ArgumentNullException>(socket != null);
            // Blocking is saved here and restored in finally, so the probe leaves the socket's
            // mode as it found it even when Send throws.
            bool blocking = socket.Blocking;
            try
            {
                socket.Blocking = false;
                // A zero-byte send transmits no data but still reports a broken connection through
                // a SocketException.
                socket.Send(ProbeBuffer, 0, SocketFlags.None);
            }
            catch (SocketException e)
            {
                // Only WouldBlock (native code 10035) still counts as connected. Every other
                // SocketException propagates, and IsConnected turns it into false. Other exception
                // types escape both methods.
                if (e.NativeErrorCode != (int) SocketError.WouldBlock)
                    throw;
            }
            finally
            {
                socket.Blocking = blocking;
            }
        }

        public static long ToUnixTimeSeconds(this DateTime dateTime)
        {
            // The subtraction ignores Kind, so the input must already be UTC. The cast truncates
            // toward zero: 1.9 seconds after the epoch gives 1, and 1.5 seconds before it gives
            // -1.
            return (long) (dateTime - Epoch).TotalSeconds;
        }

        public static long ToUnixTimeMilliseconds(this DateTime dateTime)
        {
            return (long) (dateTime - Epoch).TotalMilliseconds;
        }

        internal static bool EqualsI(this string first, string second)
        {
            // A null first string gives false, even when second is also null; a null second with a
            // non-null first also gives false.
            return first != null && first.Equals(second, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            Contract.Requires<ArgumentNullException>(task != null);
            var tcs = new TaskCompletionSource<bool>();
            // The registration completes tcs when the token fires, or at once if the token is
            // already canceled. It is disposed on leaving the block, so it does not outlive this
            // call.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>) s).TrySetResult(true), tcs))
            {
                // If the token wins the race, the caller gets an OperationCanceledException while
                // the original task keeps running.
                if (task != await Task.WhenAny(task, tcs.Task).ConfigureAwait(false))
                    throw new OperationCanceledException(cancellationToken);
            }

            // Awaiting the finished task here rethrows its own exception or cancellation directly
            // rather than wrapped.
            await task.ConfigureAwait(false);
        }

        internal static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            Contract.Requires<ArgumentNullException>(task != null);
            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>) s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task).ConfigureAwait(false))
                    throw new OperationCanceledException(cancellationToken);
            }

            // Same race as the non-generic overload, but the task's result is returned when it
            // finishes first.
            return await task.ConfigureAwait(false);
        }
    }
}
