namespace Nordenex.Modules
{
	using System;

	/// <summary>
	/// Represents the event listener cache entry.
	/// </summary>
	public class BXEventListenerCacheEntry : IComparable<BXEventListenerCacheEntry>
	{
		// Properties
		string _key;
		/// <summary>
		/// The key must be non-null: CompareTo and the cache's lookups call members on it directly.
		/// </summary>
		IBXMessageReceiver _value;
		Type _valueType;
		string note;

		/// <summary>
		/// Gets the note.
		/// </summary>
		/// <value>The note.</value>
		internal string Note
		{
			get { return note; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXEventListenerCacheEntry"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="listener">The listener.</param>
		public BXEventListenerCacheEntry(string key, IBXMessageReceiver listener)
		{
			Key = key;
			Value = listener;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXEventListenerCacheEntry"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="listener">The listener.</param>
		/// <param name="note">The note.</param>
		public BXEventListenerCacheEntry(string key, IBXMessageReceiver listener, string note)
			: this(key, listener)
		{
			this.note = note;
		}

		/// <summary>
		/// Gets the type of the cached.
		/// </summary>
		/// <value>The type of the cached.</value>
		public Type CachedType
		{
			get { return _valueType; }
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public IBXMessageReceiver Value
		{
			get { return _value; }
			set
			{
				_value = value;
				if (_value != null)
				{
					try
					{
						// The type is captured when the listener is set so filters can read its
						// full name later. Setting a null listener keeps the previous type.
						_valueType = _value.GetType();
					}
					catch
					{
						_valueType = null;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		/// <summary>
		/// Compares this instance to the other EventListenerCacheEntry.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		protected virtual int CompareTo(BXEventListenerCacheEntry other)
		{
			// Ordering is: keys equal ignoring case first, then shorter keys before longer, then
			// case-insensitive text. FindEventHandlers depends on shorter keys sorting first so it
			// can stop early.
			if (Key.Equals(other.Key, StringComparison.OrdinalIgnoreCase))
				return 0;
			if (Key.Length > other.Key.Length ||
				Key.Length < other.Key.Length)
				return Key.Length - other.Key.Length;
			return string.Compare(Key, other.Key, true);
		}

		#region IComparable<BXEventListenerCacheEntry> Members

		/// <summary>
		/// The explicit implementation sends List.Sort through the virtual method, so subclasses
		/// can change the ordering.
		/// </summary>
		int IComparable<BXEventListenerCacheEntry>.CompareTo(BXEventListenerCacheEntry other)
		{
			return CompareTo(other);
		}
		#endregion
	}
}
