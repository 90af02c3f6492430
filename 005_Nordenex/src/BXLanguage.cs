/*
 * Maps one row of table b_Language to typed properties through the GetValue/SetValue store of
 * BXEntity, and the nested Scheme describes that table's columns. When a language is saved with
 * Default set, the create and update hooks run two UPDATE statements inside the save transaction,
 * so this ID ends up as the only row with Default = 1. After any successful create, update or
 * delete, BXLoc.RefreshLoc is called. GetCultureInfo turns the Culture text into a cached
 * CultureInfo and falls back to en-US.
 */
using System;
using System.Data;
using System.Globalization;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
	public class BXLanguage : BXEntity<BXLanguage, BXLanguageCollection, BXLanguage.Scheme>
	{
		/// <summary>
		/// Cache for GetCultureInfo. It is rebuilt only when the Culture value differs from its
		/// Name, ignoring case.
		/// </summary>
		private CultureInfo cultureInfo;

		#region Implementation of BXEntity
		public override string ModuleId
		{
			get { return "main"; }
		}

		public override string EntityId
		{
			get { return "Language"; }
		}
		#endregion Implementation of BXEntity
		
		public string Id
		{
			// The setter stores the raw value, but the getter returns it through
			// TextEncoder.Encode, so reading Id back may not give the exact string that was set.
			get { return TextEncoder.Encode(GetValue<string>("ID")); }
			set { SetValue("ID", value); }
		}

		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		public bool Default
		{
			get { return GetValue<bool>("Default"); }
			set { SetValue("Default", value); }
		}

		public bool Active
		{
			get { return GetValue<bool>("Active"); }
			set { SetValue("Active", value); }
		}

		public string Name
		{
			// Works like Id: encoded on read and raw on write. Culture below is returned without
			// encoding.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		public string Culture
		{
			get { return GetValue<string>("Culture"); }
			set { SetValue("Culture", value); }
		}

		/// <summary>
		/// Получает информацию о языковой культуре
		/// </summary>
		public CultureInfo GetCultureInfo()
		{
			string cultureName = Culture;
			
			// Example: when Culture changes from "ru-RU" to "en-GB", the cached Name no longer
			// matches and a new instance is built. "EN-GB" against a cached "en-GB" counts as a
			// match and reuses the cache.
			if (cultureInfo == null 
			    || !String.Equals(cultureInfo.Name, cultureName, StringComparison.OrdinalIgnoreCase))
			{				
				try
				{
					// A null Culture becomes en-US. A name the runtime does not recognize throws
					// an ArgumentException-derived error, which is caught below and also ends in
					// en-US.
					cultureInfo = new CultureInfo(cultureName ?? "en-US");
				}
				catch (ArgumentException)
				{
					cultureInfo = new CultureInfo("en-US");
				}
			}

			return cultureInfo;
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Uses table b_Language with alias "lng". Each AddField below ties an entity key
				// used by GetValue/SetValue to a column name and SQL type.
				SetTable("b_Language", "lng");
				AddField("ID", new BXTableField("ID", SqlDbType.Char, 2, false, true, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false));
				// The column name is bracketed because DEFAULT is a reserved word in T-SQL. The
				// command text in the save hooks brackets it the same way.
				AddField("Default", new BXTableField("[Default]", SqlDbType.Bit, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 50, false));
				AddField("Culture", new BXTableField("Culture", SqlDbType.VarChar, 50, false));
			}

			public BXSchemeFieldBase ID
			{
				get { return GetField("ID"); }
			}
			public BXSchemeFieldBase Sort
			{
				get { return GetField("Sort"); }
			}
			public BXSchemeFieldBase Default
			{
				get { return GetField("Default"); }
			}
			public BXSchemeFieldBase Active
			{
				get { return GetField("Active"); }
			}
			public BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}
			public BXSchemeFieldBase Culture
			{
				get { return GetField("Culture"); }
			}
		}

		public BXLanguage() {}

		public BXLanguage(string languageId)
		{
			Id = languageId;
		}

		public BXLanguage(
			string languageId, int sort, bool defaultLanguage, bool active, string name, string culture)
		{
			Id = languageId;
			Sort = sort;
			Default = defaultLanguage;
			Active = active;
			Name = name;
			Culture = culture;
		}
		
		public BXLanguage(IBXTextEncoder textEncoder) : base(textEncoder) {}
		
		public BXLanguage(string languageId, IBXTextEncoder textEncoder) : base(textEncoder)
		{
			Id = languageId;
		}	
		
		public BXLanguage(
			string languageId, int sort, bool defaultLanguage, bool active, string name, string culture,
			IBXTextEncoder textEncoder): base(textEncoder)
		{
			Id = languageId;
			Sort = sort;
			Default = defaultLanguage;
			Active = active;
			Name = name;
			Culture = culture;
		}

		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Both commands run on the caller's connection and transaction, so they commit or roll
			// back together with the row. Clearing every other row first and then setting this one
			// leaves this ID as the sole default. A save with Default false touches no other rows.
			if (Default)
			{
				BXSqlCommand command1 = conn.CreateCommand();
				command1.Transaction = trans;
				command1.CommandText = "UPDATE b_Language SET [Default] = 0 WHERE ID <> @ID";
				command1.AddParameter("@ID", SqlDbType.VarChar, Id);
				command1.ExecuteNonQuery();

				BXSqlCommand updateDefaultPriority = conn.CreateCommand();
				updateDefaultPriority.Transaction = trans;
				updateDefaultPriority.CommandText = "UPDATE b_Language SET [Default] = 1 WHERE ID = @ID";
				updateDefaultPriority.AddParameter("@ID", SqlDbType.VarChar, Id);
				updateDefaultPriority.ExecuteNonQuery();
			}
		}

		protected override void CreateAfterSuccess()
		{
			// Runs only after the create succeeds. The update and delete hooks below make the same
			// call, so each committed change to a language is followed by this refresh.
			BXLoc.RefreshLoc();
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (Default)
			{
				BXSqlCommand command1 = conn.CreateCommand();
				command1.Transaction = trans;
				command1.CommandText = "UPDATE b_Language SET [Default] = 0 WHERE ID <> @ID";
				command1.AddParameter("@ID", SqlDbType.VarChar, Id);
				command1.ExecuteNonQuery();

				BXSqlCommand updateDefaultPriority = conn.CreateCommand();
				updateDefaultPriority.Transaction = trans;
				updateDefaultPriority.CommandText = "UPDATE b_Language SET [Default] = 1 WHERE ID = @ID";
				updateDefaultPriority.AddParameter("@ID", SqlDbType.VarChar, Id);
				updateDefaultPriority.ExecuteNonQuery();
			}
		}

		protected override void UpdateAfterSuccess()
		{
			BXLoc.RefreshLoc();
		}

		protected override void DeleteAfterSuccess()
		{
			BXLoc.RefreshLoc();
		}

		protected override string CustomFieldsKey { get { return null; } }

	}
}
