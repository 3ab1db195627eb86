/*
 * Immutable messenger payload naming the view model to switch to. Equality is the identity of that
 * view model: two messages are equal only when they hold the very same instance. The hash is that
 * instance's hash, so equal messages hash alike.
 */
using System;
using System.Diagnostics.Contracts;

using Symerex.Desktop.ViewModels;

namespace Symerex.Desktop.Messaging
{
    public struct ChangeViewModelMessage :
        ICloneable,
        System.IEquatable<ChangeViewModelMessage>
    {
        public BaseViewModel NewViewModel { get; private set; }

        /// <summary>
        /// The contract requires a view model; only the parameterless default value of the struct
        /// can hold null.
        /// </summary>
        public ChangeViewModelMessage(BaseViewModel newViewModel)
            : this()
        {
            Contract.Requires<ArgumentNullException>(newViewModel != null);

            NewViewModel = newViewModel;
        }

        /// <summary>
        /// Returns a copy of this <see cref="ChangeViewModelMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new ChangeViewModelMessage(this.NewViewModel);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is ChangeViewModelMessage == false)
            {
                return false;
            }

            return this.Equals((ChangeViewModelMessage)obj);
        }

        public bool Equals(ChangeViewModelMessage other)
        {
            // Reference identity decides equality, not the view model's own Equals.
            return object.ReferenceEquals(this.NewViewModel, other.NewViewModel);
        }

        public override int GetHashCode()
        {
            // A null view model, as in the default struct, hashes to 0.
            return NewViewModel?.GetHashCode() ?? 0;
        }

        public static bool operator ==(ChangeViewModelMessage left, ChangeViewModelMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ChangeViewModelMessage left, ChangeViewModelMessage right)
        {
            return !(left == right);
        }
    }
}
