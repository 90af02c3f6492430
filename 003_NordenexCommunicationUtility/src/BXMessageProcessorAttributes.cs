/*
 * Attribute dictionary with a stack of states, so a nested step can change attributes and later
 * roll them back. Override pushes a state sharing the current dictionary and returns its key, and
 * writes there go to a copy. Restore(key) returns to that state keeping its changes, Cancel(key)
 * returns below it discarding them; both drop newer states and unlock. Lock makes writes throw
 * until then.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	public class BXMessageProcessorAttributes : IDictionary<object, object>
	{
		/// <summary>
		/// The last entry mirrors cur.
		/// </summary>
		private List<State> states;
		/// <summary>
		/// State is a struct, so changes to cur's fields must be written back into the list, as
		/// Allocate, Lock, Restore and Cancel do.
		/// </summary>
		private State cur;

		/// <summary>
		/// The root state owns its dictionary and has a null Key, so Restore and Cancel can never
		/// select it.
		/// </summary>
		public BXMessageProcessorAttributes()
		{
			states = new List<State>();
			cur = new State();
			cur.Allocated = true;
			cur.Storage = new Dictionary<object, object>();
			states.Add(cur);
		}

		/// <summary>
		/// A state that does not own its dictionary gets a copy of the shared contents before a
		/// write, so the states below keep their values.
		/// </summary>
		private void Allocate()
		{
			if (cur.Allocated)
				return;
			cur.Storage = new Dictionary<object, object>(cur.Storage);
			states[states.Count - 1] = cur;
		}

		/// <summary>
		/// Example: attrs["a"]=1; k=Override(); attrs["a"]=2 changes only a copy; Cancel(k) makes
		/// "a" read 1 again, while Restore(k) keeps 2.
		/// </summary>
		public object Override()
		{
			Dictionary<object, object> storage = cur.Storage;
			cur = new State();
			cur.Storage = storage;
			cur.Key = new object();
			states.Add(cur);
			return cur.Key;
		}

		/// <summary>
		/// Searches from the newest state, comparing keys by reference, makes that state current
		/// and unlocked, and removes every state after it; an unknown key throws
		/// KeyNotFoundException.
		/// </summary>
		public void Restore(object key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			int index = -1;
			for (int i = states.Count - 1; i >= 0; i--)
			{
				if (states[i].Key == key)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				throw new KeyNotFoundException("State with provided key is not found");
			cur = states[index];
			cur.Locked = false;
			states[index] = cur;
			index++;
			if (index < states.Count)
				states.RemoveRange(index, states.Count - index);
		}

		/// <summary>
		/// Like Restore, but the state just below the keyed one becomes current and the keyed state
		/// is removed as well.
		/// </summary>
		public void Cancel(object key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			int index = -1;
			for (int i = states.Count - 1; i >= 0; i--)
			{
				if (states[i].Key == key)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				throw new KeyNotFoundException("State with provided key is not found");
			index--;
			cur = states[index];
			cur.Locked = false;
			states[index] = cur;
			index++;
			states.RemoveRange(index, states.Count - index);
		}

		/// <summary>
		/// Locks only the current state; a later Override starts unlocked.
		/// </summary>
		public void Lock()
		{
			cur.Locked = true;
			states[states.Count - 1] = cur;
		}

		public void Add(object key, object value)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			cur.Storage.Add(key, value);
		}

		public bool ContainsKey(object key)
		{
			return cur.Storage.ContainsKey(key);
		}

		public ICollection<object> Keys
		{
			get { return cur.Storage.Keys; }
		}

		public bool Remove(object key)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			return cur.Storage.Remove(key);
		}

		public bool TryGetValue(object key, out object value)
		{
			return (cur.Storage.TryGetValue(key, out value));
		}

		public ICollection<object> Values
		{
			get { return cur.Storage.Values; }
		}

		public object this[object key]
		{
			get
			{
				return cur.Storage[key];
			}
			set
			{
				if (cur.Locked)
					throw new InvalidOperationException("Collection is locked");
				Allocate();
				cur.Storage[key] = value;
			}
		}

		void ICollection<KeyValuePair<object, object>>.Add(KeyValuePair<object, object> item)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			cur.Storage.Add(item.Key, item.Value);
		}

		public void Clear()
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			cur.Storage.Clear();
		}

		bool ICollection<KeyValuePair<object, object>>.Contains(KeyValuePair<object, object> item)
		{
			return ((ICollection<KeyValuePair<object, object>>)cur.Storage).Contains(item);
		}

		void ICollection<KeyValuePair<object, object>>.CopyTo(KeyValuePair<object, object>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<object, object>>)cur.Storage).CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return cur.Storage.Count; }
		}

		bool ICollection<KeyValuePair<object, object>>.IsReadOnly
		{
			get { return (cur.Locked) || (((ICollection<KeyValuePair<object, object>>)cur.Storage).IsReadOnly); }
		}

		bool ICollection<KeyValuePair<object, object>>.Remove(KeyValuePair<object, object> item)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			return ((ICollection<KeyValuePair<object, object>>)cur.Storage).Remove(item);
		}

		public IEnumerator<KeyValuePair<object, object>> GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<object, object>>)cur.Storage).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)cur.Storage).GetEnumerator();
		}

		private struct State
		{
			public bool Allocated;
			public object Key;
			public Dictionary<object, object> Storage;
			public bool Locked;
		}
	}
}
