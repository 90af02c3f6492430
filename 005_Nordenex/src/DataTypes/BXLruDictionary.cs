/*
 * Keeps a size-bounded dictionary ordered by recent use: a Dictionary maps each key to a Node, and
 * the nodes form a doubly linked list from head, the most recently used, to tail, the least. Reads
 * through the indexer or TryGetValue move the found node to head, and a new key added at the limit
 * reuses the tail node, dropping the oldest entry. A ReaderWriterLock guards both structures, and
 * readers upgrade to a writer lock to relink. A modifications counter lets node walks, which run
 * from head to tail, detect changes. Enumeration of keys, values and pairs, and serialization, all
 * use that walk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// This dictionary implements both IDictionary&lt;Key,Value&gt; interface
	/// and internal structure (IEnumerable&lt;Node&gt;) for a quick access to
	/// underlying double-linked list.
	/// </summary>
	[Serializable]
	public class BXLruDictionary<Key, Value>
			: IDictionary<Key, Value>
			, IEnumerable<BXLruDictionary<Key, Value>.Node>
			, ISerializable
	{
		/// <summary>
		/// Finds a key's node without walking the list, and every write updates it together with
		/// the links.
		/// </summary>
		Dictionary<Key, Node> index = new Dictionary<Key, Node>();
		/// <summary>
		/// Holds this object typed as IEnumerable&lt;Node&gt;, so the nested collections reach the
		/// explicit node enumerator, which is ListNodes.
		/// </summary>
		IEnumerable<Node> nodeEnum;
		int maxItems;
		/// <summary>
		/// Counts the node walks that are open.
		/// </summary>
		int enumerations;
		/// <summary>
		/// Each write raises this counter, and open walks compare it against their starting value.
		/// </summary>
		int modifications;
		/// <summary>
		/// Next links point toward head (newer) and Prev links point toward tail (older).
		/// </summary>
		Node head, tail;
		ReaderWriterLock gate;

		readonly object inc = new object();

		/// <summary>
		/// GetObjectData stores the items newest first, so walking them from the end adds the
		/// oldest first, which becomes tail. For stored [A, B, C], C is added, then B above it, and
		/// then A as head. A duplicate key makes index.Add throw.
		/// </summary>
		protected BXLruDictionary(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			nodeEnum = this;
			maxItems = info.GetInt32("MaxItems");
			IEqualityComparer<Key> eq = (IEqualityComparer<Key>)info.GetValue("Comparer", typeof(IEqualityComparer<Key>));
			KeyValuePair<Key, Value>[] items = (KeyValuePair<Key, Value>[])info.GetValue("Items", typeof(KeyValuePair<Key, Value>[]));
			gate = new ReaderWriterLock();
			index = new Dictionary<Key, Node>(eq);
			for (int i = items.Length-1; i >= 0; i--)
			{
				Node node = new Node(items[i].Key, items[i].Value);
				if (head == null)
				{
					head = node;
					tail = node;
				}
				else
				{
					head.Next = node;
					node.Prev = head;
					head = node;
				}
				index.Add(node.Key, node);
			}
		}

		public BXLruDictionary(int maxItems)
			: this(maxItems, null)
		{
		}

		public BXLruDictionary(int maxItems, IEqualityComparer<Key> comparer)
		{
			nodeEnum = this;
			this.maxItems = maxItems;
			index = new Dictionary<Key, Node>(comparer);
			gate = new ReaderWriterLock();
		}

		/// <summary>
		/// This method will promote node to the top of the linked list.
		/// In a process acquires writers lock from reader state.
		/// </summary>
		private Node BringUpSafeWhileReading(Node node)
		{
			if (node != head)
			{
				Key key = node.Key;
				int seq = gate.WriterSeqNum;
				LockCookie cookie = gate.UpgradeToWriterLock(Timeout.Infinite);
				try
				{
					if (gate.AnyWritersSince(seq) && (!index.TryGetValue(key, out node) || node == head))
						return node;
					modifications++;
					BringUpDangerous(node);
				}
				finally
				{
					gate.DowngradeFromWriterLock(ref cookie);
				}
			}
			return node;
		}

		/// <summary>
		/// Will add/replace item to LRU dictionary.
		/// </summary>
		private void SetSafe(Key key, Value value, bool failIfExists)
		{
			if (key == null) throw new ArgumentNullException("key");
			bool upgraded = gate.IsReaderLockHeld;
			LockCookie cookie = default(LockCookie);
			if (upgraded)
				cookie = gate.UpgradeToWriterLock(Timeout.Infinite);
			else
				gate.AcquireWriterLock(Timeout.Infinite);
			try
			{
				modifications++;
				Node node;
				index.TryGetValue(key, out node);
				if (node != null)
				{
					if (failIfExists)
						throw new ArgumentException(string.Format("The value with key '{0}' is already in dictionary", key));
					node.Key = key;
					node.Value = value;
					if (node != head)
						BringUpDangerous(node);
				}
				else
				{
					// At the limit, the tail node is recycled instead of a new one being
					// allocated. With maxItems 2, A as tail and B as head, setting C drops A,
					// makes B the tail and puts C on top. With maxItems 0 the first insert still
					// creates a node, because tail is null.
					if (index.Count >= maxItems && tail != null)
					{
						index.Remove(tail.Key);
						node = tail;
						node.Key = key;
						node.Value = value;
						// Relinking is skipped when the tail is also head, as with maxItems 1; that
						// node is already on top.
						if (tail != head)
						{
							tail = tail.Next;
							tail.Prev = null;
							head.Next = node;
							node.Prev = head;
							node.Next = null;
							head = node;
						}
						index.Add(key, node);
					}
					else
					{
						node = new Node(key, value);
						if (head == null)
						{
							head = node;
							tail = node;
						}
						else
						{
							head.Next = node;
							node.Prev = head;
							head = node;
						}
						index.Add(key, node);
					}
				}
			}
			finally
			{
				if (upgraded)
					gate.DowngradeFromWriterLock(ref cookie);
				else
					gate.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// This method will promote node to the top of the linked list.
		/// </summary>
		private void BringUpDangerous(Node node)
		{
			// Is tail
			if (node == tail)
			{
				tail = node.Next;
				tail.Prev = null;
			}
			else
			{
				// Is in the middle (at least).
				node.Prev.Next = node.Next;
				node.Next.Prev = node.Prev;
			}
			head.Next = node;
			node.Prev = head;
			node.Next = null;
			head = node;
		}

		/// <summary>
		/// LISP-like generator of nodes. Allows to enumerate internal linked list.
		/// </summary>
		IEnumerator<Node> ListNodes()
		{
			gate.AcquireReaderLock(Timeout.Infinite);
			// When no walk is open, the counter is reset to zero under inc, and the check is
			// repeated inside the lock.
			if (enumerations == 0)
			{
				lock (inc)
				{
					if (enumerations == 0)
						modifications = 0;
					enumerations++;
				}
			}
			else
				Interlocked.Increment(ref enumerations);
			int startModifications = modifications;
			try
			{
				for (Node n = head; n != null; n = n.Prev)
				{
					yield return n;
					// Other threads cannot write while this reader lock is held, so a change seen
					// here comes from this thread inside the loop, such as an indexer read that
					// moves a node up.
					if (modifications > startModifications)
						throw new InvalidOperationException("Dictionary was modified while enumerating");
				}
			}
			finally
			{
				Interlocked.Decrement(ref enumerations);
				gate.ReleaseReaderLock();
			}
		}

		public void Add(Key key, Value value)
		{
			SetSafe(key, value, true);
		}

		public bool Remove(Key key)
		{
			gate.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Node node;
				if (!index.TryGetValue(key, out node))
					return false;
				int seq = gate.WriterSeqNum;
				LockCookie cookie = gate.UpgradeToWriterLock(Timeout.Infinite);
				try
				{
					// Another writer may have run during the upgrade, so the node is looked up again.
					if (gate.AnyWritersSince(seq) && !index.TryGetValue(key, out node))
						return false;
					modifications++;
					index.Remove(key);
					Node prev = node.Prev;
					Node next = node.Next;
					// Joins the neighbours around the node. Head or tail moves to the adjacent
					// node when the removed node was an end, and both become null when it was the
					// only node.
					if (prev != null)
						prev.Next = next;
					if (next != null)
						next.Prev = prev;
					if (node == tail)
						tail = next;
					if (node == head)
						head = prev;
					node.Next = null;
					node.Prev = null;
					return true;
				}
				finally
				{
					gate.DowngradeFromWriterLock(ref cookie);
				}
			}
			finally
			{
				gate.ReleaseReaderLock();
			}
		}

		public bool ContainsKey(Key key)
		{
			gate.AcquireReaderLock(Timeout.Infinite);
			try
			{
				return index.ContainsKey(key);
			}
			finally
			{
				gate.ReleaseReaderLock();
			}
		}

		public Value this[Key key]
		{
			get
			{
				// A missing key makes the inner Dictionary throw KeyNotFoundException. The value
				// is read before the node is promoted to newest.
				gate.AcquireReaderLock(Timeout.Infinite);
				try
				{
					Node node = index[key];
					Value value = node.Value;
					BringUpSafeWhileReading(node);
					return value;
				}
				finally
				{
					gate.ReleaseReaderLock();
				}
			}
			set { SetSafe(key, value, false); }
		}

		public bool TryGetValue(Key key, out Value value)
		{
			gate.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Node node;
				if (!index.TryGetValue(key, out node))
				{
					value = default(Value);
					return false;
				}
				value = node.Value;
				BringUpSafeWhileReading(node);
				return true;
			}
			finally
			{
				gate.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Clears the links of every node, not only head and tail, so no detached node keeps
		/// references into the list.
		/// </summary>
		public void Clear()
		{
			gate.AcquireWriterLock(Timeout.Infinite);
			try
			{
				modifications++;
				for (Node n = head, next; n != null; n = next)
				{
					next = n.Next;
					n.Next = null;
					n.Prev = null;
				}
				head = null;
				tail = null;
				index.Clear();
			}
			finally
			{
				gate.ReleaseWriterLock();
			}
		}

		public int Count { get { return index.Count; } }

		class Node
		{
			public Key Key;
			public Value Value;
			public Node Next;
			public Node Prev;
			
			public Node(Key key, Value val)
			{
				Key = key;
				Value = val;
			}
		}

		/// <summary>
		/// The view is created on first use and then reused. It reads through to this dictionary
		/// instead of copying the keys.
		/// </summary>
		ICollection<Key> IDictionary<Key, Value>.Keys
		{
			get
			{
				return keys ?? (keys = new KeyCollection(this));
			}
		}
		KeyCollection keys;

		ICollection<Value> IDictionary<Key, Value>.Values
		{
			get
			{
				return values ?? (values = new ValueCollection(this));
			}
		}
		ValueCollection values;

		/// <summary>
		/// Wrapper class for dictionary keys. This allows to make a lazy collection of keys.
		/// Also, it allows to support "contains" methods for keys - this is really fast
		/// operation in terms of complexity.
		/// </summary>
		class KeyCollection : ICollection<Key>
		{
			BXLruDictionary<Key, Value> owner;

			public KeyCollection(BXLruDictionary<Key, Value> owner)
			{
				this.owner = owner;
			}

			#region ICollection<Key> Members

			public void Add(Key item)
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			public void Clear()
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			public bool Contains(Key item)
			{
				return owner.ContainsKey(item);
			}

			/// <summary>
			/// Writes the keys newest first, starting at arrayIndex.
			/// </summary>
			public void CopyTo(Key[] array, int arrayIndex)
			{
				foreach (Node n in owner.nodeEnum)
					array[arrayIndex++] = n.Key;
			}

			public int Count
			{
				get { return owner.Count; }
			}

			public bool IsReadOnly
			{
				get { return true; }
			}

			public bool Remove(Key item)
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			#endregion

			#region IEnumerable<Key> Members

			public IEnumerator<Key> GetEnumerator()
			{
				foreach (Node n in owner.nodeEnum)
					yield return n.Key;
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion
		}

		/// <summary>
		/// Wrapper class for dictionary values. This allows to make a lazy collection of values.
		/// Also, it allows to support "contains" methods for values - this is an O(n) operation,
		/// so, handle with care.
		/// </summary>
		class ValueCollection : ICollection<Value>
		{
			BXLruDictionary<Key, Value> owner;

			public ValueCollection(BXLruDictionary<Key, Value> owner)
			{
				this.owner = owner;
			}

			#region ICollection<Value> Members

			public void Add(Value item)
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			public void Clear()
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			/// <summary>
			/// Walks every node and compares with the default comparer, stopping at the first
			/// match.
			/// </summary>
			public bool Contains(Value item)
			{
				EqualityComparer<Value> comparer = EqualityComparer<Value>.Default;
				foreach (Node n in owner.nodeEnum)
					if (comparer.Equals(n.Value, item))
						return true;
				return false;
			}

			public void CopyTo(Value[] array, int arrayIndex)
			{
				foreach (Node n in owner.nodeEnum)
					array[arrayIndex++] = n.Value;
			}

			public int Count
			{
				get { return owner.Count; }
			}

			public bool IsReadOnly
			{
				get { return true; }
			}

			public bool Remove(Value item)
			{
				throw new NotSupportedException("The method or operation is not supported.");
			}

			#endregion

			#region IEnumerable<Value> Members

			public IEnumerator<Value> GetEnumerator()
			{
				foreach (Node n in owner.nodeEnum)
					yield return n.Value;
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			#endregion
		}

		#region ICollection<KeyValuePair<Key, Value>> Members

		void ICollection<KeyValuePair<Key, Value>>.Add(KeyValuePair<Key, Value> item)
		{
			Add(item.Key, item.Value);
		}

		/// <summary>
		/// Matches only when the key is present and its value is equal by the default comparer.
		/// Unlike TryGetValue, it leaves the order unchanged.
		/// </summary>
		bool ICollection<KeyValuePair<Key, Value>>.Contains(KeyValuePair<Key, Value> item)
		{
			gate.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Node node;
				return index.TryGetValue(item.Key, out node)
					&& EqualityComparer<Value>.Default.Equals(node.Value, item.Value);
			}
			finally
			{
				gate.ReleaseReaderLock();
			}
		}

		void ICollection<KeyValuePair<Key, Value>>.CopyTo(KeyValuePair<Key, Value>[] array, int arrayIndex)
		{
			foreach (Node n in nodeEnum)
				array[arrayIndex++] = new KeyValuePair<Key, Value>(n.Key, n.Value);
		}

		bool ICollection<KeyValuePair<Key, Value>>.IsReadOnly
		{
			get { return false; }
		}

		bool ICollection<KeyValuePair<Key, Value>>.Remove(KeyValuePair<Key, Value> item)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion

		#region IEnumerable<KeyValuePair<Key, Value>> Members

		/// <summary>
		/// Writing to the dictionary inside this loop makes ListNodes throw
		/// InvalidOperationException on the next step.
		/// </summary>
		public IEnumerator<KeyValuePair<Key, Value>> GetEnumerator()
		{
			foreach (Node n in nodeEnum)
				yield return new KeyValuePair<Key, Value>(n.Key, n.Value);
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IEnumerable<Node> Members

		IEnumerator<Node> IEnumerable<Node>.GetEnumerator()
		{
			return ListNodes();
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Stores the limit, the key comparer and the entries newest first. Listing the entries
		/// takes a second reader lock on the same thread, inside the lock taken here.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			gate.AcquireReaderLock(Timeout.Infinite);
			try
			{
				info.AddValue("MaxItems", maxItems);
				info.AddValue("Comparer", index.Comparer, typeof(IEqualityComparer<Key>));
				info.AddValue("Items", new List<KeyValuePair<Key, Value>>(this).ToArray(), typeof(KeyValuePair<Key, Value>[]));
			}
			finally
			{
				gate.ReleaseReaderLock();
			}
		}

		#endregion
	}
}
