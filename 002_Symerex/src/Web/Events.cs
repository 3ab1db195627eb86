/*
 * Event argument types for a lost or restored connection, and an exception for a failed handshake.
 * The exception carries the identifier of the party involved and keeps it across serialization.
 */
using System;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

namespace Symerex.Web
{
    public class ConnectionRestoredEventArgs : EventArgs
    {
    }

    public class ConnectionLostEventArgs : EventArgs
    {
        #region Constructors

        public ConnectionLostEventArgs() {}

        public ConnectionLostEventArgs(string message) : this(message, null) {}

        public ConnectionLostEventArgs(Exception ex) : this(null, ex) {
        }

        public ConnectionLostEventArgs(string message, Exception ex) {
            Exception = ex;
            Message = message;
        }

        #endregion

        private string _Message;

        #region Properties

        public Exception Exception { get; private set; }

        public string Message {
            // Falls back to the exception's message when no non-blank message was given; with
            // neither, Message is null.
            get { return string.IsNullOrWhiteSpace(_Message) ? Exception?.Message : _Message; }
            private set { _Message = value; }
        }

        #endregion
    }

    [Serializable]
    public class HandshakeFailedException : InvalidOperationException
    {
        public HandshakeFailedException()
        {
        }

        public HandshakeFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Sets no inner exception; the three-argument overload keeps one.
        /// </summary>
        public HandshakeFailedException(string message, string partyId) : this(message)
        {
            PartyId = partyId;
        }

        public HandshakeFailedException(string message, Exception inner) : base(message, inner)
        {
        }

        public HandshakeFailedException(string message, string partyId, Exception inner) : base(message, inner)
        {
            PartyId = partyId;
        }

        protected HandshakeFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the value that GetObjectData stored under the same key; the two names must
            // stay equal.
            PartyId = info.GetString(nameof(PartyId));
        }

        public string PartyId { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Contract.Requires(info != null);
            try
            {
                // PartyId may be null. The finally block makes sure the base data is still written
                // if adding it throws.
                info.AddValue(nameof(PartyId), PartyId);
            }
            finally
            {
                base.GetObjectData(info, context);
            }
        }
    }
}
