/*
 * Holds one notification for the user: its text, level, an optional action and how long it is
 * shown. Values are set only through the constructors, and each raises change notification via
 * SetProperty. Equality, hashing and the == and != operators all compare only callback, level and
 * message, so two messages that differ only in duration count as equal.
 */
using System;
using System.Diagnostics.Contracts;
using Symerex.Core;

namespace Symerex.Desktop.Model
{
    public class UserMessage : ObservableObject, ICloneable, IEquatable<UserMessage>
    {
        /// <summary>
        /// A message without a duration is shown for this long.
        /// </summary>
        static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Chains to the callback overload with a null callback, so the message gets the 5-second
        /// DefaultDuration.
        /// </summary>
        public UserMessage(string message, UserMessageLevel level)
            : this(message, level, null)
        {
        }

        /// <summary>
        /// Gives the message the <see cref="DefaultDuration"/>.
        /// </summary>
        public UserMessage(string message, UserMessageLevel level, Action callback)
            : this(message, level, callback, DefaultDuration)
        {
        }

        public UserMessage(string message, UserMessageLevel level, Action callback, TimeSpan duration)
        {
            this.Message = message;
            this.Level = level;
            this.Callback = callback;
            this.Duration = duration;
        }

        public Action Callback
        {
            get { return this._Callback; }
            private set { this.SetProperty(ref this._Callback, value); }
        }

        public TimeSpan Duration
        {
            get { return this._Duration; }
            private set { this.SetProperty(ref this._Duration, value); }
        }

        public UserMessageLevel Level
        {
            get { return this._Level; }
            private set { this.SetProperty(ref this._Level, value); }
        }

        public string Message
        {
            get { return this._Message; }
            private set { this.SetProperty(ref this._Message, value); }
        }

        /// <summary>
        /// A message without a callback does nothing here.
        /// </summary>
        public void InvokeCallback()
        {
            if (this.Callback != null) {
                this.Callback();
            }
        }

        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            // The copy gets the same callback delegate, level and message, so it compares equal to
            // this instance.
            return new UserMessage(this.Message, this.Level, this.Callback);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) {
                return true;
            }

            if (ReferenceEquals(obj, null)) {
                return false;
            }

            var casted = obj as UserMessage;
            if (casted == null) {
                return false;
            }

            // Resolves to the typed Equals(UserMessage) overload below, because the argument is
            // already a UserMessage.
            return Equals(casted);
        }

        public bool Equals(UserMessage other)
        {
            if (ReferenceEquals(other, this)) {
                return true;
            }

            if (ReferenceEquals(other, null)) {
                return false;
            }

            // The static object.Equals handles null callbacks, and two delegates match when
            // Delegate.Equals finds the same targets and methods. Level is an enum, so it is
            // compared by value.
            return Equals(this.Callback, other.Callback) && Equals(this.Level, other.Level)
                   && Equals(this.Message, other.Message);
        }

        public override int GetHashCode()
        {
            unchecked {
                var hash = 29;
                // Seed 29 and multiplier 486187739 mix the fields in unchecked arithmetic, so
                // overflow wraps instead of throwing. A null callback adds 0. Only the fields that
                // Equals compares are used, so equal messages get equal hashes.
                hash = hash * 486187739 + (this.Callback != null ? this.Callback.GetHashCode() : 0);
                hash = hash * 486187739 + this.Level.GetHashCode();
                hash = hash * 486187739 + this.Message.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(UserMessage left, UserMessage right)
        {
            // Handles the same instance and the both-null case, since null == null is true, before
            // any member is accessed.
            if (ReferenceEquals(left, right)) {
                return true;
            }

            // When exactly one side is null the result is false, so left.Equals below never runs
            // on a null reference.
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) {
                return false;
            }

            return left.Equals(right);
        }

        public static bool operator !=(UserMessage left, UserMessage right)
        {
            // Defined through == so the two operators always give opposite answers.
            return !(left == right);
        }

        #region Instance Fields

        private Action _Callback;

        private TimeSpan _Duration;

        private UserMessageLevel _Level;

        private string _Message;

        #endregion
    }
}
