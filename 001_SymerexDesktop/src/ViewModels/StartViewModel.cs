/*
 * Start screen after login, which offers creating a new party or opening a previous one. Both
 * commands share one busy indicator and report not executable while it is busy, so only one action
 * can run at a time. A successful create navigates to the player view; opening a previous party
 * navigates to StartOpenPreviousViewModel.
 */
using System;
using System.Diagnostics.Contracts;
using Symerex.Desktop.Model;
using Symerex.Desktop.Resources.Strings;
using GalaSoft.MvvmLight.CommandWpf;

namespace Symerex.Desktop.ViewModels
{
    public class StartViewModel : BaseViewModel
    {
        private RelayCommand _CreatePartyCommand;
        private MainModel _MainModel;
        private RelayCommand _OpenPreviousPartyCommand;

        /// <summary>
        /// Both commands are registered with it in the constructor, and each CanExecute reads its
        /// IsBusy flag.
        /// </summary>
        private readonly BusyIndicator busyIndicator;

        public StartViewModel(MainModel mainModel)
        {
            Contract.Requires<ArgumentNullException>(mainModel != null);

            MainModel = mainModel;
            busyIndicator = new BusyIndicator();

            CreatePartyCommand = new RelayCommand(CreateParty, CreateParty_CanExecute);
            OpenPreviousPartyCommand = new RelayCommand(OpenPreviousParty, OpenPreviousParty_CanExecute);
            // Registered after both commands exist, since the indicator receives the command
            // objects themselves.
            busyIndicator.Add(CreatePartyCommand);
            busyIndicator.Add(OpenPreviousPartyCommand);

            IsSettingsFlyoutAvailable = true;
        }

        public RelayCommand CreatePartyCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _CreatePartyCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _CreatePartyCommand, value);
            }
        }

        public MainModel MainModel
        {
            get
            {
                Contract.Ensures(Contract.Result<MainModel>() != null);
                return _MainModel;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _MainModel, value);
            }
        }

        public RelayCommand OpenPreviousPartyCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _OpenPreviousPartyCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _OpenPreviousPartyCommand, value);
            }
        }

        public override FlyoutViewModel GetSettingsFlyout()
        {
            return new SettingsViewModel(new ApplicationSettingsViewModel(MainModel));
        }

        /// <summary>
        /// The busy block stays open across the await, so both buttons remain disabled until party
        /// creation completes or fails.
        /// </summary>
        private async void CreateParty()
        {
            using (busyIndicator.StartBlock())
                try
                {
                    // Bounded by the app's default timeout token; navigation to the player happens
                    // only if creation completes without throwing.
                    await MainModel.CreatePartyAsync(App.GetDefaultTimeoutCt());
                    NavigateTo(new PlayerViewModel(MainModel.Player));
                }
                catch (Exception e) when
                (
                    e is OperationCanceledException ||
                    e is System.Net.Sockets.SocketException)
                {
                    ShowMessage(
                        StartOpenPreviousViewStrings.TimeoutError,
                        UserMessageLevel.Error);
                }
                catch (Exception e)
                {
                    // Any other exception is shown whole through ShowMessage, so none escapes this
                    // async void method.
                    ShowMessage(e);
                }
        }

        /// <summary>
        /// Reads the same busy flag as OpenPreviousParty_CanExecute, so the two buttons enable and
        /// disable together.
        /// </summary>
        private bool CreateParty_CanExecute()
        {
            return !busyIndicator.IsBusy;
        }

        /// <summary>
        /// The busy block lasts only while the next view model is constructed and navigated to.
        /// </summary>
        private void OpenPreviousParty()
        {
            using (busyIndicator.StartBlock())
            {
                try
                {
                    // Errors thrown while building or navigating to the next view model are caught
                    // and shown rather than propagated.
                    NavigateTo(new StartOpenPreviousViewModel(MainModel));
                }
                catch (Exception e)
                {
                    ShowMessage(e);
                }
            }
        }

        private bool OpenPreviousParty_CanExecute()
        {
            return !busyIndicator.IsBusy;
        }

        /// <summary>
        /// Requires both commands and the main model to stay non-null after every public member
        /// call.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(_CreatePartyCommand != null);
            Contract.Invariant(_MainModel != null);
            Contract.Invariant(_OpenPreviousPartyCommand != null);
        }
    }
}
