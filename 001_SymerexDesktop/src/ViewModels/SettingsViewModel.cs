/*
 * Hosts one settings content view model in a flyout and drives it through Apply and Cancel
 * commands. Applying saves the content inside a busy block, using a token linked to the default
 * timeout and to the flyout's own show token. A successful save or a cancel cancels the show
 * token. When the flyout is hidden without a successful save, the content's edits are discarded
 * through its Cancel. Both commands are disabled while the busy indicator is busy, and Apply also
 * needs valid content.
 */
using System;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;
using Symerex.Desktop.Resources.Strings;
using GalaSoft.MvvmLight.CommandWpf;

namespace Symerex.Desktop.ViewModels {
    public class SettingsViewModel : FlyoutViewModel {
        /// <summary>
        /// Cancel, SaveAsync and OnHide share this source and never replace it, so once it is
        /// cancelled, ShowToken stays cancelled for the life of this instance.
        /// </summary>
        private readonly CancellationTokenSource onShowCts;
        private RelayCommand _ApplyChangesCommand;
        private BusyIndicator _BusyIndicator;
        private RelayCommand _CancelCommand;
        private SettingsContentViewModel _Content;

        /// <summary>
        /// Set only after a save completes; OnHide reads it to decide whether to discard the
        /// content's edits.
        /// </summary>
        private bool hasSaved;

        public SettingsViewModel(SettingsContentViewModel content) {
            Contract.Requires<ArgumentNullException>(content != null);

            Content = content;
            onShowCts = new CancellationTokenSource();
            BusyIndicator = new BusyIndicator();

            ApplyChangesCommand = new RelayCommand(ApplyChangesInvoked, CanApplyChangesInvoke);
            CancelCommand = new RelayCommand(Cancel, CanCloseFlyout);
            // Both commands are registered with the busy indicator, whose IsBusy the can-execute
            // checks below read.
            BusyIndicator.Add(ApplyChangesCommand);
            BusyIndicator.Add(CancelCommand);
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(_ApplyChangesCommand != null);
            Contract.Invariant(_CancelCommand != null);
            Contract.Invariant(_Content != null);
            Contract.Invariant(onShowCts != null);
        }

        public RelayCommand ApplyChangesCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ApplyChangesCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _ApplyChangesCommand, value);
            }
        }

        public BusyIndicator BusyIndicator {
            [Pure]
            get {
                return _BusyIndicator;
            }
            private set {
                SetProperty(ref _BusyIndicator, value);
            }
        }

        public RelayCommand CancelCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _CancelCommand;
            }
            set {
                Contract.Requires(value != null);
                SetProperty(ref _CancelCommand, value);
            }
        }

        public SettingsContentViewModel Content {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<SettingsContentViewModel>() != null);
                return _Content;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _Content, value);
            }
        }

        public override CancellationToken ShowToken {
            [Pure]
            get {
                return onShowCts.Token;
            }
        }

        public void Cancel() {
            try {
                Content.Cancel();
                // The content is reset before the show token is cancelled; if Content.Cancel
                // throws, the token is not cancelled and the error is logged and shown instead.
                onShowCts.Cancel();
            }
            catch (Exception ex) {
                Log.Error($"An exception of type '{ex.GetType().FullName}' was thrown while cancelling settings of type '{Content.GetType().FullName}'.", ex);
                ShowMessage(ex);
            }
        }

        public async Task SaveAsync() {
            using (BusyIndicator.StartBlock()) {
                try {
                    var timeoutToken = App.GetDefaultTimeoutCt();
                    // The linked token fires when either the default timeout elapses or the show
                    // token is cancelled, for example by Cancel or OnHide during a save.
                    using (var finalCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken, onShowCts.Token))
                        await Content.SaveAsync(finalCts.Token);
                    // Reached only when the save did not throw; a timeout or cancellation lands in
                    // the empty OperationCanceledException catch and leaves hasSaved false.
                    hasSaved = true;
                    onShowCts.Cancel();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) {
                    Log.Error($"An exception of type '{ex.GetType().FullName}' was thrown while saving settings of type '{Content.GetType().FullName}'.", ex);
                    ShowMessage(ex);
                }
            }
        }

        protected internal override void OnHide() {
            onShowCts.Cancel();

            if (!hasSaved) {
                Content.Cancel();
            }
        }

        private void ApplyChangesInvoked() {
            SaveAsync();
        }

        private bool CanApplyChangesInvoke() {
            return !BusyIndicator.IsBusy && Content.IsValid;
        }

        private bool CanCloseFlyout() {
            return !BusyIndicator.IsBusy;
        }
    }
}
