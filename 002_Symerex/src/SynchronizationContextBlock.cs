/*
 * Swaps the current thread's SynchronizationContext and hands back a releaser struct that restores
 * a captured previous context when it is disposed, as in a using statement; nothing restores it if
 * the releaser is never disposed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Symerex {
	public class SynchronizationContextBlock {
		private readonly SynchronizationContext newContext;
		private readonly SynchronizationContext previousContext;

		/// <summary>
		/// Captures the context current at construction, so a later StartBlock restores that one
		/// even if the thread's context changed in between.
		/// </summary>
		public SynchronizationContextBlock()
			: this(null, SynchronizationContext.Current) {
		}

		public SynchronizationContextBlock(SynchronizationContext newContext, SynchronizationContext previousContext) {
			this.newContext = newContext;
			this.previousContext = previousContext;
		}

		public SynchronizationContextBlockReleaser StartBlock() {
			return GoToContext(newContext, previousContext);
		}

		public static SynchronizationContextBlockReleaser GoToDefaultContext() {
			return GoToContext(null, SynchronizationContext.Current);
		}

		/// <summary>
		/// The previous context is taken as given rather than read here, so callers must pass the
		/// one actually in place.
		/// </summary>
		public static SynchronizationContextBlockReleaser GoToContext(SynchronizationContext newContext, SynchronizationContext previousContext) {
			SynchronizationContext.SetSynchronizationContext(newContext);

			return new SynchronizationContextBlockReleaser(previousContext);
		}

		public struct SynchronizationContextBlockReleaser : IDisposable {
			private readonly SynchronizationContext previousContext;
			
			public SynchronizationContextBlockReleaser(SynchronizationContext previousContext) {
				this.previousContext = previousContext;
			}

			/// <summary>
			/// Explicit implementation, so disposal through a using block restores the context,
			/// while other code can call ReturnToPreviousContext directly.
			/// </summary>
			void IDisposable.Dispose() {
				ReturnToPreviousContext();
			}

			public void ReturnToPreviousContext() {
				SynchronizationContext.SetSynchronizationContext(previousContext);
			}
		}
	}


}
