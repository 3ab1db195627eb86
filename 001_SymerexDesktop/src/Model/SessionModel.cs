/*
 * Gives a model the Spotify session it works on; the constructor, the setter and the invariant all
 * reject null, so Session is never null once constructed.
 */
using System;
using System.Diagnostics.Contracts;
using SpotiFire;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// A model that works on the Spotify session it was given.
    /// </summary>
    public abstract class SessionModel : BaseModel
    {
        private Session _Session;

        protected SessionModel(Session session)
        {
            Contract.Requires<ArgumentNullException>(session != null);

            this.Session = session;
        }

        public Session Session
        {
            get
            {
                Contract.Ensures(Contract.Result<Session>() != null);
                return _Session;
            }

            // Private, so the session a model was built with cannot be swapped by subclasses or
            // callers.
            private set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref this._Session, value);
            }
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(this._Session != null);
        }
    }
}
