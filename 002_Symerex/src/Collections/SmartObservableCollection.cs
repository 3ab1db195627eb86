/*
 * Extends ObservableCollection with bulk operations that write to the protected Items list
 * directly, which raises no events, and then announce the whole change at once with a Count
 * notification, an Item[] notification and a single Reset. ReplaceAll clears the list and hands
 * the rest to AddRange, and both BindTo overloads hook ReplaceAll to another collection so this
 * one mirrors it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Symerex.Collections {
    public class SmartObservableCollection<T> : ObservableCollection<T> {
        public SmartObservableCollection() {}
        public SmartObservableCollection(IEnumerable<T> collection) : base(collection) {}
        public SmartObservableCollection(List<T> list) : base(list) {}

        /// <summary>
        /// Adding 100 items raises three notifications here instead of the 300 that Add would
        /// raise, since Add announces Count, Item[] and CollectionChanged for each item; an empty
        /// range still raises all three.
        /// </summary>
        public void AddRange(IEnumerable<T> range) {
            Contract.Requires<ArgumentNullException>(range != null);

            foreach (var item in range)
                Items.Add(item);

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Nothing is copied at bind time: this collection first takes the source's content on the
        /// source's next change, and any change, even a single add, rebuilds it in full.
        /// </summary>
        public void BindTo(ObservableCollection<T> collection) {
            Contract.Requires<ArgumentNullException>(collection != null);

            collection.CollectionChanged +=
                (s, e) => ReplaceAll(collection);
        }

        /// <summary>
        /// Works like the overload above, but selector runs on every source item at each rebuild.
        /// </summary>
        public void BindTo<TItem>(ObservableCollection<TItem> collection, Func<TItem, T> selector) {
            Contract.Requires<ArgumentNullException>(collection != null);
            Contract.Requires<ArgumentNullException>(selector != null);

            collection.CollectionChanged +=
                (s, e) => ReplaceAll(collection.Select(selector));
        }

        /// <summary>
        /// The returned list holds the matched items in their previous order.
        /// </summary>
        public IEnumerable<T> RemoveWhere(Predicate<T> predicate) {
            Contract.Requires<ArgumentNullException>(predicate != null);
            Contract.Ensures(Contract.Result<IEnumerable<T>>() != null);

            var removed = new List<T>();

            // This iterates over a snapshot because Items is modified inside the loop. One Reset
            // is raised even when nothing matched, since list views take no multi-item Remove.
            foreach (var item in Items.ToArray()) {
                if (predicate(item) && Items.Remove(item))
                    removed.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            return removed;
        }

        public void ReplaceAll(IEnumerable<T> range) {
            Contract.Requires<ArgumentNullException>(range != null);

            Items.Clear();
            AddRange(range);
        }
    }
}
