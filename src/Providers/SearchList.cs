/*
 * Wraps a List<T> and raises a collection-changed event after each change so bound views can
 * follow it. Events go through the SynchronizationContext held since construction, and Send blocks
 * the changing thread until the handlers return. Reads, searches and enumeration go straight to
 * the inner list. Changing the list while enumerating it makes the List enumerator throw.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Providers
{
    public class SearchList<T> : INotifyCollectionChanged, IEnumerable<T>
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Captures the context of the creating thread; on a thread with none, this is null and
        /// events are raised inline by Notify.
        /// </summary>
        public SearchList() : this(SynchronizationContext.Current) { }
        internal List<T> _list = new List<T>();
        SynchronizationContext _synchronizationContext;

        public SearchList(SynchronizationContext synchronizationContext)
        {
            _synchronizationContext = synchronizationContext;
        }

        public void Clear()
        {
            _list.Clear();
            // Clear is reported as Reset rather than as removals, so listeners reload the whole
            // list.
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public int Count
        {
            get { return _list.Count; }
        }

        // Indexer does not check for range and can throw exception
        public T this[int nIndex]
        {
            get { return _list[nIndex]; }
            set
            {
                T oldValue = _list[nIndex];
                _list[nIndex] = value;
                Notify(new NotifyCollectionChangedEventArgs(
                           NotifyCollectionChangedAction.Replace,
                           value,
                           oldValue,
                           nIndex));
            }
        }

        public int IndexOf(T item)
        {
            return _list.IndexOf(item);
        }

        public bool Exists(Predicate<T> match)
        {
            return _list.Exists(match);
        }

        public int FindIndex(Predicate<T> match)
        {
            return _list.FindIndex(match);
        }

        public void Add(T item)
        {
            // The reported index is the count before adding; adding to a list of 4 items reports
            // index 4.
            int index = _list.Count;
            _list.Add(item);
            Notify(new NotifyCollectionChangedEventArgs(
                       NotifyCollectionChangedAction.Add,
                       item,
                       index));
        }

        public void AddRange(SearchList<T> collection)
        {
            // Reads the other list's inner List directly, which needs _list to be visible inside
            // the assembly.
            AddRange(collection._list);
        }

        /// <summary>
        /// Raises one Add event for each item, since collection views take no change of several
        /// items. For example, adding 3 items to a list of 5 reports indexes 5, 6 and 7.
        /// </summary>
        public void AddRange(List<T> collection)
        {
            foreach (T item in collection)
            {
                Add(item);
            }
        }

        public void RemoveAt(int nIndex)
        {
            // Out-of-range indexes, including on an empty list, are ignored without an event,
            // unlike the indexer.
            if (nIndex < 0 || nIndex >= _list.Count) return;
            T item = this[nIndex];
            _list.RemoveAt(nIndex);
            Notify(new NotifyCollectionChangedEventArgs(
                       NotifyCollectionChangedAction.Remove,
                       item,
                       nIndex));
        }

        public void Sort(IComparer<T> comparer)
        {
            _list.Sort(comparer);
            // A sort can move any number of items, so it is reported as Reset.
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        internal void Notify(NotifyCollectionChangedEventArgs change)
        {
            if (CollectionChanged != null)
            {
                if (_synchronizationContext != null)
                {
                    // Send runs the handlers synchronously on the captured context, and
                    // CollectionChanged is read inside the delegate at the time it runs.
                    _synchronizationContext.Send(v =>
                       CollectionChanged(this, change), null);
                }
                else
                {
                    CollectionChanged(this, change);
                }
            }
        }

        #region e x p l i c i t   i n t e r f a c e   i m p l e m e n t a t i o n s

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion
    }
}
