/*
 * Drives the login screen. It signs in with a typed password, or silently with a saved login blob,
 * and on success raises LoggedIn, shows a welcome message and moves on to StartViewModel. Both
 * login paths run inside a busy block, and the busy indicator's change event re-queries both
 * commands so the buttons follow the busy state. The constructor also starts a version check that
 * may post an update hint. The settings flyout is built from the shared MainModel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Controls;
using Symerex.Desktop.Model;
using Symerex.Desktop.Properties;
using Symerex.Desktop.Resources.Strings;
using GalaSoft.MvvmLight.CommandWpf;
using SpotiFire;

namespace Symerex.Desktop.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by LoginAsync and TryLogin; CanExecuteLoginCommand reads its IsBusy flag.
        /// </summary>
        private readonly BusyIndicator busyIndicator;
        private readonly MainModel mainModel;
        private RelayCommand _CreateSpotifyAccountCommand;
        private RelayCommand<PasswordBox> _LoginCommand;
        /// <summary>
        /// Taken from mainModel.LoginModel in the constructor; Username reads and writes straight
        /// through to it.
        /// </summary>
        private LoginModel _LoginModel;
        private bool _RememberLogin;

        public event EventHandler LoggedIn;

        /// <summary>
        /// Logs in through the main model's login model; the update check starts at once and is
        /// not awaited.
        /// </summary>
        public LoginViewModel(MainModel mainModel)
        {
            Contract.Requires<ArgumentNullException>(mainModel != null);

            this.mainModel = mainModel;
            busyIndicator = new BusyIndicator();
            LoginModel = mainModel.LoginModel;

            LoginCommand = new RelayCommand<PasswordBox>(
                ExecuteLoginCommand,
                CanExecuteLoginCommand);
            CreateSpotifyAccountCommand = new RelayCommand(OpenCreateSpotifyAccountWebsite);
            // Each busy change re-queries CanExecute, so the login button greys out while a login
            // runs and comes back afterwards.
            busyIndicator.OnBusyChanged += (s, isBusy) => RaiseLoginCanExecuteChanged(isBusy);
            busyIndicator.OnBusyChanged += (s, isBusy) => RaiseCreateSpotifyAccountCanExecuteChanged(isBusy);

            // Lets the base class offer the settings flyout that GetSettingsFlyout builds.
            IsSettingsFlyoutAvailable = true;

            CheckForUpdates();
        }

        public RelayCommand CreateSpotifyAccountCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _CreateSpotifyAccountCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _CreateSpotifyAccountCommand, value);
            }
        }

        public RelayCommand<PasswordBox> LoginCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand<PasswordBox>>() != null);
                return _LoginCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _LoginCommand, value);
            }
        }

        public LoginModel LoginModel
        {
            get
            {
                Contract.Ensures(Contract.Result<LoginModel>() != null);
                return _LoginModel;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _LoginModel, value);
            }
        }

        public bool RememberLogin
        {
            get { return _RememberLogin; }
            set { SetProperty(ref _RememberLogin, value); }
        }

        public string Username
        {
            get { return LoginModel.Username; }
            set
            {
                LoginModel.Username = value;
                // Raised before the property notification so the login button is re-evaluated on
                // every keystroke in the username box.
                LoginCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// A new flyout and settings view model are built on each call; nothing is cached between
        /// openings.
        /// </summary>
        public override FlyoutViewModel GetSettingsFlyout()
        {
            return new SettingsViewModel(new ApplicationSettingsViewModel(mainModel));
        }

        public async Task LoginAsync(string password)
        {
            using (busyIndicator.StartBlock())
            {
                try
                {
                    // Passing null as the second argument selects the password path; TryLogin uses
                    // a different overload that passes the saved blob instead.
                    await LoginModel.LoginAsync(password, null, RememberLogin);
                    OnLoginSuccess();
                }
                catch (LoginException e)
                {
                    Log.Error(
                        $"Logging user {this.Username} in failed ({e.Error}).", e);

                    var reason = e.Message;
                    // Maps known error codes to localised text. For example, Error.NOSUCHUSER
                    // shows NoSuchUserErrorMessage, while any code not listed keeps e.Message
                    // unchanged.
                    switch (e.Error)
                    {
                        case Error.BADUSERNAMEORPASSWORD:
                            reason = SpotifyErrors.BadUsernameOrPasswordErrorMessage;
                            break;
                        case Error.NOSUCHUSER:
                            reason = SpotifyErrors.NoSuchUserErrorMessage;
                            break;
                        case Error.CANTCONTACTSERVERS:
                            reason = SpotifyErrors.CannotContactServersErrorMessage;
                            break;
                        case Error.USERBANNED:
                            reason = SpotifyErrors.UserBannedErrorMessage;
                            break;
                        case Error.USERNEEDSPREMIUM:
                            reason = SpotifyErrors.UserNeedsPremiumErrorMessage;
                            break;
                    }

                    ShowMessage(reason, UserMessageLevel.Error);
                }
                catch (Exception e)
                {
                    Log.Error($"Logging user {Username} in failed.", e);
                    ShowMessage(e);
                }
            }

            // Runs after the busy block has closed, on success and on both failure paths alike.
            GC.Collect();
        }

        /// <summary>
        /// If starting the browser fails with Win32Exception, the error is shown as a message
        /// instead of propagating.
        /// </summary>
        public void OpenCreateSpotifyAccountWebsite()
        {
            try
            {
                Process.Start("https://www.spotify.com/signup/");
            }
            catch (Win32Exception e)
            {
                ShowMessage(e);
            }
        }

        /// <summary>
        /// Attempts a silent login from saved settings and does nothing when no blob or username
        /// has been stored.
        /// </summary>
        public async void TryLogin()
        {
            string loginBlob;
            string username;
            // Both values are read under one lock on Settings.Default, so the blob and username
            // come from the same state for any code that locks the same object.
            lock (Settings.Default)
            {
                loginBlob = Settings.Default.SpotifyLoginBlob;
                username = Settings.Default.SpotifyUsername;
            }

            if (string.IsNullOrWhiteSpace(loginBlob))
                return;

            if (string.IsNullOrWhiteSpace(username))
                return;

            // The login runs inside both blocks, and they are disposed in reverse order once the
            // attempt finishes.
            using (SynchronizationContextBlock.GoToDefaultContext())
            using (busyIndicator.StartBlock())
            {
                try
                {
                    await LoginModel.LoginAsync(username, null, loginBlob, RememberLogin);
                    OnLoginSuccess();
                }
                catch (Exception e)
                {
                    Log.Warn(
                        $"Autologin of last user ({username}) failed.",
                        e);
                }
            }
        }

        /// <summary>
        /// Raises LoggedIn first, then shows the welcome message, then navigates, so LoggedIn
        /// handlers run before the view changes.
        /// </summary>
        private void OnLoginSuccess()
        {
            Log.Info(() => $"User {Username} logged in.");
            Raise(LoggedIn);

            ShowMessage(
                string.Format(
                    LoginViewStrings.WelcomeMessageFormatString,
                    Username),
                UserMessageLevel.Success);

            NavigateTo(new StartViewModel(mainModel));
        }

        private async Task CheckForUpdates()
        {
            using (var client = new HttpClient())
            using (HttpResponseMessage response =
                await client.GetAsync("https://storage.googleapis.com/dl.app.example/windows/latest-version.txt"))
            {
                // A non-success response ends the check quietly with no message.
                if (!response.IsSuccessStatusCode)
                    return;

                var contents = await response.Content.ReadAsStringAsync();
                Log.Info(() => $"Latest version from Server is {contents}.");

                var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                Version serverVersion;
                if (Version.TryParse(contents.Trim(), out serverVersion) && serverVersion > currentVersion)
                {
                    ShowMessage(
                        LoginViewStrings.UpdateAvailableHint,
                        UserMessageLevel.Success,
                        () =>
                        {
                            // Any failure to open the download page is swallowed, so clicking the
                            // hint never raises an error.
                            try
                            {
                                Process.Start("https://app.example/#download");
                            }
                            catch
                            {
                            }
                        },
                        TimeSpan.FromSeconds(10));
                }
            }
        }

        private void RaiseCreateSpotifyAccountCanExecuteChanged(bool isBusy)
        {
            CreateSpotifyAccountCommand.RaiseCanExecuteChanged();
        }

        private void RaiseLoginCanExecuteChanged(bool isBusy)
        {
            LoginCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The returned task is not awaited here; LoginAsync handles its own exceptions.
        /// </summary>
        private void ExecuteLoginCommand(PasswordBox passwordBox)
        {
            LoginAsync(passwordBox.Password);
        }

        private bool CanExecuteLoginCommand(PasswordBox passwordBox)
        {
            // Both conditions must hold: no login in progress and a non-empty password. An empty
            // PasswordBox keeps the command disabled even when a username is set.
            return this.busyIndicator.IsBusy == false && passwordBox.SecurePassword.Length > 0;
        }

        /// <summary>
        /// Code Contracts checks these after public members, so each command, the login model and
        /// mainModel must stay non-null for the object's whole life.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(_LoginCommand != null);
            Contract.Invariant(_LoginModel != null);
            Contract.Invariant(_CreateSpotifyAccountCommand != null);
            Contract.Invariant(mainModel != null);
        }
    }
}
