/*
 * Lets the user reopen a party, either by typing an id or by picking the most recently created
 * party saved in the application settings, and adds a view model for a party's blacklisted artists
 * and tracks. The constructor starts a background read of the saved-party JSON. Both open paths
 * await that same task, so they never read the list before it is loaded. While either open runs,
 * the busy indicator's IsBusy flag disables both commands. Each path opens with full rights when
 * the saved entry holds an admin password, otherwise read-only, and then navigates to the player
 * view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Symerex.Collections;
using Symerex.Core;
using Newtonsoft.Json;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using Symerex.Desktop.Messaging;
using Symerex.Desktop.Model;
using Symerex.Desktop.Properties;
using Symerex.Desktop.Resources.Strings;
using Symerex.Web;

namespace Symerex.Desktop.ViewModels {
    public class StartOpenPreviousViewModel : BaseViewModel
    {
        /// <summary>
        /// Unanchored, so it finds the first run inside the input: "abc123" yields "123", and
        /// "1234567" yields "123456" because digits are capped at six. The hex branch is tried
        /// first, so 24 digits match as a hex id, fail int.TryParse and are treated as a string id.
        /// </summary>
        private static readonly Regex PartyIdRegex = new Regex("([a-fA-F0-9]{24}|[0-9]{1,6})", RegexOptions.Compiled);
        private readonly BusyIndicator busyIndicator;
        /// <summary>
        /// Shared by both open paths and CanExecuteOpenLastParty; it is created once, so the saved
        /// list is read only once per view model.
        /// </summary>
        private readonly Task<IEnumerable<RestParty>> loadPreviousPartiesTask;

        /// <summary>
        /// The saved parties are read in the background; the open-last command is re-queried once
        /// they are loaded.
        /// </summary>
        public StartOpenPreviousViewModel(MainModel mainModel)
        {
            Contract.Requires<ArgumentNullException>(mainModel != null);

            MainModel = mainModel;
            busyIndicator = new BusyIndicator();

            GoBackCommand = new RelayCommand(GoBack);
            OpenPartyIdCommand = new RelayCommand(ExecuteOpenPartyId, CanExecuteOpenPartyId);
            OpenLastPartyCommand = new RelayCommand(ExecuteOpenLastParty, CanExecuteOpenLastParty);
            // Both commands go to the busy indicator, whose IsBusy flag their can-execute checks
            // read.
            busyIndicator.Add(OpenPartyIdCommand);
            busyIndicator.Add(OpenLastPartyCommand);

            IsSettingsFlyoutAvailable = true;

            // The continuation runs whether the load succeeds or faults, so the open-last button
            // is always re-queried.
            loadPreviousPartiesTask = Task.Run(() => LoadPreviousParties());
            loadPreviousPartiesTask.ContinueWith(OnPreviousPartiesLoaded);
        }

        private RelayCommand _GoBackCommand;
        [NotNull]
        public RelayCommand GoBackCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _GoBackCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _GoBackCommand, value, "GoBackCommand");
            }
        }

        private MainModel _MainModel;
        [NotNull]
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
                SetProperty(ref _MainModel, value, "MainModel");
            }
        }

        private RelayCommand _OpenPartyIdCommand;
        [NotNull]
        public RelayCommand OpenPartyIdCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _OpenPartyIdCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _OpenPartyIdCommand, value, "OpenPartyIdCommand");
            }
        }

        private RelayCommand _OpenLastPartyCommand;
        [NotNull]
        public RelayCommand OpenLastPartyCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _OpenLastPartyCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _OpenLastPartyCommand, value, "OpenLastPartyCommand");
            }
        }

        private string _PartyId;
        public string PartyId
        {
            get
            {
                return _PartyId;
            }
            set
            {
                SetProperty(ref _PartyId, value, "PartyId");
                // Re-queried here because CanExecuteOpenPartyId depends on PartyId being
                // non-blank.
                OpenPartyIdCommand.RaiseCanExecuteChanged();
            }
        }

        public override FlyoutViewModel GetSettingsFlyout()
        {
            return new SettingsViewModel(new ApplicationSettingsViewModel(MainModel));
        }

        public async Task OpenById()
        {
            using (busyIndicator.StartBlock())
            {
                // Trimmed outside the try so the catch block can log the input as the user entered
                // it.
                string inputPartyId = PartyId.Trim();
                try
                {
                    Match match = PartyIdRegex.Match(inputPartyId);
                    if (!match.Success)
                    {
                        ShowMessage(StartOpenPreviousViewStrings.PartyIdParseError, UserMessageLevel.Error);
                        return;
                    }

                    string partyId = match.Value;
                    int publicPartyId = 0;
                    // The digit branch allows at most six digits, so a digit-only match always
                    // fits an int; a failed parse therefore means a 24-hex string id.
                    bool inputIsPublicPartyId = int.TryParse(partyId, out publicPartyId);

                    // A saved entry matches by PublicPartyId for numeric input and by
                    // case-insensitive Id otherwise. If the load task faulted, awaiting it
                    // rethrows into the catch below.
                    RestParty matchedParty = (await loadPreviousPartiesTask).FirstOrDefault(
                        rp => inputIsPublicPartyId ? rp.PublicPartyId == publicPartyId : string.Equals(rp.Id, partyId, StringComparison.OrdinalIgnoreCase)
                    );
                    // With no matching saved entry, or one without an admin password, the party is
                    // opened read-only.
                    string adminPassword = (matchedParty != null) ? matchedParty.AdminPassword : null;
                    // A timeout token; expiry surfaces as OperationCanceledException, which the
                    // catch reports as a timeout.
                    CancellationToken ct = App.GetDefaultTimeoutCt();

                    if (inputIsPublicPartyId)
                    {
                        await (!string.IsNullOrWhiteSpace(adminPassword) ?
                            MainModel.OpenPartyAsync(publicPartyId, adminPassword, ct) :
                            MainModel.OpenPartyReadOnlyAsync(publicPartyId, ct));
                    }
                    else
                    {
                        await (!string.IsNullOrWhiteSpace(adminPassword) ?
                            MainModel.OpenPartyAsync(partyId, adminPassword, ct) :
                            MainModel.OpenPartyReadOnlyAsync(partyId, ct));
                    }

                    NavigateTo(new PlayerViewModel(MainModel.Player));
                }
                catch (Exception ex)
                {
                    // Cancellation and socket errors are shown as a timeout. Anything else is
                    // shown as a parse error and also broadcast as an ErrorMessage. Every failure
                    // is logged with the trimmed input.
                    if (ex is OperationCanceledException || ex is SocketException)
                    {
                        ShowMessage(StartOpenPreviousViewStrings.TimeoutError, UserMessageLevel.Error);
                    }
                    else
                    {
                        ShowMessage(StartOpenPreviousViewStrings.PartyIdParseError, UserMessageLevel.Error);
                        Messenger.Send(new ErrorMessage(ex));
                    }
                    Log.Error(string.Format("An exception occured while trying to open a party from user input '{0}'.", inputPartyId), ex);
                }
            }
        }

        public async Task OpenLastParty()
        {
            using (busyIndicator.StartBlock())
            {
                try
                {
                    // Picks the saved party with the latest DateCreated. The
                    // InvalidOperationException handler below reports that no party is available.
                    RestParty lastPreviousParty = (await loadPreviousPartiesTask).MaxBy(rp => rp.DateCreated);
                    CancellationToken ct = App.GetDefaultTimeoutCt();

                    if (!string.IsNullOrWhiteSpace(lastPreviousParty.AdminPassword))
                    {
                        // Unlike OpenById, this builds the Party from the saved RestParty itself
                        // and then hands it to MainModel.
                        MainModel.OpenParty(await Party.OpenAsync(lastPreviousParty, MainModel.SymerexApi, ct));
                    }
                    else
                    {
                        MainModel.OpenParty(await Party.OpenReadOnlyAsync(lastPreviousParty, MainModel.SymerexApi, ct));
                    }

                    NavigateTo(new PlayerViewModel(MainModel.Player));
                }
                catch (OperationCanceledException)
                {
                    ShowMessage(StartOpenPreviousViewStrings.TimeoutError, UserMessageLevel.Error);
                }
                catch (SocketException)
                {
                    ShowMessage(StartOpenPreviousViewStrings.TimeoutError, UserMessageLevel.Error);
                }
                catch (InvalidOperationException)
                {
                    ShowMessage("No party to open available!", UserMessageLevel.Error);
                }
                catch (Exception ex)
                {
                    ShowMessage(ex);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the settings value is read under a lock on
        /// Settings.Default. Null entries are dropped by a deferred Where, which re-runs on every
        /// enumeration by Any, FirstOrDefault or MaxBy.
        /// </summary>
        private static IEnumerable<RestParty> LoadPreviousParties()
        {
            string previousParties = null;
            lock (Settings.Default)
            {
                previousParties = Settings.Default.PreviousParties;
            }
            return JsonConvert.DeserializeObject<List<RestParty>>(previousParties).Where(rp => rp != null);
        }

        private void GoBack()
        {
            NavigateTo(new StartViewModel(MainModel));
        }

        /// <summary>
        /// The task argument is ignored. The re-query is marshalled to the UI thread because the
        /// continuation runs on a pool thread.
        /// </summary>
        private void OnPreviousPartiesLoaded([CanBeNull] Task<IEnumerable<RestParty>> t)
        {
            DispatcherHelper.RunAsync(OpenLastPartyCommand.RaiseCanExecuteChanged);
        }

        /// <summary>
        /// The returned task is not awaited; OpenById reports failures inside its own catch.
        /// </summary>
        private void ExecuteOpenPartyId()
        {
            OpenById();
        }

        /// <summary>
        /// Blank or whitespace-only input keeps the command disabled, matching the Trim in
        /// OpenById.
        /// </summary>
        private bool CanExecuteOpenPartyId()
        {
            return !busyIndicator.IsBusy && !string.IsNullOrWhiteSpace(PartyId);
        }

        /// <summary>
        /// Not awaited either; OpenLastParty shows its own error messages.
        /// </summary>
        private void ExecuteOpenLastParty()
        {
            OpenLastParty();
        }

        private bool CanExecuteOpenLastParty()
        {
            // Result is read only after the load has succeeded, so this check never blocks the UI
            // thread waiting on the load, nor rethrows a failed load.
            return !busyIndicator.IsBusy && loadPreviousPartiesTask.Status == TaskStatus.RanToCompletion && loadPreviousPartiesTask.Result.Any();
        }

        /// <summary>
        /// These checks back the NotNull getters: MainModel and the open-last command stay non-null
        /// after construction.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(_MainModel != null);
            Contract.Invariant(_OpenLastPartyCommand != null);
        }
    }
}
namespace Symerex.Desktop.ViewModels {
    /// <summary>
    /// Exposes a party together with observable collections of its blacklisted artists and tracks.
    /// </summary>
    public class BlacklistViewModel : BaseViewModel
    {
        /// <summary>
        /// Initialised at declaration so the getter's non-null guarantee holds before anything is
        /// assigned.
        /// </summary>
        private SmartObservableCollection<ArtistModel> _BlacklistedArtists = new SmartObservableCollection<ArtistModel>();
        [NotNull]
        public SmartObservableCollection<ArtistModel> BlacklistedArtists
        {
            get
            {
                Contract.Ensures(Contract.Result<SmartObservableCollection<ArtistModel>>() != null);
                return _BlacklistedArtists;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _BlacklistedArtists, value, "BlacklistedArtists");
            }
        }

        /// <summary>
        /// Also initialised at declaration, for the same non-null guarantee as the artists
        /// collection.
        /// </summary>
        private SmartObservableCollection<TrackModel> _BlacklistedTracks = new SmartObservableCollection<TrackModel>();
        [NotNull]
        public SmartObservableCollection<TrackModel> BlacklistedTracks
        {
            get
            {
                Contract.Ensures(Contract.Result<SmartObservableCollection<TrackModel>>() != null);
                return _BlacklistedTracks;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _BlacklistedTracks, value, "BlacklistedTracks");
            }
        }

        private Party _Party;
        [NotNull]
        public Party Party
        {
            get
            {
                Contract.Ensures(Contract.Result<Party>() != null);
                return _Party;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _Party, value, "Party");
            }
        }

        /// <summary>
        /// Declared private with new, so it hides the base method instead of overriding it, and it
        /// does not call base.ObjectInvariant.
        /// </summary>
        [ContractInvariantMethod]
        private new void ObjectInvariant()
        {
            Contract.Invariant(_BlacklistedArtists != null);
            Contract.Invariant(_BlacklistedTracks != null);
            Contract.Invariant(_Party != null);
        }
    }
}
