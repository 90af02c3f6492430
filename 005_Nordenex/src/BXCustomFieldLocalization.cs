/*
 * Holds one language's texts for a custom field, stored as one row of b_Custom_Field_Localization.
 * The nested Scheme registers the column mappings once, in its static constructor. The entity's
 * properties read and write through GetValue/SetValue under the same keys the scheme registers, so
 * a key changed in one place must change in the other. The text getters return TextEncoder-encoded
 * copies, while the setters store the raw input. FieldId is mapped in the scheme but has no entity
 * property.
 */
namespace Nordenex
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using Nordenex.DataLayer;
	using Nordenex.Services;

	public class BXCustomFieldLocalization : BXLinkedEntity<BXCustomFieldLocalization, BXCustomFieldLocalizationCollection, BXCustomFieldLocalization.Scheme>
	{
		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "CustomFieldLocalization"; }
		}

		#region Fields

		/// <summary>
		/// Read-only on the entity; the language-taking constructor is the only place in this class
		/// that sets it.
		/// </summary>
		public string LanguageId
		{
			get { return GetValue<string>("LanguageId"); }
		}

		public string EditFormLabel
		{
			// The stored value stays raw and only the returned string is encoded; the four text
			// properties below follow the same pattern.
			get { return TextEncoder.Encode(GetValue<string>("EditFormLabel")); }
			set { SetValue("EditFormLabel", value); }
		}

		public string ListColumnLabel
		{
			get { return TextEncoder.Encode(GetValue<string>("ListColumnLabel")); }
			set { SetValue("ListColumnLabel", value); }
		}

		public string ListFilterLabel
		{
			get { return TextEncoder.Encode(GetValue<string>("ListFilterLabel")); }
			set { SetValue("ListFilterLabel", value); }
		}

		public string ErrorMessage
		{
			get { return TextEncoder.Encode(GetValue<string>("ErrorMessage")); }
			set { SetValue("ErrorMessage", value); }
		}

		public string HelpMessage
		{
			get { return TextEncoder.Encode(GetValue<string>("HelpMessage")); }
			set { SetValue("HelpMessage", value); }
		}

		#endregion

		#region Constructors

		public BXCustomFieldLocalization()
		{
		}

		public BXCustomFieldLocalization(string languageId)
			: this()
		{
			// Without this constructor LanguageId stays unset, because the class offers no other
			// way to assign it.
			SetValue("LanguageId", languageId);
		}

		#endregion

		#region BXCustomFieldLocalization Scheme

		public new class Scheme : BXScheme<Scheme>
		{
			#region Constructors

			static Scheme()
			{
				// The second argument is the table alias registered with the table name.
				SetTable("b_Custom_Field_Localization", "ctl");
				// The scheme key FieldId maps to the database column FieldID; every other key
				// matches its column name.
				AddField("FieldId", new BXTableField("FieldID", SqlDbType.Int, false));
				// A fixed two-character, non-nullable code, whereas each text column below is a
				// nullable NVarChar(255).
				AddField("LanguageId", new BXTableField("LanguageId", SqlDbType.Char, 2, false));
				AddField("EditFormLabel", new BXTableField("EditFormLabel", SqlDbType.NVarChar, 255, true));
				AddField("ListColumnLabel", new BXTableField("ListColumnLabel", SqlDbType.NVarChar, 255, true));
				AddField("ListFilterLabel", new BXTableField("ListFilterLabel", SqlDbType.NVarChar, 255, true));
				AddField("ErrorMessage", new BXTableField("ErrorMessage", SqlDbType.NVarChar, 255, true));
				AddField("HelpMessage", new BXTableField("HelpMessage", SqlDbType.NVarChar, 255, true));
			}

			#endregion

			#region Fields

			public BXSchemeFieldBase FieldId
			{
				get { return GetField("FieldId"); }
			}

			public BXSchemeFieldBase LanguageId
			{
				get { return GetField("LanguageId"); }
			}

			public BXSchemeFieldBase EditFormLabel
			{
				get { return GetField("EditFormLabel"); }
			}

			public BXSchemeFieldBase ListColumnLabel
			{
				get { return GetField("ListColumnLabel"); }
			}

			public BXSchemeFieldBase ListFilterLabel
			{
				get { return GetField("ListFilterLabel"); }
			}

			public BXSchemeFieldBase ErrorMessage
			{
				get { return GetField("ErrorMessage"); }
			}

			public BXSchemeFieldBase HelpMessage
			{
				get { return GetField("HelpMessage"); }
			}

			#endregion
		}
		#endregion
	}
}
