/*
 * Backs the play/pause and skip buttons and the volume control for one PlayerModel. Both commands
 * are registered with a BusyIndicator, and each handler runs inside a StartBlock scope; while the
 * indicator is busy, neither command can execute. The commands also stay disabled while the
 * player's queue is empty, and every queue change makes them re-check. Exceptions from the player
 * are caught and shown as a message instead of reaching the caller.
 */
using Symerex.Desktop.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Symerex.Desktop.ViewModels {
    public class PlayerControlsViewModel: BaseViewModel {

        readonly BusyIndicator busyIndicator;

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

        RelayCommand _PlayPauseCommand;
        public RelayCommand PlayPauseCommand {
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _PlayPauseCommand;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _PlayPauseCommand, value);
            }
        }

        RelayCommand _SkipTrackCommand;
        public RelayCommand SkipTrackCommand {
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _SkipTrackCommand;
            }
            private set {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _SkipTrackCommand, value);
            }
        }

        /// <summary>
        /// Passes straight through to the player and rejects values outside 0.0 to 1.0, such as
        /// 1.5. The setter raises PropertyChanged for Volume here because the value is held by the
        /// player, not in a field of this class.
        /// </summary>
        public double Volume {
            get { return Player.Volume; }
            set {
                Contract.Requires<ArgumentOutOfRangeException>(value >= 0.0 && value <= 1.0);
                Player.Volume = value;
                RaisePropertyChanged("Volume");
            }
        }

        public PlayerControlsViewModel(PlayerModel player) {
            Contract.Requires<ArgumentNullException>(player != null);

            Player = player;
            busyIndicator = new BusyIndicator();

            PlayPauseCommand = new RelayCommand(HandlePlayPauseCommand, IsPlayPauseCommandEnabled);
            SkipTrackCommand = new RelayCommand(HandleSkipTrackCommand, IsSkipCommandEnabled);
            // Both commands are handed to the indicator whose IsBusy their enabled checks read.
            busyIndicator.Add(PlayPauseCommand);
            busyIndicator.Add(SkipTrackCommand);

            player.Queue.CollectionChanged += HandleQueueCollectionChanged;
        }

        void HandlePlayPauseCommand() {
            using (busyIndicator.StartBlock()) {
                try {
                    Player.PlayOrPause();
                } catch (Exception ex) {
                    ShowMessage(ex);
                }
            }
        }

        bool IsPlayPauseCommandEnabled() {
            return !busyIndicator.IsBusy && Player.Queue.Any();
        }

        /// <summary>
        /// This is async void because RelayCommand takes a synchronous action. The catch keeps a
        /// failed skip from escaping as an unhandled exception. The using scope spans the await, so
        /// the indicator stays in its block until the skip finishes.
        /// </summary>
        async void HandleSkipTrackCommand() {
            using (busyIndicator.StartBlock()) {
                try {
                    await Player.SkipAsync();
                } catch (Exception ex) {
                    ShowMessage(ex);
                }
            }
        }

        /// <summary>
        /// Skip also needs a player that is not read-only. For example, a non-empty queue on a
        /// read-only player still allows play/pause but not skip.
        /// </summary>
        bool IsSkipCommandEnabled() {
            return !busyIndicator.IsBusy && !Player.IsReadOnly && Player.Queue.Any();
        }

        void HandleQueueCollectionChanged(object s, NotifyCollectionChangedEventArgs e) {
            PlayPauseCommand.RaiseCanExecuteChanged();
            SkipTrackCommand.RaiseCanExecuteChanged();
        }

        [ContractInvariantMethod, DebuggerStepThrough]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(_Player != null);
            Contract.Invariant(_PlayPauseCommand != null);
            Contract.Invariant(_SkipTrackCommand != null);
        }
    }
}
