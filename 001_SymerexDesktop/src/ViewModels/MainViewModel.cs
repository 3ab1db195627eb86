using Symerex.Desktop.Messaging;
using Symerex.Desktop.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Threading;

namespace Symerex.Desktop.ViewModels {
    /// <summary>
    /// Shell view model: hosts the current page, at most one flyout at a time, timed user messages
    /// and fullscreen state.
    /// </summary>
    public class MainViewModel: BaseViewModel, IDisposable {
        /// <summary>
        /// Every read and write of the flyout state, and of its cancellation registration, is done
        /// under this lock so that show and hide cannot interleave.
        /// </summary>
        readonly object flyoutLock;

        BaseViewModel _CurrentViewModel;

        /// <summary>
        /// Gets or sets the current view model.
        /// </summary>
        public BaseViewModel CurrentViewModel {
            get {
                return _CurrentViewModel;
            }
            set {
                SetProperty(ref _CurrentViewModel, value);
            }
        }

        /// <summary>
        /// Registration on the shown flyout's ShowToken; cancelling that token hides the flyout,
        /// and the registration is disposed on hide so it cannot fire again later.
        /// </summary>
        private CancellationTokenRegistration flyoutCtRegistration;
        FlyoutViewModel _FlyoutViewModel;
        public FlyoutViewModel FlyoutViewModel {
            get { return _FlyoutViewModel; }
            private set { SetProperty(ref _FlyoutViewModel, value); }
        }

        RelayCommand _HideFlyoutCommand;
        public RelayCommand HideFlyoutCommand {
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _HideFlyoutCommand;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _HideFlyoutCommand, value);
            }
        }

        bool _IsFlyoutShown;
        public bool IsFlyoutShown {
            get { return _IsFlyoutShown; }
            private set {
                SetProperty(ref _IsFlyoutShown, value);
            }
        }

        private bool _IsFullscreen;
        /// <summary>
        /// Gets a value indicating whether the view should be shown in fullscreen mode.
        /// </summary>
        public bool IsFullscreen {
            get { return _IsFullscreen; }
            private set { SetProperty(ref _IsFullscreen, value); }
        }

        MainModel _MainModel;
        public MainModel MainModel {
            get {
                Contract.Ensures(Contract.Result<MainModel>() != null);
                return _MainModel;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _MainModel, value);
            }
        }

        RelayCommand _OpenSettingsCommand;
        public RelayCommand OpenSettingsCommand {
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _OpenSettingsCommand;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _OpenSettingsCommand, value);
            }
        }

        RelayCommand _ToggleFullscreenCommand;
        public RelayCommand ToggleFullscreenCommand {
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ToggleFullscreenCommand;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _ToggleFullscreenCommand, value);
            }
        }

        ObservableCollection<UserMessage> _UserMessages;
        public ObservableCollection<UserMessage> UserMessages {
            get {
                Contract.Ensures(Contract.Result<ObservableCollection<UserMessage>>() != null);
                return _UserMessages;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _UserMessages, value);
            }
        }

        /// <summary>
        /// Starts on the login page over a new <see cref="MainModel"/> and tries the saved login.
        /// </summary>
        public MainViewModel() {
            flyoutLock = new object();
            UserMessages = new ObservableCollection<UserMessage>();
            MainModel = new MainModel();

            HideFlyoutCommand = new RelayCommand(HideFlyout, HandleHideFlyoutCommandCanExecute);
            OpenSettingsCommand = new RelayCommand(ToggleSettings, CanOpenSettings);
            ToggleFullscreenCommand = new RelayCommand(ToggleFullscreen);

            Messenger.Register<ChangeViewModelMessage>(this, HandleMessage);
            Messenger.Register<FullscreenStateChangedMessage>(this, HandleMessage);
            Messenger.Register<ShowFlyoutMessage>(this, HandleMessage);
            Messenger.Register<ShowUserMessageMessage>(this, HandleMessage);

            var loginViewModel = new LoginViewModel(MainModel);
            CurrentViewModel = loginViewModel;
            loginViewModel.TryLogin();
        }

        ~MainViewModel() {
            Dispose(false);
        }

        /// <summary>
        /// A null current view model means no settings flyout can be offered.
        /// </summary>
        public bool CanOpenSettings() {
            return CurrentViewModel?.IsSettingsFlyoutAvailable ?? false;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="MainViewModel"/> object.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Hides the flyout if the flyout is currently shown, otherwise nothing happens.
        /// </summary>
        public void HideFlyout() {
            lock (flyoutLock) {
                if (!IsFlyoutShown) {
                    return;
                }
                try {
                    // OnHide may throw; the finally block still clears IsFlyoutShown so the shell
                    // never stays stuck with a flyout marked as shown.
                    FlyoutViewModel?.OnHide();
                    flyoutCtRegistration.Dispose();
                    // Resetting to default makes a later Dispose on the next hide a no-op rather
                    // than a second dispose of the old registration.
                    flyoutCtRegistration = default(CancellationTokenRegistration);
                } finally {
                    IsFlyoutShown = false;
                }
            }
        }

        /// <summary>
        /// Toggles the visibility of the settings flyout.
        /// </summary>
        /// <remarks>
        /// A settings flyout is only shown if the current view model supports showing it.
        /// </remarks>
        public void ToggleSettings() {
            lock (flyoutLock) {
                if (!IsFlyoutShown) {
                    var currentViewModel = CurrentViewModel;
                    if (currentViewModel != null && currentViewModel.IsSettingsFlyoutAvailable) {
                        // TryShowFlyout is used, so losing a race with another flyout is silently
                        // ignored instead of throwing.
                        TryShowFlyout(currentViewModel.GetSettingsFlyout());
                    }
                } else {
                    HideFlyout();
                }
            }
        }

        /// <summary>
        /// Shows the specified flyout.
        /// </summary>
        /// <param name="flyout">The flyout view model to show</param>
        public override void ShowFlyout(FlyoutViewModel flyout, bool throwOnError) {
            Contract.Requires<ArgumentNullException>(flyout != null);

            lock (flyoutLock) {
                if (!IsFlyoutShown) {
                    FlyoutViewModel = flyout;
                    FlyoutViewModel.OnShow();
                    IsFlyoutShown = true;
                    // Registered once the flyout is shown, as Register runs HideFlyout at once if
                    // the token is already cancelled; the lock is re-entrant on the same thread,
                    // so this does not deadlock.
                    flyoutCtRegistration = flyout.ShowToken.Register(HideFlyout);
                } else if (throwOnError) {
                    // Only one flyout is shown at a time; with throwOnError false, a second
                    // request is dropped silently.
                    throw new InvalidOperationException("A flyout is currently being shown, try again.");
                }
            }
        }

        /// <summary>
        /// Shows the specified message. This method does not block until the message is hidden again.
        /// </summary>
        public void ShowMessage(UserMessage message) {
            Contract.Requires<ArgumentNullException>(message != null);

            // A message without a callback gets one that removes it when the user dismisses it
            UserMessage msg = null;
            // msg is declared before it is assigned so the lambda captures the final instance,
            // letting the callback remove exactly the object that was added.
            msg = message.Callback != null
                ? message
                : new UserMessage(message.Message, message.Level, () => DispatcherHelper.RunAsync(() => UserMessages.Remove(msg)));

            DispatcherHelper.RunAsync(() => UserMessages.Add(msg));
            // Every message is also removed after its Duration whether or not it was dismissed;
            // removing an item that is already gone does nothing.
            DispatcherHelper.UIDispatcher.DispatchIn(() => UserMessages.Remove(msg), msg.Duration);
        }

        /// <summary>
        /// Toggles whether the window should be in fullscreen mode.
        /// </summary>
        public void ToggleFullscreen() {
            // Sent with default because the message carries no data; the window does the actual
            // toggle and replies with FullscreenStateChangedMessage.
            Messenger.Send<ToggleFullscreenMessage>(default(ToggleFullscreenMessage));
        }

        /// <summary>
        /// Tries to show the specified flyout. If the flyout does not show, false is returned.
        /// </summary>
        /// <param name="flyout">the flyout view model to show</param>
        /// <returns><c>true</c> if the flyout is shown, <c>false</c> if not.</returns>
        public bool TryShowFlyout(FlyoutViewModel flyout) {
            Contract.Requires<ArgumentNullException>(flyout != null);
            try {
                ShowFlyout(flyout, true);
                return true;
            } catch (InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// Runs from both Dispose and the finalizer; only Dispose hides the flyout and disposes the
        /// model, since on the finalizer thread they may be finalized already.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            try {
                if (disposing) {
                    HideFlyout();
                    MainModel.Dispose();
                }
            } finally {
                // This sits in finally so that suppression still happens even when hiding or
                // disposing throws.
                GC.SuppressFinalize(this);
            }
        }

        bool HandleHideFlyoutCommandCanExecute() => IsFlyoutShown;
        void HandleMessage(ChangeViewModelMessage message) {
            CurrentViewModel = message.NewViewModel;
        }

        void HandleMessage(FullscreenStateChangedMessage message) {
            IsFullscreen = message.IsFullscreen;
        }

        void HandleMessage(ShowFlyoutMessage message) {
            if (message.ThrowOnError) {
                ShowFlyout(message.Flyout, true);
            } else {
                TryShowFlyout(message.Flyout);
            }
        }

        void HandleMessage(ShowUserMessageMessage message) => ShowMessage(message);

        [ContractInvariantMethod, DebuggerStepThrough]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(_HideFlyoutCommand != null);
            Contract.Invariant(_MainModel != null);
            Contract.Invariant(_OpenSettingsCommand != null);
            Contract.Invariant(_ToggleFullscreenCommand != null);
            Contract.Invariant(_UserMessages != null);
        }
    }
}
