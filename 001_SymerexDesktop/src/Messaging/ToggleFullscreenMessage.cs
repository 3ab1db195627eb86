using System;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.Messaging
{
    /// <summary>
    /// A request to switch the window into or out of fullscreen mode. It carries no data, so every
    /// instance equals every other.
    /// </summary>
    public struct ToggleFullscreenMessage :
        ICloneable,
        System.IEquatable<ToggleFullscreenMessage>
    {
        /// <summary>
        /// Returns a copy of this <see cref="ToggleFullscreenMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new ToggleFullscreenMessage();
        }

        public override bool Equals(object obj)
        {
            return obj is ToggleFullscreenMessage;
        }

        public bool Equals(ToggleFullscreenMessage other)
        {
            return true;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public static bool operator ==(ToggleFullscreenMessage left, ToggleFullscreenMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ToggleFullscreenMessage left, ToggleFullscreenMessage right)
        {
            return !(left == right);
        }
    }
}
