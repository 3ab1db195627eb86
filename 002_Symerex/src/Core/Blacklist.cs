/*
 * Holds one party's blacklist of artist and track entries, tied to the API object and party id it
 * was built with. The constructor fills the two arrays from a RestBlacklist, substituting empty
 * arrays for missing data, and the conversion members turn it back into a RestBlacklist for
 * sending. Each property can only be set privately, so its contents stay fixed after construction.
 */
using System;
using System.Diagnostics.Contracts;
using Symerex.Web;
using Newtonsoft.Json;

namespace Symerex.Core
{
    public class Blacklist : ObservableObject
    {
        private string[] _Artists;

        private ISymerexApi _Api;

        private string _PartyId;

        private string[] _Tracks;

        /// <summary>
        /// A null restBlacklist, or a null array inside it, becomes an empty array, so the non-null
        /// rules on Artists and Tracks always hold. The api and partyId arguments get no default,
        /// so a null api or a blank party id fails the setter contracts instead.
        /// </summary>
        public Blacklist(ISymerexApi api, string partyId, RestBlacklist restBlacklist)
        {
            Api = api;
            PartyId = partyId;
            Artists = restBlacklist?.Artists ?? new string[0];
            Tracks = restBlacklist?.Tracks ?? new string[0];
        }

        public string[] Artists
        {
            get
            {
                Contract.Ensures(Contract.Result<string[]>() != null);

                return this._Artists;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                // Every setter goes through the SetProperty helper of ObservableObject, with the
                // property name passed by nameof so it stays correct if the property is renamed.
                this.SetProperty(ref this._Artists, value, nameof(Artists));
            }
        }

        public ISymerexApi Api
        {
            get
            {
                Contract.Ensures(Contract.Result<ISymerexApi>() != null);

                return this._Api;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                this.SetProperty(ref this._Api, value, nameof(Api));
            }
        }

        public string PartyId
        {
            get
            {
                Contract.Ensures(!string.IsNullOrWhiteSpace(Contract.Result<string>()));

                return this._PartyId;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(value));

                this.SetProperty(ref this._PartyId, value, nameof(PartyId));
            }
        }

        public string[] Tracks
        {
            get
            {
                Contract.Ensures(Contract.Result<string[]>() != null);

                return this._Tracks;
            }
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                this.SetProperty(ref this._Tracks, value, nameof(Tracks));
            }
        }

        /// <summary>
        /// The DTO gets the same array instances, not copies, so a change to an element after this
        /// call shows in both objects.
        /// </summary>
        public RestBlacklist ToRestBlacklist()
        {
            return new RestBlacklist {
                Artists = this.Artists,
                Tracks = this.Tracks
            };
        }

        /// <summary>
        /// Lets a Blacklist be passed wherever a RestBlacklist is expected; a null Blacklist
        /// converts to null instead of throwing.
        /// </summary>
        public static implicit operator RestBlacklist(Blacklist blacklist)
        {
            return blacklist?.ToRestBlacklist();
        }

        /// <summary>
        /// Repeats the setter rules as object invariants: both arrays non-null, an API present and
        /// a non-blank party id.
        /// </summary>
        [ContractInvariantMethod]
        private new void ObjectInvariant()
        {
            Contract.Invariant(this._Artists != null);
            Contract.Invariant(this._Api != null);
            Contract.Invariant(!string.IsNullOrWhiteSpace(this._PartyId));
            Contract.Invariant(this._Tracks != null);
        }
    }
}
