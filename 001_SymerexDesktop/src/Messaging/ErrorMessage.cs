/*
 * Immutable messenger payload carrying an error text and, optionally, the exception behind it. The
 * exception constructor copies the exception's Message. Equality needs the same exception instance
 * plus an equal text.
 */
using System;
using System.Diagnostics.Contracts;

using Symerex.Desktop.Model;

namespace Symerex.Desktop.Messaging
{
    public struct ErrorMessage :
        ICloneable,
        System.IEquatable<ErrorMessage>
    {
        public Exception Exception { get; private set; }

        public string Message { get; private set; }

        public ErrorMessage(string message)
            : this(message, null)
        {
        }

        /// <summary>
        /// A null exception gives a message whose text and exception are both null.
        /// </summary>
        public ErrorMessage(Exception ex)
            : this(ex != null ? ex.Message : null, ex)
        {
        }

        public ErrorMessage(string message, Exception ex)
            :this()
        {
            Exception = ex;
            Message = message;
        }

        /// <summary>
        /// Returns a copy of this <see cref="ErrorMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new ErrorMessage(this.Message, this.Exception);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is ErrorMessage == false)
            {
                return false;
            }

            return this.Equals((ErrorMessage)obj);
        }

        public bool Equals(ErrorMessage other)
        {
            // string.Equals is ordinal and treats two null texts as equal.
            return object.ReferenceEquals(this.Exception, other.Exception) &&
                   string.Equals(this.Message, other.Message);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // With a null exception this lifted sum is null, so the next step starts from 0
                // and drops the seed; a null text also yields null, which is returned as 0. For
                // example, no exception and the text "x" hashes to exactly the hash of "x".
                int? hashCode = (29 * 486187739) + (Exception?.GetHashCode());
                hashCode = (hashCode ?? 0) * 486187739 + (Message?.GetHashCode());

                return hashCode ?? 0;
            }
        }

        public static bool operator ==(ErrorMessage left, ErrorMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ErrorMessage left, ErrorMessage right)
        {
            return !(left == right);
        }
    }
}
