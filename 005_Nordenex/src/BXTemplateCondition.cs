/*
 * Maps one row of the b_Template_Condition table to an entity through the BXEntity base, and the
 * nested Scheme declares its columns plus one calculated field used only for sorting. Each
 * property stores and reads its value under its scheme field name. String reads pass through the
 * entity's text encoder, while setters store the value as given. After every create, update and
 * delete, the application memory-cache entry under the BXSite.GetTemplate.Templates key is
 * removed, so no cached copy of that key outlives the change.
 */
using Nordenex;
using Nordenex.DataLayer;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex
{
	public class BXTemplateCondition : BXEntity<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>
	{
		public override string ModuleId
		{
			get { return "main"; }
		}

		public override string EntityId
		{
			get { return "TemplateCondition"; }
		}

		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}

		public string SiteId
		{
			// Reads go through TextEncoder.Encode but SetValue stores the raw argument, so a read
			// right after a write can differ from what was written. Condition and Template follow
			// the same rule.
			get { return TextEncoder.Encode(GetValue<string>("SiteId")); }
			set { SetValue("SiteId", value); }
		}

		public string Condition
		{
			get { return TextEncoder.Encode(GetValue<string>("Condition")); }
			set { SetValue("Condition", value); }
		}

		public int ConditionType
		{
			get { return GetValue<int>("ConditionType"); }
			set { SetValue("ConditionType", value); }
		}

		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		public string Template
		{
			get { return TextEncoder.Encode(GetValue<string>("Template")); }
			set { SetValue("Template", value); }
		}

		public BXTemplateCondition()
			: base()
		{ }

		public BXTemplateCondition(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }

		/// <summary>
		/// Delegates with a null encoder and leaves its handling to the base constructor.
		/// </summary>
		public BXTemplateCondition(string siteId, string condition, int conditionType, int sort, string template)
			: this(siteId, condition, conditionType, sort, template, null)
		{}

		/// <summary>
		/// Assigns through the public setters, so each value lands in the field storage under its
		/// scheme name.
		/// </summary>
		public BXTemplateCondition(string siteId, string condition, int conditionType, int sort, string template, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			SiteId = siteId;
			Condition = condition;
			ConditionType = conditionType;
			Sort = sort;
			Template = template;
		}
	
		#region Events handlers
		/// <summary>
		/// All three hooks run with the save's connection and transaction but touch only the memory
		/// cache, not the database.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}
		#endregion

		protected override string CustomFieldsKey
		{
			get
			{
				//Пока что в условии шаблона не поддерживаются
				//пользовательские свойства.
				return null;
			}
		}
	

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Set db objects as: View or Table
				SetTable("b_Template_Condition", "tc");
				// Set db fields as: FieldName, SqlParameter(preSetup: ParmName, sqlType, size, isNull)
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				// The column name is bracket-quoted as a T-SQL identifier, the same form the
				// ConditionPresense expression uses.
				AddField("Condition", new BXTableField("[Condition]", SqlDbType.NVarChar, 255, false));
				AddField("ConditionType", new BXTableField("ConditionType", SqlDbType.Int, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("Template", new BXTableField("Template", SqlDbType.NVarChar, 255, false));
				// Supplies only a custom ORDER BY, since the filter and select builders are null,
				// and the lambda ignores direction. The expression yields 0 for a non-empty
				// Condition and 1 for an empty one, so a low-to-high ordering puts a row with
				// Condition 'x' (0) before a row with Condition '' (1).
				AddField("ConditionPresense", new BXCalculatedField(
					"ConditionPresense",
					null as SqlDbType?,
					null as BXCalculatedField.GetCustomFilterMethod,
					new BXCalculatedField.GetCustomOrderByMethod(direction =>
					new KeyValuePair<string, SqlParameter[]>(
						"CASE LEN([Condition]) WHEN 0 THEN 1 ELSE 0 END",
						null as SqlParameter[])),
					null as BXCalculatedField.GetCustomSelectMethod
				));
			}

			/// <summary>
			/// Each accessor looks up the field registered under the same name in the static
			/// constructor, so renaming a field means changing both places.
			/// </summary>
			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			public BXSchemeFieldBase Condition { get { return GetField("Condition"); } }
			public BXSchemeFieldBase ConditionType { get { return GetField("ConditionType"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase Template { get { return GetField("Template"); } }
			public BXSchemeFieldBase ConditionPresense { get { return GetField("ConditionPresense"); } }

		}
	}
}
