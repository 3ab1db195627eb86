/*
 * Immutable messenger payload asking for a flyout view model to be shown, together with a flag
 * named ThrowOnError that is left to the receiver. Equality needs the same flyout instance and the
 * same flag.
 */
using System;
using System.Diagnostics.Contracts;

using Symerex.Desktop.ViewModels;

namespace Symerex.Desktop.Messaging
{
    public struct ShowFlyoutMessage :
        ICloneable,
        System.IEquatable<ShowFlyoutMessage>
    {
        public FlyoutViewModel Flyout { get; private set; }

        public bool ThrowOnError { get; private set; }


        public ShowFlyoutMessage(FlyoutViewModel flyout, bool throwOnError)
            : this()
        {
            // Only the parameterless default struct can carry a null flyout.
            Contract.Requires<ArgumentNullException>(flyout != null);

            Flyout = flyout;
            ThrowOnError = throwOnError;
        }

        /// <summary>
        /// Returns a copy of this <see cref="ShowFlyoutMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new ShowFlyoutMessage(this.Flyout, this.ThrowOnError);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is ShowFlyoutMessage == false)
            {
                return false;
            }

            return this.Equals((ShowFlyoutMessage)obj);
        }

        public bool Equals(ShowFlyoutMessage other)
        {
            // Flyouts compare by reference, so two distinct view models that look alike make
            // different messages.
            return object.ReferenceEquals(this.Flyout, other.Flyout) &&
                   this.ThrowOnError == other.ThrowOnError;
        }

        public override int GetHashCode()
        {
            // Only the flyout feeds the hash, so messages that differ just in the flag share a
            // hash; this still agrees with Equals. A null flyout hashes to 0.
            return Flyout != null ? Flyout.GetHashCode() : 0;
        }

        public static bool operator ==(ShowFlyoutMessage left, ShowFlyoutMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ShowFlyoutMessage left, ShowFlyoutMessage right)
        {
            return !(left == right);
        }
    }
}
