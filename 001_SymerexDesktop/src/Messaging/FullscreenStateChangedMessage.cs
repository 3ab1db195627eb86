/*
 * Immutable messenger payload announcing whether the window is now fullscreen; two messages are
 * equal exactly when their flags match, and the hash is the flag's own hash.
 */
using System;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.Messaging
{
    public struct FullscreenStateChangedMessage :
        ICloneable,
        System.IEquatable<FullscreenStateChangedMessage>
    {
        public bool IsFullscreen { get; private set; }

        /// <summary>
        /// The chained this() gives every field its default first, so the auto-property can be
        /// assigned inside the struct constructor.
        /// </summary>
        public FullscreenStateChangedMessage(bool isFullscreen)
            : this()
        {
            IsFullscreen = isFullscreen;
        }
        
        /// <summary>
        /// Returns a copy of this <see cref="FullscreenStateChangedMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new FullscreenStateChangedMessage(this.IsFullscreen);
        }

        /// <summary>
        /// A null object or an object of another type is never equal; a boxed message is unboxed
        /// and compared by its flag.
        /// </summary>
        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is FullscreenStateChangedMessage == false)
            {
                return false;
            }

            return this.Equals((FullscreenStateChangedMessage)obj);
        }

        public bool Equals(FullscreenStateChangedMessage other)
        {
            return this.IsFullscreen == other.IsFullscreen;
        }

        public override int GetHashCode()
        {
            // Boolean hashes are 1 for true and 0 for false, so the two possible messages never
            // collide.
            return IsFullscreen.GetHashCode();
        }

        public static bool operator ==(FullscreenStateChangedMessage left, FullscreenStateChangedMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(FullscreenStateChangedMessage left, FullscreenStateChangedMessage right)
        {
            return !(left == right);
        }
    }
}
