using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Element of an information block: one record of the b_IBlockElement table, linked to its
	/// sections through b_IBlockElementInSection.
	/// </summary>
	public class BXIBlockElement : BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>
	{
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_IBlockElement", "ibe");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("UpdateDate", new BXTableField("UpdateDate", SqlDbType.DateTime, true));
				AddField("CreateDate", new BXTableField("CreateDate", SqlDbType.DateTime, true));
				AddField("ModifiedBy", new BXTableField("ModifiedBy", SqlDbType.Int, true));
				AddField("CreatedBy", new BXTableField("CreatedBy", SqlDbType.Int, true));
				AddField("IBlockId", new BXTableField("IBlockId", SqlDbType.Int, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Char, 1, false, "Y"));
				AddField("ActiveFromDate", new BXTableField("ActiveFromDate", SqlDbType.DateTime, true));
				AddField("ActiveToDate", new BXTableField("ActiveToDate", SqlDbType.DateTime, true));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("PreviewImageId", new BXTableField("PreviewImageId", SqlDbType.Int, true));
				AddField("PreviewText", new BXTableField("PreviewText", SqlDbType.NVarChar, true));
				AddField("PreviewTextType", new BXTableField("PreviewTextType", SqlDbType.Char, 1, false, "T"));
				AddField("DetailImageId", new BXTableField("DetailImageId", SqlDbType.Int, true));
				AddField("DetailText", new BXTableField("DetailText", SqlDbType.NVarChar, true));
				AddField("DetailTextType", new BXTableField("DetailTextType", SqlDbType.Char, 1, false, "T"));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
				AddField("Code", new BXTableField("Code", SqlDbType.VarChar, 255, true));

				AddField("IBlock", new BXSchemeField("IBlock", typeof(BXIBlock),
					new BXSchemeFieldBase.BXAssignField(SelectField("IBlockId"), "ID", "eib", false)));
				// The links to the sections are a separate query, never joined into the list: conditions
				// on them reach BXIBlockElementDataLayerHelper under the keys "b_IBlockElement" (link
				// columns, as elm_ibeis.*) and "b_IBlockElementInSection.b_IBlockElement" (section
				// columns), which turns them into subqueries.
				AddField("Sections", new BXSchemeField("Sections", typeof(BXInfoBlockElementSection),
					new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "ElementId", "elm", true)));
				// Adds no condition itself: its presence in a filter makes section conditions match
				// the nested sections too.
				AddField("IncludeParentSections", new BXCalculatedField("IncludeParentSections", null, null, null, null));
				AddField("CheckPermissions", new BXCalculatedField(
						"CheckPermissions",
						null,
						delegate(BXSqlFilterOperators operation, object value)
						{
							return BXIBlockElementDataLayerHelper.BuildCheckPermissionsCondition(operation, value);
						},
						null,
						null
					));
			}

			#region scheme properties
			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase UpdateDate { get { return GetField("UpdateDate"); } }
			public BXSchemeFieldBase CreateDate { get { return GetField("CreateDate"); } }
			public BXSchemeFieldBase ModifiedBy { get { return GetField("ModifiedBy"); } }
			public BXSchemeFieldBase CreatedBy { get { return GetField("CreatedBy"); } }
			public BXSchemeFieldBase IBlockId { get { return GetField("IBlockId"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase ActiveFromDate { get { return GetField("ActiveFromDate"); } }
			public BXSchemeFieldBase ActiveToDate { get { return GetField("ActiveToDate"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase PreviewImageId { get { return GetField("PreviewImageId"); } }
			public BXSchemeFieldBase PreviewText { get { return GetField("PreviewText"); } }
			public BXSchemeFieldBase PreviewTextType { get { return GetField("PreviewTextType"); } }
			public BXSchemeFieldBase DetailImageId { get { return GetField("DetailImageId"); } }
			public BXSchemeFieldBase DetailText { get { return GetField("DetailText"); } }
			public BXSchemeFieldBase DetailTextType { get { return GetField("DetailTextType"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }
			public BXIBlock.Scheme IBlock
			{
				get { return ((BXSchemeField)GetField("IBlock")).Scheme as BXIBlock.Scheme; }
			}
			public BXInfoBlockElementSection.Scheme Sections
			{
				get { return ((BXSchemeField)GetField("Sections")).Scheme as BXInfoBlockElementSection.Scheme; }
			}
			public BXSchemeFieldBase IncludeParentSections { get { return GetField("IncludeParentSections"); } }
			public BXSchemeFieldBase CheckPermissions { get { return GetField("CheckPermissions"); } }
			#endregion
		}

		#region links to sections
		/// <summary>
		/// Represents the Strongly Typed collection.
		/// </summary>
		public class BXInfoBlockElementSectionCollection : BXEntityCollection<BXInfoBlockElementSection, BXInfoBlockElementSectionCollection, BXInfoBlockElementSection.Scheme>
		{
		}

		/// <summary>
		/// A link of an element to a section: one record of the b_IBlockElementInSection table.
		/// </summary>
		public class BXInfoBlockElementSection : BXLinkedEntity<BXInfoBlockElementSection, BXInfoBlockElementSectionCollection, BXInfoBlockElementSection.Scheme>
		{
			public override string ModuleId
			{
				get { return "iblock"; }
			}

			public override string EntityId
			{
				get { return "InfoBlockElementSection"; }
			}

			/// <summary>
			/// Gets the identifier of the linked element.
			/// </summary>
			public int ElementId
			{
				get { return GetValue<int>("ElementId"); }
			}

			/// <summary>
			/// Gets and sets the identifier of the section.
			/// </summary>
			public int SectionId
			{
				get { return GetValue<int>("SectionId"); }
				set { SetValue("SectionId", value); }
			}

			public class Scheme : BXScheme<BXInfoBlockElementSection.Scheme>
			{
				static Scheme()
				{
					SetTable("b_IBlockElementInSection", "ibeis");

					AddField("ElementId", new BXTableField("ElementId", SqlDbType.Int, false));
					AddField("SectionId", new BXTableField("SectionId", SqlDbType.Int, false));

					AddField("Section", new BXSchemeField("Section", typeof(BXIBlockSection),
						new BXSchemeFieldBase.BXAssignField(SelectField("SectionId"), "ID", "sec", true)));
				}

				#region scheme properties
				public BXSchemeFieldBase ElementId { get { return GetField("ElementId"); } }
				public BXSchemeFieldBase SectionId { get { return GetField("SectionId"); } }
				public BXIBlockSection.Scheme Section
				{
					get { return ((BXSchemeField)GetField("Section")).Scheme as BXIBlockSection.Scheme; }
				}
				#endregion
			}
		}
		#endregion

		#region constructors
		public BXIBlockElement() { }

		/// <param name="textEncoder">The text encoder for all encodable parameters.</param>
		public BXIBlockElement(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }
		#endregion

		#region properties
		public override string ModuleId
		{
			get { return "iblock"; }
		}

		public override string EntityId
		{
			get { return "InfoBlockElement"; }
		}

		/// <summary>
		/// Gets the unique identifier.
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}

		/// <summary>
		/// Gets the date of the last change.
		/// </summary>
		public DateTime UpdateDate
		{
			get { return GetValue<DateTime>("UpdateDate"); }
			set { SetValue("UpdateDate", value); }
		}

		/// <summary>
		/// Gets the creation date.
		/// </summary>
		public DateTime CreateDate
		{
			get { return GetValue<DateTime>("CreateDate"); }
			set { SetValue("CreateDate", value); }
		}

		/// <summary>
		/// Gets and sets the identifier of the user who changed the element last; 0 when unknown.
		/// </summary>
		public int ModifiedBy
		{
			get { return GetValue<int>("ModifiedBy"); }
			set { SetValue("ModifiedBy", value); }
		}

		/// <summary>
		/// Gets and sets the identifier of the user who created the element; 0 when unknown.
		/// </summary>
		public int CreatedBy
		{
			get { return GetValue<int>("CreatedBy"); }
			set { SetValue("CreatedBy", value); }
		}

		/// <summary>
		/// Gets and sets the identifier of the information block.
		/// </summary>
		public int IBlockId
		{
			get { return GetValue<int>("IBlockId"); }
			set { SetValue("IBlockId", value); }
		}

		/// <summary>
		/// Gets and sets the activity flag.
		/// </summary>
		public bool Active
		{
			get { return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("Active", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Gets and sets the start of the activity; DateTime.MinValue (stored as NULL) means none.
		/// </summary>
		public DateTime ActiveFromDate
		{
			get { return GetValue<DateTime>("ActiveFromDate"); }
			set { SetValue("ActiveFromDate", value == DateTime.MinValue ? (object)null : value); }
		}

		/// <summary>
		/// Gets and sets the end of the activity; DateTime.MaxValue (stored as NULL) means none.
		/// </summary>
		public DateTime ActiveToDate
		{
			get { return GetValueOrDefault<DateTime>("ActiveToDate", DateTime.MaxValue); }
			set { SetValue("ActiveToDate", value == DateTime.MaxValue ? (object)null : value); }
		}

		/// <summary>
		/// Gets and sets the sort index.
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Gets and sets the name.
		/// </summary>
		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Gets and sets the identifier of the preview image file.
		/// </summary>
		public int PreviewImageId
		{
			get { return GetValue<int>("PreviewImageId"); }
			set { SetValue("PreviewImageId", value); }
		}

		/// <summary>
		/// Gets and sets the preview text, encoded as its type requires.
		/// </summary>
		public string PreviewText
		{
			get { return TextEncoder.Encode(GetValue<string>("PreviewText"), PreviewTextType); }
			set { SetValue("PreviewText", value); }
		}

		/// <summary>
		/// Gets and sets the type of the preview text; any stored value other than "T" reads as HTML.
		/// </summary>
		public BXTextType PreviewTextType
		{
			get { return "T".Equals(GetValue<string>("PreviewTextType"), StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html; }
			set { SetValue("PreviewTextType", value == BXTextType.Text ? "T" : "H"); }
		}

		/// <summary>
		/// Gets and sets the identifier of the detail image file.
		/// </summary>
		public int DetailImageId
		{
			get { return GetValue<int>("DetailImageId"); }
			set { SetValue("DetailImageId", value); }
		}

		/// <summary>
		/// Gets and sets the detail text, encoded as its type requires.
		/// </summary>
		public string DetailText
		{
			get { return TextEncoder.Encode(GetValue<string>("DetailText"), DetailTextType); }
			set { SetValue("DetailText", value); }
		}

		/// <summary>
		/// Gets and sets the type of the detail text; any stored value other than "T" reads as HTML.
		/// </summary>
		public BXTextType DetailTextType
		{
			get { return "T".Equals(GetValue<string>("DetailTextType"), StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html; }
			set { SetValue("DetailTextType", value == BXTextType.Text ? "T" : "H"); }
		}

		/// <summary>
		/// Gets and sets the external unique identifier.
		/// </summary>
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Gets and sets a mnemonic code.
		/// </summary>
		public string Code
		{
			get { return TextEncoder.Encode(GetValue<string>("Code")); }
			set { SetValue("Code", value); }
		}

		/// <summary>
		/// The custom fields of an element are those of its information block ("IBlock_[IBlockId]").
		/// </summary>
		protected override string CustomFieldsKey
		{
			get
			{
				if (IBlockId > 0)
					return GetCustomFieldsKeyInternal(IBlockId.ToString());
				return null;
			}
		}
		#endregion

		#region interface methods
		/// <summary>
		/// Returns the key "IBlock_[id]" of the custom fields of the information block with the given id.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return String.Format("IBlock_{0}", id);
		}

		/// <summary>
		/// Section conditions of the filter become subqueries over the links to the sections.
		/// </summary>
		protected override BXIBlockElementCollection GetListInternal(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			if (filter != null)
				filter.SetCustomConditionBuilder(BXIBlockElementDataLayerHelper.BuildCustomConditionsForList);
			return base.GetListInternal(filter, orderBy, select, queryParams, textEncoder);
		}

		/// <summary>
		/// Counts with the plain filter, as the list reads it, so section conditions (with
		/// IncludeParentSections) become the same subqueries over the links to the sections.
		/// </summary>
		protected override int CountInternal(BXFilter filter)
		{
			if (filter == null)
				return base.CountInternal(filter);

			filter.RootScheme = Fields;
			filter.QueryParams = null;
			filter.SetCustomConditionBuilder(BXIBlockElementDataLayerHelper.BuildCustomConditionsForCount);
			filter.Prepare();

			StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT COUNT('x')");
			sql.Append(PrepareFromForGetList(string.Empty, Fields, filter, null, null));
			if (filter.FilterString.ContainsKey(string.Empty))
				sql.AppendLine(string.Format("WHERE {0}", filter.FilterString[string.Empty]));

			return ExecuteSqlScalar(sql.ToString(), PrepareParametersForGetList(filter, null, null));
		}
		#endregion

		#region event handlers
		/// <summary>
		/// Deletes the links of the element to its sections, in the same transaction.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXInfoBlockElementSection.Delete(
				new BXFilter(new BXFilterItem(BXInfoBlockElementSection.Fields.ElementId, BXSqlFilterOperators.Equal, Id)),
				conn,
				trans);
		}

		/// <summary>
		/// Hands the created element to the search.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			IndexContent(this, null);
		}

		/// <summary>
		/// Hands the updated element to the search again.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			IndexContent(this, null);
		}

		/// <summary>
		/// Removes the deleted element from the search index.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
			command.AddP("moduleId", BXIBlockModuleConfiguration.ModuleId);
			command.AddP("itemId", Id);
			command.Send();
		}
		#endregion

		#region search
		/// <summary>
		/// Sends the element to the search index: its name as the title, the preview and detail
		/// texts without markup as the body, readable by those who may read the block. The result is
		/// Skipped when the block is missing or not indexed, Failed with the exception when sending
		/// fails.
		/// </summary>
		internal static BXCommandResult IndexContent(BXIBlockElement element, BXIBlockElementIndexingCache cache)
		{
			BXCommandResult commandResult = new BXCommandResult(BXCommandResultType.Undefined);

			try
			{
				if (cache == null)
					cache = new BXIBlockElementIndexingCache();

				BXIBlock iblock = cache.GetIBlock(element.IBlockId);
				if (iblock == null || !iblock.IndexContent)
				{
					commandResult.CommandResult = BXCommandResultType.Skipped;
					return commandResult;
				}

				string previewText = GetPlainText(element.GetValue<string>("PreviewText"), element.PreviewTextType);
				string detailText = GetPlainText(element.GetValue<string>("DetailText"), element.DetailTextType);
				string body = previewText;
				if (!String.IsNullOrEmpty(detailText))
				{
					if (!String.IsNullOrEmpty(body))
						body += " ... ";
					body += detailText;
				}

				BXCommand command = new BXCommand("Nordenex.Search.IndexContent");
				command.Parameters.Add("title", element.GetValue<string>("Name"));
				command.Parameters.Add("body", body);
				command.Parameters.Add("contentDate", DateTime.Now);
				command.Parameters.Add("moduleId", BXIBlockModuleConfiguration.ModuleId);
				command.Parameters.Add("itemGroup", element.IBlockId);
				command.Parameters.Add("itemId", element.Id);
				command.Parameters.Add("sites", iblock.Sites.ToList());
				command.Parameters.Add("dateFrom", element.ActiveFromDate);
				command.Parameters.Add("dateTo", element.ActiveToDate);

				BXParamsBag<object> operationPermission = new BXParamsBag<object>();
				operationPermission.Add("operationName", BXIBlock.Operations.IBlockPublicRead);
				operationPermission.Add("moduleId", BXIBlockModuleConfiguration.ModuleId);
				operationPermission.Add("externalId", element.IBlockId);
				command.Parameters.Add("operationPermission", operationPermission);

				command.Send();
			}
			catch (Exception ex)
			{
				commandResult.CommandResult = BXCommandResultType.Failed;
				commandResult.Exception = ex;
				commandResult.Result = ex.Message;
			}

			return commandResult;
		}

		/// <summary>
		/// HTML loses its scripts, styles and tags and is decoded; a null text gives an empty one.
		/// </summary>
		private static string GetPlainText(string text, BXTextType type)
		{
			if (text == null)
				return String.Empty;

			if (type == BXTextType.Html)
			{
				text = BXStringUtility.StripOffScriptTag(text);
				text = BXStringUtility.StripOffStyleTag(text);
				text = BXStringUtility.StripOffSimpleTags(text);
				text = HttpUtility.HtmlDecode(text);
			}
			return text.Trim();
		}
		#endregion
	}
}
