using System;
using System.Diagnostics.Contracts;
using Symerex.Core;
using Symerex.Desktop.Messaging;
using GalaSoft.MvvmLight.Messaging;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Base of the desktop's models and view models: a messenger to talk to the shell, and the
    /// user messages sent through it.
    /// </summary>
    public abstract class BaseModel : ObservableObject
    {
        private IMessenger _Messenger = DefaultMessenger;

        /// <summary>
        /// The messenger shared by the whole program.
        /// </summary>
        public static IMessenger DefaultMessenger
        {
            get
            {
                Contract.Ensures(Contract.Result<IMessenger>() != null);
                return GalaSoft.MvvmLight.Messaging.Messenger.Default;
            }
        }

        /// <summary>
        /// The messenger this instance sends through; the <see cref="DefaultMessenger"/> unless a
        /// subclass sets another.
        /// </summary>
        public IMessenger Messenger
        {
            get
            {
                Contract.Ensures(Contract.Result<IMessenger>() != null);
                return _Messenger;
            }

            protected set
            {
                Contract.Requires<ArgumentNullException>(value != null);
                SetProperty(ref this._Messenger, value);
            }
        }

        /// <summary>
        /// Shows the text to the user at the given level.
        /// </summary>
        protected void ShowMessage(string text, UserMessageLevel level)
        {
            Contract.Requires<ArgumentNullException>(text != null);

            this.Messenger.Send(new ShowUserMessageMessage(text, level));
        }

        /// <summary>
        /// Shows the exception's text to the user as an error.
        /// </summary>
        protected void ShowMessage(Exception ex)
        {
            Contract.Requires<ArgumentNullException>(ex != null);

            this.Messenger.Send(new ShowUserMessageMessage(ex));
        }

        /// <summary>
        /// Shows the text to the user at the given level for the given time; the callback runs
        /// when the user clicks the message.
        /// </summary>
        protected void ShowMessage(string text, UserMessageLevel level, Action callback, TimeSpan duration)
        {
            Contract.Requires<ArgumentNullException>(text != null);

            this.Messenger.Send(new ShowUserMessageMessage(text, level, callback, duration));
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant()
        {
            base.ObjectInvariant();
            Contract.Invariant(this._Messenger != null);
        }
    }
}
