/*
 * Immutable messenger payload describing an event to record by its name, category and type. The
 * constructor requires all three strings to be non-blank. Equality compares the three strings
 * ordinally, and the hash combines the same three values.
 */
using System;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.Messaging
{
    public struct TrackingMessage :
        ICloneable,
        System.IEquatable<TrackingMessage>
    {
        public string EventName { get; private set; }

        public string EventCategory { get; private set; }

        public string EventType { get; private set; }

        /// <summary>
        /// Each of the three strings must contain a non-whitespace character; only the default
        /// struct holds nulls.
        /// </summary>
        public TrackingMessage(string eventName, string eventCategory, string eventType)
            : this()
        {
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(eventName));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(eventCategory));
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(eventType));

            EventName = eventName;
            EventCategory = eventCategory;
            EventType = eventType;
        }

        /// <summary>
        /// Returns a copy of this <see cref="TrackingMessage"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            // Cloning goes back through the constructor, so its contracts also apply to the copied
            // strings.
            return new TrackingMessage(this.EventName, this.EventCategory, this.EventType);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is TrackingMessage == false)
            {
                return false;
            }

            return this.Equals((TrackingMessage)obj);
        }

        public bool Equals(TrackingMessage other)
        {
            // The comparison is ordinal and case-sensitive, and null equals only null.
            return string.Equals(EventName, other.EventName) 
                && string.Equals(EventCategory, other.EventCategory) 
                && string.Equals(EventType, other.EventType);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from a fixed seed, adds the category hash, then multiplies and adds the
                // name hash and then the type hash; unchecked lets the products wrap. For the
                // default struct every part is 0, so the hash is just the seed carried through two
                // multiplications.
                int hashCode = 29 * 486187739;

                hashCode += (EventCategory != null ? EventCategory.GetHashCode() : 0);
                hashCode = hashCode * 486187739 + (EventName != null ? EventName.GetHashCode() : 0);
                hashCode = hashCode * 486187739 + (EventType != null ? EventType.GetHashCode() : 0);

                return hashCode;
            }
        }

        public static bool operator ==(TrackingMessage left, TrackingMessage right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TrackingMessage left, TrackingMessage right)
        {
            return !(left == right);
        }
    }
}
