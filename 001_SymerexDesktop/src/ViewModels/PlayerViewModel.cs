/*
 * Serves as the view for a joined party's player. It pairs a PartyJoinViewModel, built from the
 * party's ids, with a PlayerControlsViewModel over the same PlayerModel. The window caption is the
 * party name, marked as guest mode when the party is read-only, and it is rebuilt whenever the
 * party raises PropertyChanged for Name. Settings are always available and open a party settings
 * page inside a SettingsViewModel flyout.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.ViewModels {
    using Symerex.Desktop.Model;
    using Symerex.Desktop.Resources.Strings;

    public class PlayerViewModel: BaseViewModel {
        PartyJoinViewModel _PartyJoinViewModel;
        public PartyJoinViewModel PartyJoinViewModel {
            get {
                Contract.Ensures(Contract.Result<PartyJoinViewModel>() != null);
                return _PartyJoinViewModel;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _PartyJoinViewModel, value);
            }
        }

        PlayerControlsViewModel _PlayerControlsViewModel;
        public PlayerControlsViewModel PlayerControlsViewModel {
            get {
                Contract.Ensures(Contract.Result<PlayerControlsViewModel>() != null);
                return _PlayerControlsViewModel;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _PlayerControlsViewModel, value);
            }
        }

        PlayerModel _Player;
        public PlayerModel Player {
            get {
                Contract.Ensures(Contract.Result<PlayerModel>() != null);
                return _Player;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _Player, value);
            }
        }

        /// <summary>
        /// The caption follows the party's name from here on; the party's settings are offered as
        /// the settings flyout.
        /// </summary>
        public PlayerViewModel(PlayerModel player) {
            Contract.Requires<ArgumentNullException>(player != null);

            Player = player;
            PartyJoinViewModel = new PartyJoinViewModel(player.Party.Id, player.Party.PublicId);
            PlayerControlsViewModel = new PlayerControlsViewModel(player);
            // Setting this to true means the base contract requires GetSettingsFlyout to return a
            // non-null flyout.
            IsSettingsFlyoutAvailable = true;

            SetWindowCaption();
            player.Party.PropertyChanged += HandlePlayerPropertyChanged;
        }

        public override FlyoutViewModel GetSettingsFlyout() {
            Contract.Ensures(!IsSettingsFlyoutAvailable || Contract.Result<FlyoutViewModel>() != null);
            // A new pair of view models is built on every call, each over the shared player.
            return new SettingsViewModel(new PartySettingsViewModel(Player));
        }

        void SetWindowCaption() {
            // A null suffix adds nothing, so a party named "Kitchen" reads "Kitchen". When it is
            // read-only, it reads "Kitchen - " followed by the guest-mode text.
            WindowCaption = Player.Party.Name
                          + (Player.Party.IsReadOnly ? " - " + PlayerViewStrings.GuestMode : null);
        }

        void HandlePlayerPropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e) {
            // Only a Name change refreshes the caption; a change of IsReadOnly alone leaves the
            // guest suffix as it was.
            if (e.PropertyName == "Name") {
                SetWindowCaption();
            }
        }

        [ContractInvariantMethod, DebuggerStepThrough]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(_PartyJoinViewModel != null);
            Contract.Invariant(_Player != null);
            Contract.Invariant(_PlayerControlsViewModel != null);
        }
    }
}
