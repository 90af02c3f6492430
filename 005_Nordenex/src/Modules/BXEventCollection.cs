/*
 * Keeps events in insertion order in a list and also maps each event's hash code to its position
 * in that list, so an event can be fetched or removed by hash without a scan. Every add and remove
 * updates both structures together. Removal shifts later positions down by one to keep the two
 * aligned. A read-only flag, once set, makes Add and both Remove methods throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.Modules
{
    public class BXEventCollection : ICollection, ICollection<BXEvent>, IEnumerable<BXEvent>, IEnumerable
    {
        private List<BXEvent> _events;
        /// <summary>
        /// The key is BXEvent.GetHashCode() and the value is the event's index in _events. Two
        /// events with equal hash codes share one key, and the later one wins.
        /// </summary>
        private Dictionary<int, int> _index;
        private bool _readOnly;

        public BXEventCollection()
        {
            this._events = new List<BXEvent>();
            this._index = new Dictionary<int, int>();
        }

        public void Add(BXEvent item)
        {
            if(item == null)
            {
                throw new ArgumentNullException("val");
            }

            if(_readOnly)
            {
                throw new NotSupportedException();
            }

            _events.Add(item);
            int val = _events.Count - 1;
            try
            {
                // If writing the index throws, the just-appended event is taken back out so the
                // list and index stay consistent before rethrowing.
                _index[item.GetHashCode()] = val;
            }
            catch
            {
                _events.RemoveAt(val);

                throw;
            }
        }

        public void Clear()
        {
            _events.Clear();
            _index.Clear();
        }

        public void Remove(BXEvent val)
        {
            if(this._readOnly)
            {
                throw new NotSupportedException();
            }

            // An event whose hash is not in the index is ignored without error.
            object i = _index.ContainsKey(val.GetHashCode()) ? (object)_index[val.GetHashCode()] : null;
            if(i != null && i is int)
            {
                int index = (int)i;
                if(index < _events.Count)
                {
                    _events.RemoveAt(index);
                    _index.Remove(val.GetHashCode());
                    // Positions above the removed one are collected first and adjusted after the
                    // loop, since the dictionary cannot be changed while it is being enumerated.
                    // Example: with events at 0, 1 and 2, removing position 1 turns the third
                    // event's entry from 2 into 1.
                    List<int> modifiedIndexList = new List<int>();
                    foreach(KeyValuePair<int, int> keyValuePair in _index)
                    {
                        if(keyValuePair.Value > index)
                        {
                            modifiedIndexList.Add(keyValuePair.Key);
                        }
                    }
                    foreach(int key in modifiedIndexList)
                    {
                        _index[key] -= 1;
                    }
                }
            }
        }

        public void SetReadOnly()
        {
            if(!_readOnly)
            {
                // Nothing in this class clears the flag again.
                _readOnly = true;
            }
        }

        public void CopyTo(BXEvent[] array, int arrayIndex)
        {
            _events.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// The argument is an event hash code, not a list position: an event with hash 42 stored at
        /// position 3 is returned by this[42]. An unknown hash or a position past the end gives
        /// null.
        /// </summary>
        public BXEvent this[int val]
        {
            get
            {
                object i = _index.ContainsKey(val) ? (object)_index[val] : null;
                if(i == null || !(i is int))
                {
                    return null;
                }

                int index = (int)i;
                if(index >= _events.Count)
                {
                    return null;
                }

                return _events[index];
            }
        }

        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            return _events.GetEnumerator();
        }
        #endregion

        #region ICollection Members
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)this._events).CopyTo(array, index);
        }

        public int Count
        {
            get
            {
                return this._events.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }
        #endregion

        #region ICollection<BXEvent> Members
        /// <summary>
        /// Searches the list by equality, not through the hash index.
        /// </summary>
        public bool Contains(BXEvent item)
        {
            return this._events.Contains(item);
        }

        public bool IsReadOnly
        {
            get
            {
                return _readOnly;
            }
        }

        bool ICollection<BXEvent>.Remove(BXEvent item)
        {
            if (this._readOnly)
            {
                throw new NotSupportedException();
            }

            // Follows the same steps as the public Remove, but returns true when an event was
            // removed and false when its hash was not found.
            object i = _index.ContainsKey(item.GetHashCode()) ? (object)_index[item.GetHashCode()] : null;
            if (i != null && i is int)
            {
                int index = (int)i;
                if (index < _events.Count)
                {
                    _events.RemoveAt(index);
                    _index.Remove(item.GetHashCode());
                    List<int> modifiedIndexList = new List<int>();
                    foreach (KeyValuePair<int, int> keyValuePair in _index)
                    {
                        if (keyValuePair.Value > index)
                        {
                            modifiedIndexList.Add(keyValuePair.Key);
                        }
                    }
                    foreach (int key in modifiedIndexList)
                    {
                        _index[key] -= 1;
                    }
                    return true; 
                }
            }
            return false;
        }
        #endregion

        #region IEnumerable<BXEvent> Members
        IEnumerator<BXEvent> IEnumerable<BXEvent>.GetEnumerator()
        {
            return _events.GetEnumerator();
        }
        #endregion
    }
}
