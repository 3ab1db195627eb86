/*
 * Declares a live connection to a party. Events report connection loss, connection restoration and
 * queue changes, ConnectionState is one of Pending, Connected or Lost, and SignalNextTrackAsync is
 * a cancellable call. QueueOperation lists the queue actions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Web {
    public interface ILiveApi : IDisposable, ISymerexWebService {
        event EventHandler<ConnectionLostEventArgs> ConnectionLost;
        event EventHandler<ConnectionRestoredEventArgs> ConnectionRestored;
        event EventHandler<QueueChangedEventArgs> QueueChanged;
        event EventHandler<QueueEventReceivedEventArgs> QueueEventReceived;

        ConnectionState ConnectionState { get; }
        bool IsReadOnly { get; }

        Task SignalNextTrackAsync(CancellationToken token);
    }

    public enum ConnectionState {
        Pending,
        Connected,
        Lost
    }

    public enum QueueOperation {
        Skip,
        Play,
        Pause,
        ChangeVolume
    }
}
