/*
 * Wraps a List<T> so that each operation runs under a lock on that list, and several threads can
 * add, remove and read entries. Only single operations are atomic. A Count read followed by an
 * index read can still see the list change in between.
 */
#region Using directives

using System;
using System.Collections.Generic;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    internal sealed class SynchronizedList<T>
    {
        /// <summary>
        /// Also serves as the lock object. It is private and never handed out, so no outside code
        /// can take the same lock.
        /// </summary>
        List<T> _list;
        public SynchronizedList() 
        {
            _list = new List<T>();
        }

        public int Count
        {
            get
            {
                int count;
                lock (_list)
                {
                    count = _list.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Out-of-range reads return default(T) and out-of-range writes are dropped without error.
        /// A miss therefore looks the same as a stored default value.
        /// </summary>
        public T this[int index]
        {
            get
            {
                T element = default(T);
                lock (_list)
                {
                    if (index >= 0 && index < _list.Count)
                    {
                        element = _list[index];
                    }
                }
                return element;
            }
            set
            {
                lock (_list)
                {
                    if (index >= 0 && index < _list.Count)
                    {
                        _list[index] = value;
                    }
                }
            }
        }

        public void Add(T value)
        {
            lock (_list)
            {
                _list.Add(value);
            }
        }

        public void Remove(T value)
        {
            lock (_list)
            {
                _list.Remove(value);
            }
        }

        /// <summary>
        /// Unlike the indexer, an out-of-range index here throws ArgumentOutOfRangeException from
        /// the list.
        /// </summary>
        public T RemoveAt(int index)
        {
            T element;
            lock(_list)
            {
                element = _list[index];
                _list.RemoveAt(index);
            }
            return element;
        }

        /// <summary>
        /// Together with Add it behaves as a first-in first-out queue. An empty list returns
        /// default(T), so for reference types null may mean either empty or a stored null.
        /// </summary>
        public T RemoveHead()
        {
            T element = default(T);
            lock (_list)
            {
                if (_list.Count > 0)
                {
                    element = _list[0];
                    _list.RemoveAt(0);
                }
            }
            return element;
        }

        public void Clear()
        {
            lock (_list)
            {
                _list.Clear();
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so later changes to the list do not appear in it.
        /// </summary>
        public T[] ToArray()
        {
            lock (_list)
            {
                return _list.ToArray();
            }
        }
    }
}
