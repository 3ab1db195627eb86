/*
 * Holds a joined party's identifiers and opens a share flyout for them. The constructor requires a
 * non-blank party id, and the getter contract and the invariant keep it that way. The public id is
 * stored without any check.
 */
using System;
using System.Diagnostics.Contracts;
using GalaSoft.MvvmLight.CommandWpf;

namespace Symerex.Desktop.ViewModels
{
    public class PartyJoinViewModel : BaseViewModel
    {
        private RelayCommand _OpenShareFlyoutCommand;
        private string _PartyId;
        /// <summary>
        /// Takes any int, including zero or a negative value, since neither the constructor nor the
        /// setter checks it.
        /// </summary>
        private int _PublicPartyId;

        public PartyJoinViewModel(string partyId, int publicPartyId)
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            PartyId = partyId;
            PublicPartyId = publicPartyId;
            // The command has no CanExecute delegate, so it is always enabled.
            OpenShareFlyoutCommand = new RelayCommand(OpenShareFlyout);
        }

        public RelayCommand OpenShareFlyoutCommand
        {
            get
            {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _OpenShareFlyoutCommand;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref _OpenShareFlyoutCommand, value);
            }
        }

        public string PartyId
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));
                return _PartyId;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));
                SetProperty(ref _PartyId, value);
            }
        }

        public int PublicPartyId
        {
            get { return _PublicPartyId; }
            private set { SetProperty(ref _PublicPartyId, value); }
        }

        /// <summary>
        /// Hands both ids to a new SharePartyViewModel on each call; passing false as throwOnError
        /// is the value ShowFlyout receives.
        /// </summary>
        private void OpenShareFlyout()
        {
            ShowFlyout(
                new SharePartyViewModel(
                    this.PartyId,
                    this.PublicPartyId),
                false);
        }

        /// <summary>
        /// Enforces that the command and a non-blank party id are present after every public member
        /// call.
        /// </summary>
        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(_OpenShareFlyoutCommand != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(_PartyId));
        }
    }
}
