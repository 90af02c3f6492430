using System;
using System.Collections.Generic;
using Nordenex.Services;
using System.Runtime.Serialization;
using System.Collections;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// Flexible collection of serializable parameters
	/// </summary>
	/// <typeparam name="T">T is constraint to map to the dictionaries string constraint</typeparam>
	public class BXParamsBag<T> : Dictionary<string, T>
	{

		#region | Сonstructors |

		/// <summary>
		/// Constructs an instance of BXParamsBag
		/// </summary>
		public BXParamsBag() : base(new BXInvariantComparer())
		{
			
		}
		/// <summary>
		/// Constructs an instance of BXParamsBag from serialized string. 
		/// If deserilization fail empty bag will be created
		/// </summary>
		/// <param name="input">Serialized parameters bag</param>
		public BXParamsBag(string input) : this()
		{
			// A null or empty input leaves the bag empty, because the comparer is already set by
			// the chained constructor.
			if (string.IsNullOrEmpty(input))
				return;

			IDictionary deserialized = null;
			// Any deserialization failure is swallowed, so a malformed string gives an empty bag
			// rather than an exception.
			try
			{
				deserialized = (IDictionary)BXSerializer.Deserialize(input);
			}
			catch
			{
				//ignored
			}

			if (deserialized != null)
			{
				// Clear has nothing to remove in a new bag; the entries always come from the
				// deserialized dictionary alone.
				Clear();
				// Keys must be strings and values castable to T, otherwise the cast throws, since
				// this loop is outside the try.
				foreach (DictionaryEntry de in deserialized)
					Add((string)de.Key, (T)de.Value);
			}

		}
		/// <summary>
		/// Constructs an instance of BXParamsBag from the specified dictionary
		/// </summary>
		/// <param name="source">Source dictionary</param>
		public BXParamsBag(IDictionary<string, T> source) : base(source, new BXInvariantComparer())
		{
			
		}

		#endregion


		#region | Getters |

		/// <summary>
		/// Returns the value by key. 
		/// If value doesn't exists returns null.
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <returns>Value from from the bag or if does not exist - null </returns>
		public T Get(string key) { return Get(key, default(T)); }
        /// <summary>
        /// Returns the value by key. 
        /// If value doesn't exists returns the defaultValue.
        /// </summary>
        /// <param name="key">Key of value</param>
        /// <param name="defaultValue">Default Value If value doesn't exists</param>
        /// <returns>Value from from the bag or if does not exist - defaultValue</returns>
        public T Get(string key, T defaultValue) {
			// The comparer makes the lookup case-insensitive, so "Name" and "NAME" find the same
			// entry.
			return ContainsKey(key) ? this[key] : defaultValue;
		}


	    public R Get<R>(string key){
	       return Get(key, default(R));
	    }

	    /// <summary>
	    /// Converts the stored value to R, returning defaultValue when the key is absent.
	    /// </summary>
	    public R Get<R>(string key, R defaultValue){
	        if (!ContainsKey(key)) return defaultValue;

            T find = this[key];

            // A value already of type R is returned unchanged, before any conversion.
            if (find is R) return (R)((object)find);

            Type t = typeof (R);

            // bool, int and string go through the typed getters, so "Y"/"N" and unreadable values
            // get their fallbacks. Convert.ToBoolean on defaultValue can itself throw for a
            // non-convertible R.
            if (t == typeof(bool)) 
                return (R) ((object) GetBool(key, Convert.ToBoolean(defaultValue)));
            
            if (t == typeof(int)) 
                return (R)((object)GetInt(key, Convert.ToInt32(defaultValue)));
            
	        if (t == typeof(string)) 
                return (R)((object)GetString(key, Convert.ToString(defaultValue)));
             

	        // Any other type uses Convert.ChangeType, and a failed conversion falls through to the
	        // default instead of throwing.
	        try {
	            return (R)Convert.ChangeType(find, typeof (R));
	        } catch {
	        }

	       
	        // string is handled above, so this branch is only reached for R == string when that
	        // path did not return.
	        if (typeof (R) == typeof (string) && defaultValue == null)
	            return (R) Convert.ChangeType(string.Empty, typeof (R));
            
	        return defaultValue;
	    }
        /// <summary>
        /// Converts value by key to boolean. If value can not be converted - default value - false is returned
        /// </summary>
        /// <param name="key">Key of value</param>
        /// <returns>Value from from the bag or if does not exist - false</returns>
        public bool GetBool(string key)
		{
			return GetBool(key, false);
		}
		/// <summary>
		/// Converts value by key to boolean. If value can not be converted - defaultValue is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <param name="defaultValue">Default Value If value doesn't exists</param>
		/// <returns>Value from from the bag or if does not exist - defaultValue </returns>
		public bool GetBool(string key, bool defaultValue)
		{
			T v;

			// Missing keys and null values both return defaultValue.
			if ( !TryGetValue(key, out v) ) return defaultValue;

			if (v == null) return defaultValue;

			try {
				// Convert.ToBoolean accepts bool, numbers and the strings "True"/"False" in any
				// letter case; other text throws and falls to the checks below.
				return Convert.ToBoolean(v);
			} 
			catch {
				string val = v.ToString();
				// "Y" and "N" are matched case-insensitively, so "y" gives true and "n" gives
				// false; anything else returns defaultValue.
				if (string.Equals(val, "Y", StringComparison.OrdinalIgnoreCase)) return true;
				if (string.Equals(val, "N", StringComparison.OrdinalIgnoreCase)) return false;
				return defaultValue;
			}

				
		}
		/// <summary>
		/// Converts value by key to integer. If value can not be converted - 0 is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <returns>Value from from the bag or if does not exist - 0</returns>
		public int GetInt(string key)
		{
			return GetInt(key, 0);
		}
		/// <summary>
		/// Converts value by key to integer. If value can not be converted - defaultValue is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <param name="defaultValue">Default Value If value doesn't exists</param>
		/// <returns>Value from from the bag or if does not exist - defaultValue </returns>
		public int GetInt(string key, int defaultValue)
		{
		    T v;

			if ( !TryGetValue(key, out v) ) return defaultValue;

			if (v == null) return defaultValue;
			
			try {
				// Convert.ToInt32 throws on unreadable text and on values outside the int range,
				// for example "3000000000"; both return defaultValue.
				return Convert.ToInt32(v);
			} 
			catch  {
					return defaultValue;
			}

		}
		/// <summary>
		/// Converts value by key to long. If value can not be converted - 0 is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <returns>Value from from the bag or if does not exist - 0</returns>
		public long GetLong(string key) {  return GetLong(key, 0);}
		/// <summary>
		/// Converts value by key to long. If value can not be converted - defaultValue is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <param name="defaultValue">Default Value If value doesn't exists</param>
		/// <returns>Value from from the bag or if does not exist - defaultValue </returns>
		public long GetLong(string key, long defaultValue)
		{
			T v;

			if ( !TryGetValue(key, out v) ) return defaultValue;

			if (v == null) return defaultValue;
			
			try {
				// Text and values outside the long range return defaultValue rather than throwing.
				return Convert.ToInt64(v);
			} 
			catch  {
				return defaultValue;
			}
		}
		/// <summary>
		/// Converts value by key to double. If value can not be converted - 0 is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <returns>Value from from the bag or if does not exist - 0</returns>
		public double GetDouble(string key) { return GetDouble(key, 0); }
		/// <summary>
		/// Converts value by key to double. If value can not be converted - defaultValue is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <param name="defaultValue">Default Value If value doesn't exists</param>
		/// <returns>Value from from the bag or if does not exist - defaultValue </returns>
		public double GetDouble(string key, double defaultValue)
		{
			T v;


			if ( !TryGetValue(key, out v) ) return defaultValue;

			if (v == null) return defaultValue;
			
			try {
				return Convert.ToDouble(v);
			} 
			catch {
				return defaultValue;
			}
		}
		/// <summary>
		/// Converts value by key to string. If value doesn't exists - null is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <returns>Value from from the bag or if does not exist - null</returns>
		public string GetString( string key ) { return GetString(key, null); }
		/// <summary>
		/// Converts value by key to string. If value doesn't exists - defaultValue is returned
		/// </summary>
		/// <param name="key">Key of value</param>
		/// <param name="defaultValue">Default Value If value doesn't exists</param>
		/// <returns>Value from from the bag or if does not exist - defaultValue</returns>
		public string GetString( string key, string defaultValue )
		{
			T v;

			if ( !TryGetValue(key, out v) ) return defaultValue;

			if (v == null) return defaultValue;

			// Non-string values are turned into text with their own ToString.
			return v.ToString();
		}

		#endregion
		
		#region | Serizalization/Deserialization and ToString override |
		/// <summary>
		/// Returns serialized value of this object
		/// </summary>
		/// <returns>Serialized value of this object</returns>
		public override string ToString()
		{
			// The bag's text form is the serializer's output; the constructor taking a string and
			// FromString read it back.
			return BXSerializer.Serialize(this);
		}
		/// <summary>
		/// Returns deserialized bag
		/// </summary>
		/// <param name="serialized">Serialized string</param>
		/// <returns>An instance of BXParamsBag</returns>
		public static BXParamsBag<T> FromString(string serialized)
		{
			object o;
			try
			{
				// Unlike the string constructor, failures here are rethrown as
				// SerializationException.
				o = BXSerializer.Deserialize(serialized);
			}
			catch (Exception ex)
			{

				throw new SerializationException("Error during deserialization of BXParamsBag", ex);
			}

			// The cast throws InvalidCastException when the deserialized object is not a
			// BXParamsBag<T>.
			return (BXParamsBag<T>)o;
		}
		#endregion

		/// <summary>
		/// For backward compatibilty with old BXParamsBag<string>
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="value">Value</param>
		public void Add(string key, T value)
		{
			// Assigning through the indexer replaces an existing key instead of throwing on a
			// duplicate as Dictionary.Add would.
			this[key] = value;
		}
		#region | Conditional converting functions |

		/// <summary>
		/// Returns list created by converting items in current bag with the specified <see cref="BXParamsBag{T}.ItemConverter{R}" />
		/// </summary>
		/// <typeparam name="R">Target list item type</typeparam>
		/// <param name="converter">Converting delegate</param>
		/// <returns>List of converted items</returns>
		public List<R> ToList<R>(ItemConverter<R> converter)
		{
			List<R> result = new List<R>();

			foreach (KeyValuePair<string, T> kvp in this)
			{
				result.Add(converter(kvp.Key, kvp.Value));
			}

			return result;
		}

		/// <summary>
		/// Creates a <see cref="BXParamsBag{T}" /> by converting key-value pairs of current bag into another bag with 
		/// the specified <see cref="BXParamsBag{T}.ItemConverter{R}" />
		/// </summary>
		/// <typeparam name="R">Target list item type</typeparam>
		/// <param name="converter">Converting delegate</param>
		/// <returns>Filtered collection of values</returns>
		public BXParamsBag<R> ToParamsBag<R>(ItemConverter<KeyValuePair<string, R>> converter)
		{
			BXParamsBag<R> result = new BXParamsBag<R>();

			foreach (KeyValuePair<string, T> kvp in this)
			{
				// The converter may change keys; a converted key equal to an earlier one, ignoring
				// case, overwrites it.
				KeyValuePair<string, R> convertedItem = converter(kvp.Key, kvp.Value);
				result.Add(convertedItem.Key, convertedItem.Value);
			}

			return result;
		}

		/// <summary>
		/// Creates a <see cref="BXParamsBag{T}" /> by converting values of current bag into another bag with 
		/// the specified <see cref="BXParamsBag{T}.ItemConverter{R}" />
		/// </summary>
		/// <typeparam name="R">Target list item type</typeparam>
		/// <param name="converter">Converting delegate</param>
		/// <returns>Filtered collection of values</returns>
		public BXParamsBag<R> ToParamsBag<R>(ItemConverter<R> converter)
		{
			BXParamsBag<R> result = new BXParamsBag<R>();

			foreach (KeyValuePair<string, T> kvp in this)
			{
				R convertedItem = converter(kvp.Key, kvp.Value);
				result.Add(kvp.Key, convertedItem);
			}

			return result;
		}

		/// <summary>
		/// Deletes all the key/value pairs from the bag and adds all the key-value pairs from the source collection.
		/// </summary>
		/// <param name="source">Source collection</param>
		public void Assign(IDictionary<string, T> source)
		{
			// The bag is emptied first, so a null source leaves it empty.
			Clear();
			if (source == null)
				return;

			foreach (KeyValuePair<string, T> kvp in source)
				Add(kvp.Key, kvp.Value);
		}

		/// <summary>
		/// Provides called delegate with a chance to return transformed list item of required type.
		/// </summary>
		/// <typeparam name="R">Required target type of transformed list</typeparam>
		/// <param name="key">Key</param>
		/// <param name="value">Original item to process for transformation</param>
		/// <returns>Required entity</returns>
		public delegate R ItemConverter<R>(string key, T value);

		#endregion

	}



}
