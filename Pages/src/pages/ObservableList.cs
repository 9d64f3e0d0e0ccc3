/*
 * Observable collection that removes its oldest items to stay within a capacity, 1000 unless
 * given, when items are added. A single Add raises the usual change event, while AddRange edits
 * the items without events and then raises one Reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Pages
{
    public class ObservableList<T> : ObservableCollection<T>
    {
        private readonly int _capacity = 1000;

        public ObservableList() { }
        public ObservableList(IEnumerable<T> items) : base(items) { }
        public ObservableList(int capacity)
        {
            _capacity = capacity;
        }

        public virtual void Add(T item)
        {
            // When full, the item at index 0 is removed first, so the count stays at capacity.
            if (Items.Count == _capacity)
                RemoveAt(0);
            base.Add(item);
        }

        //Raises NotifyCollectionChanged.Reset instead of NotifyCollectionChanged.Add.
        public void AddRange(IEnumerable<T> items)
        {
            int originalCount = Items.Count;
            // Example: capacity 1000 with 950 held and 100 added gives overlap -900, so 50 old
            // items are removed and 100 added, ending at 1000; adding 1200 gives overlap 200,
            // which clears everything and keeps the last 1000 new items.
            int overlap = items.Count() - _capacity;
            //Clear items because the new range replaces all of the old items.
            if (overlap >= 0)
            {
                Items.Clear();
            }
            else
            {
                //Remove old items from the beginning so the total stays within the capacity.
                int removeFromOldItemsFirst = overlap + Items.Count;
                if (removeFromOldItemsFirst > 0)
                {
                    for (int i = 0; i < removeFromOldItemsFirst; i++)
                    {
                        Items.RemoveAt(0);
                    }
                }
            }
            // Skip with a negative overlap keeps every new item; the sequence is read again here
            // after Count, so it must yield the same items both times.
            foreach (T item in new List<T>(items.Skip(overlap)))
            {
                Items.Add(item);
            }
            if (originalCount != Items.Count)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
