/*
 * Adds property-change notification on top of Entity. Property setters call SetProperty, which
 * stores the new value through the ref argument and then raises PropertyChanged. The compiler
 * fills in the caller's member name for the event. The instance helpers forward to public static
 * versions that take the sender and handler explicitly, so other types can reuse the same logic
 * with their own event. Name is the only serialized property declared here.
 */
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Symerex.Core {
    [DataContract]
    public abstract class ObservableObject : Entity, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _Name;

        [DataMember]
        public virtual string Name {
            get {
                return _Name;
            }
            set {
                SetProperty(ref _Name, value);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RaisePropertyChanged([CallerMemberName]string propertyName = null)
            => RaisePropertyChanged(this, PropertyChanged, propertyName);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SetProperty<T>(ref T location, T newValue, [CallerMemberName] string propertyName = null)
            => SetProperty(this, PropertyChanged, ref location, newValue, propertyName);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RaisePropertyChanged(
            object sender,
            PropertyChangedEventHandler handler,
            [CallerMemberName]string propertyName = null)
            => handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetProperty<T>(
            object sender,
            PropertyChangedEventHandler handler,
            ref T location,
            T newValue,
            [CallerMemberName] string propertyName = null) {
            // The value is stored and the event is raised on every call, including when the new
            // value equals the old one.
            location = newValue;
            RaisePropertyChanged(sender, handler, propertyName);
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
        }
    }
}
