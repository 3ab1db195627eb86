/*
 * Immutable messenger payload describing a notice for the user: its text, level, an optional
 * callback and a display duration. The shorter constructors chain down, filling in Normal level
 * and no callback. Implicit conversions turn it into a UserMessage model and back. Equality and
 * hashing cover text, level and callback but leave Duration out.
 */
using System;
using System.Diagnostics.Contracts;

using Symerex.Desktop.Model;

namespace Symerex.Desktop.Messaging
{
    public struct ShowUserMessageMessage :
        ICloneable,
        System.IEquatable<ShowUserMessageMessage>
    {
        public Action Callback { get; private set; }

        public TimeSpan Duration { get; private set; }

        public UserMessageLevel Level { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Defaults to UserMessageLevel.Normal with no callback and a zero duration.
        /// </summary>
        public ShowUserMessageMessage(string message)
            : this(message, UserMessageLevel.Normal)
        { }

        /// <summary>
        /// Passes a null callback, and the duration stays zero.
        /// </summary>
        public ShowUserMessageMessage(string message, UserMessageLevel level)
            :this(message, level, null)
        { }

        /// <summary>
        /// An exception is shown as an error with its own text. A null exception gives a message
        /// that is null as well.
        /// </summary>
        public ShowUserMessageMessage(Exception ex)
            : this(ex != null ? ex.Message : null, UserMessageLevel.Error)
        { }

        /// <summary>
        /// Duration is not set here, so it stays TimeSpan.Zero.
        /// </summary>
        public ShowUserMessageMessage(string message, UserMessageLevel level, Action callback)
            : this()
        {
            Message = message;
            Level = level;
            Callback = callback;
        }

        public ShowUserMessageMessage(string message, UserMessageLevel level, Action callback, TimeSpan duration)
            : this()
        {
            Message = message;
            Level = level;
            Callback = callback;
            Duration = duration;
        }

        /// <summary>
        /// Returns a copy of this <see cref="ShowUserMessageMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            // Clone keeps Duration even though Equals ignores it.
            return new ShowUserMessageMessage(this.Message, this.Level, this.Callback, this.Duration);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is ShowUserMessageMessage == false)
            {
                return false;
            }

            return this.Equals((ShowUserMessageMessage)obj);
        }

        /// <summary>
        /// Duration is ignored, so notices that differ only in display time compare equal.
        /// Callbacks compare with delegate equality, which matches on the same target and method.
        /// </summary>
        public bool Equals(ShowUserMessageMessage other)
        {
            return string.Equals(Message, other.Message) &&
                   Level == other.Level &&
                   Callback == other.Callback;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 29 * 486187739;

                // Level, text and callback are folded in that order; Duration is left out so the
                // hash stays consistent with Equals.
                hashCode += Level.GetHashCode();
                hashCode = hashCode * 486187739 + (Message != null ? Message.GetHashCode() : 0);
                hashCode = hashCode * 486187739 + (Callback != null ? Callback.GetHashCode() : 0);

                return hashCode;
            }
        }

        public static bool operator ==(ShowUserMessageMessage left, ShowUserMessageMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ShowUserMessageMessage left, ShowUserMessageMessage right)
        {
            return !(left == right);
        }

        public static implicit operator Symerex.Desktop.Model.UserMessage(ShowUserMessageMessage message)
        {
            // Every field is passed to the model, Duration included.
            return new UserMessage(message.Message, message.Level, message.Callback, message.Duration);
        }

        public static implicit operator ShowUserMessageMessage(Symerex.Desktop.Model.UserMessage message)
        {
           // A null model becomes the default struct: null text and callback, zero duration and
           // the enum's zero value as level.
           if(message == null)
            {
                return new ShowUserMessageMessage();
            }
           else
            {
                return new ShowUserMessageMessage(message.Message, message.Level, message.Callback, message.Duration);
            }
        }
    }
}
