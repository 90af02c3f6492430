using System;

using Nordenex.DataLayer;

namespace Nordenex
{
	/// <summary>
	/// Represents a collection of custom field localizations.
	/// </summary>
	public sealed class BXCustomFieldLocalizationCollection : BXEntityCollection<BXCustomFieldLocalization, BXCustomFieldLocalizationCollection, BXCustomFieldLocalization.Scheme>
	{
		/// <summary>
		/// Indexor that allows to access collection entries by key.
		/// </summary>
		public BXCustomFieldLocalization this[string languageId]
		{
			get
			{
				// Language ids are compared ordinally ignoring case; a missing language yields
				// whatever Find returns when nothing matches rather than an exception.
				return Find(delegate(BXCustomFieldLocalization input)
				{
					return string.Equals(input.LanguageId, languageId, StringComparison.OrdinalIgnoreCase);
				});
			}
			set
			{
				// Removes every existing entry for the language first, so at most one localization
				// per language remains; assigning null only removes.
				RemoveAll(delegate(BXCustomFieldLocalization input)
				{
					return string.Equals(input.LanguageId, languageId, StringComparison.OrdinalIgnoreCase);
				});

				if (value != null)
				{
					// The language id of the assigned value is overwritten with the key, keeping
					// the key and the entry consistent.
					value.SetValue("LanguageId", languageId);
					this.Add(value);
				}
			}
		}
	}
}
