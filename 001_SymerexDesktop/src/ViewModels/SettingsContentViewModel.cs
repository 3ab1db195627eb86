/*
 * Abstract base for settings content that reports IsValid, discards edits in Cancel and persists
 * them in SaveAsync, which takes a cancellation token.
 */
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Symerex.Desktop.ViewModels {
    public abstract class SettingsContentViewModel : BaseViewModel {
        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
        }

        public abstract bool IsValid { get; }
        public abstract void Cancel();
        public abstract Task SaveAsync(CancellationToken token);
    }
}
