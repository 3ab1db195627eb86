/*
 * Gives each entity a logger named after its concrete runtime type, along with helpers that fire
 * an event only when a handler is attached. The constructor sets the logger before any derived
 * constructor runs. That is what lets the Log getter contract and the object invariant both
 * require it to be non-null.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Specialized;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

namespace Symerex.Core {
    [DataContract]
    public abstract class Entity {
        Logger _Log;

        protected Entity() {
            // GetType() returns the derived type, so a Playlist gets a logger named
            // "Symerex.Core.Playlist" rather than one named after Entity.
            Log = LogManager.GetLogger(GetType().FullName);
        }

        [JsonIgnore]
        [IgnoreDataMember]
        public Logger Log {
            get {
                Contract.Ensures(Contract.Result<Logger>() != null);
                return _Log;
            }
            protected set {
                Contract.Requires<ArgumentNullException>(value != null);
                _Log = value;
            }
        }

        protected void Raise(EventHandler handler) => Raise(handler, EventArgs.Empty);

        protected void Raise(EventHandler handler, EventArgs args) => handler?.Invoke(this, args);

        protected void Raise<T>(EventHandler<T> handler, T args) => handler?.Invoke(this, args);

        protected void Raise(NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventArgs e) => handler?.Invoke(this, e);

        /// <summary>
        /// A null argument array is replaced by an empty one before DynamicInvoke.
        /// </summary>
        protected void RaiseDynamic(Delegate del, params object[] parameters)
            => del?.DynamicInvoke(parameters ?? new object[0]);

        [ContractInvariantMethod]
        protected virtual void ObjectInvariant() {
            Contract.Invariant(_Log != null);
        }
    }
}
