using System;
using System.Collections.Generic;

using Nordenex.DataLayer;

namespace Nordenex
{
	/// <summary>
	/// Represents a collection of custom fields.
	/// </summary>
	public sealed class BXCustomFieldCollection : BXEntityCollection<BXCustomField, BXCustomFieldCollection, BXCustomField.Scheme>
	{
		/// <summary>
		/// Indexor property that allows to access an item by its identifier.
		/// </summary>
		/// <param name="key">The unique identifier.</param>
		public BXCustomField this[string key]
		{
			// Linear lookup by Name; the names compared are of the fields, not their numeric ids.
			get
			{
				if (key == null)
					throw new ArgumentNullException("key");

				foreach (BXCustomField entry in this)
				{
					// Names are matched case-insensitively, so "Color" and "COLOR" find the same
					// field; with duplicates the first one wins.
					if (string.Equals(key, entry.Name, StringComparison.InvariantCultureIgnoreCase))
						return entry;
				}

				// Unlike TryGetValue and ContainsKey, a missing name throws here.
				throw new KeyNotFoundException(string.Format("The field '{0}' was not found in collection.", key));
			}
		}

		/// <summary>
		/// Returns a value indicating whether a specified field is in collection.
		/// </summary>
		/// <param name="key">The field Id.</param>
		/// <returns>True, if the specified field is in collection.</returns>
		public bool ContainsKey(string key)
		{
			// A null key simply reports absence instead of throwing, unlike the indexer.
			if (key == null)
				return false;

			foreach (BXCustomField entry in this)
			{
				if (string.Equals(key, entry.Name, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}
			
			return false;
		}

		/// <summary>
		/// Attemps to retrieve a field with the specified Id from collection.
		/// </summary>
		/// <param name="key">The field Id.</param>
		/// <param name="value">Returned value.</param>
		public bool TryGetValue(string key, out BXCustomField value)
		{
			// The out value is null whenever false is returned.
			value = null;

			if (key == null)
				return false;

			foreach (BXCustomField entry in this)
			{
				if (string.Equals(key, entry.Name, StringComparison.InvariantCultureIgnoreCase))
				{
					value = entry;
					return true;
				}
			}

			return false;
		}
	}
}
