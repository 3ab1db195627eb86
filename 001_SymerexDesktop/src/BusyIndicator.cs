using Symerex.Core;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Diagnostics.Contracts;
using System.Threading;

namespace Symerex.Desktop {
	/// <summary>
	/// Provides a generic interface to check whether any of its dependant components are busy.
	/// </summary>
    public class BusyIndicator : ObservableObject {
		/// <summary>
		/// Count of open blocks; the indicator is busy while it is above zero.
		/// </summary>
		private int isBusy;

		/// <summary>
		/// Gets whether any of the components are currently busy.
		/// </summary>
		public bool IsBusy {
			get {
				return isBusy > 0;
			}
			private set {
				// Collapses the count to 0 or 1, dropping any outstanding blocks.
				isBusy = value ? 1 : 0;
				RaiseBusyChanged();
			}
		}

		public bool IsNotBusy {
			get {
				return !IsBusy;
			}
		}

		private static readonly Action<bool> EmptyHandler = b => { };
		public event EventHandler<bool> OnBusyChanged;

		/// <summary>
		/// Adds a <see cref="RelayCommand"/> to the list of commands.
		/// </summary>
		/// <param name="relayCommand">A relay command.</param>
		public void Add(RelayCommand relayCommand) {
			Contract.Requires<ArgumentNullException>(relayCommand != null);

			// The handler keeps the command reachable for as long as this indicator lives, and
			// refreshes its CanExecute on every busy change.
			OnBusyChanged += (s, b) => relayCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Starts an operation that keeps the <see cref="IsBusy"/> property returning
		/// <c>true</c> until it is released.
		/// </summary>
		/// <remarks>
		/// The operation will never expire on its own.
		/// </remarks>
		/// <returns>
		/// An <see cref="BusyBlockReleaser"/> instance that <b>must</b> be released.
		/// </returns>
		public BusyBlockReleaser StartBlock() {
			// Interlocked keeps the count exact when blocks are started and released on different
			// threads.
			OnBusyChanged?.Invoke(this, Interlocked.Increment(ref isBusy) > 0);
			RaiseBusyChanged();
			return new BusyBlockReleaser(this);
		}

		/// <summary>
		/// A disposable struct wrapper that removes the locking mechanism from a
		/// <see cref="BusyIndicator"/> instance. This should really only be used from the
		/// <see cref="BusyIndicator.StartBlock"/> method and not tampered with.
		/// </summary>
		public struct BusyBlockReleaser : IDisposable {
			private readonly BusyIndicator indicator;

			public BusyBlockReleaser(BusyIndicator indicator) {
				this.indicator = indicator;
			}

			void IDisposable.Dispose() {
				Release();
			}

			public void Release() {
				// A default-constructed releaser has no indicator, so releasing it does nothing.
				if (indicator != null) {
					// Every call decrements again, and copies of this struct share one indicator,
					// so each block must be released exactly once.
					indicator.OnBusyChanged?.Invoke(indicator, Interlocked.Decrement(ref indicator.isBusy) > 0);
					indicator.RaiseBusyChanged();
				}
			}
		}
		private void RaiseBusyChanged() {
			// IsNotBusy is derived from IsBusy, so both must be raised together.
			RaisePropertyChanged(nameof(IsBusy));
			RaisePropertyChanged(nameof(IsNotBusy));
			OnBusyChanged?.Invoke(this, IsBusy);
		}
    }

    internal class BusyIndicator<T> : BusyIndicator {
    }
}
