using System;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Section of an information block: one record of the b_IBlockSection table. Sections form a
	/// tree through the parent section (SectionId) and its nested-set margins (LeftMargin,
	/// RightMargin, DepthLevel).
	/// </summary>
	public class BXIBlockSection : BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>
	{
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_IBlockSection", "ibs");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("IBlockId", new BXTableField("IBlockId", SqlDbType.Int, false));
				AddField("SectionId", new BXTableField("SectionId", SqlDbType.Int, true));
				AddField("Active", new BXTableField("Active", SqlDbType.Char, 1, false, "Y"));
				AddField("ActiveGlobal", new BXTableField("ActiveGlobal", SqlDbType.Char, 1, false, "Y"));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Code", new BXTableField("Code", SqlDbType.VarChar, 255, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
				AddField("LeftMargin", new BXTableField("LeftMargin", SqlDbType.Int, true));
				AddField("RightMargin", new BXTableField("RightMargin", SqlDbType.Int, true));
				AddField("DepthLevel", new BXTableField("DepthLevel", SqlDbType.Int, true));

				AddField("IBlock", new BXSchemeField("IBlock", typeof(BXIBlock),
					new BXSchemeFieldBase.BXAssignField(SelectField("IBlockId"), "ID", "sib", false)));
			}

			#region scheme properties
			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase IBlockId { get { return GetField("IBlockId"); } }
			public BXSchemeFieldBase SectionId { get { return GetField("SectionId"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase ActiveGlobal { get { return GetField("ActiveGlobal"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXSchemeFieldBase LeftMargin { get { return GetField("LeftMargin"); } }
			public BXSchemeFieldBase RightMargin { get { return GetField("RightMargin"); } }
			public BXSchemeFieldBase DepthLevel { get { return GetField("DepthLevel"); } }
			public BXIBlock.Scheme IBlock
			{
				get { return ((BXSchemeField)GetField("IBlock")).Scheme as BXIBlock.Scheme; }
			}
			#endregion
		}

		#region constructors
		public BXIBlockSection() { }

		/// <param name="textEncoder">The text encoder for all encodable parameters.</param>
		public BXIBlockSection(IBXTextEncoder textEncoder)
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
			get { return "InfoBlockSection"; }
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
		/// Gets and sets the identifier of the information block.
		/// </summary>
		public int IBlockId
		{
			get { return GetValue<int>("IBlockId"); }
			set { SetValue("IBlockId", value); }
		}

		/// <summary>
		/// Gets and sets the identifier of the parent section.
		/// </summary>
		public int SectionId
		{
			get { return GetValue<int>("SectionId"); }
			set { SetValue("SectionId", value); }
		}

		/// <summary>
		/// Gets and sets the activity flag of the section.
		/// </summary>
		public bool Active
		{
			get { return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("Active", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Gets and sets whether the section and all its parents are active.
		/// </summary>
		public bool ActiveGlobal
		{
			get { return "Y".Equals(GetValue<string>("ActiveGlobal"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("ActiveGlobal", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Gets and sets the sort index of the section.
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Gets and sets the name of the section.
		/// </summary>
		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Gets and sets a mnemonic code for the section.
		/// </summary>
		public string Code
		{
			get { return TextEncoder.Encode(GetValue<string>("Code")); }
			set { SetValue("Code", value); }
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
		/// Gets and sets the left nested-set margin.
		/// </summary>
		public int LeftMargin
		{
			get { return GetValue<int>("LeftMargin"); }
			set { SetValue("LeftMargin", value); }
		}

		/// <summary>
		/// Gets and sets the right nested-set margin.
		/// </summary>
		public int RightMargin
		{
			get { return GetValue<int>("RightMargin"); }
			set { SetValue("RightMargin", value); }
		}

		/// <summary>
		/// Gets and sets the depth of the section in the tree; 1 for a section at the top.
		/// </summary>
		public int DepthLevel
		{
			get { return GetValue<int>("DepthLevel"); }
			set { SetValue("DepthLevel", value); }
		}
		#endregion

		#region methods
		/// <summary>
		/// Returns the sections of an information block, each parent before its children (in the
		/// order of the left margin).
		/// </summary>
		/// <param name="iblockId">The information block identifier.</param>
		/// <param name="depthLevel">The deepest level to return; 0 or less returns every level.</param>
		public static BXIBlockSectionCollection GetTree(int iblockId, int depthLevel)
		{
			BXFilter filter = new BXFilter(new BXFilterItem(Fields.IBlockId, BXSqlFilterOperators.Equal, iblockId));
			if (depthLevel > 0)
				filter.Add(new BXFilterItem(Fields.DepthLevel, BXSqlFilterOperators.LessOrEqual, depthLevel));

			return GetList(filter, new BXOrderBy(new BXOrderByPair(Fields.LeftMargin, BXOrderByDirection.Asc)));
		}

		/// <summary>
		/// Places every section of the block in its tree by the parent section: the nested-set
		/// margins and the depth, siblings in the order of Sort and Name, and ActiveGlobal from the
		/// section and its parents.
		/// </summary>
		private static void RebuildTree(int iblockId, BXSqlTransaction trans)
		{
			BXQueryParams queryParams = new BXQueryParams();
			queryParams.Transaction = trans;
			BXIBlockSectionCollection sections = GetList(
				new BXFilter(new BXFilterItem(Fields.IBlockId, BXSqlFilterOperators.Equal, iblockId)),
				new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc), new BXOrderByPair(Fields.Name, BXOrderByDirection.Asc), new BXOrderByPair(Fields.ID, BXOrderByDirection.Asc)),
				null,
				queryParams);

			int margin = 0;
			PlaceChildren(sections, 0, 1, true, ref margin, trans);
		}

		/// <summary>
		/// Numbers the children of the parent (0 for the top) and their subtrees from margin on.
		/// </summary>
		private static void PlaceChildren(BXIBlockSectionCollection sections, int parentId, int depthLevel, bool parentActive, ref int margin, BXSqlTransaction trans)
		{
			foreach (BXIBlockSection section in sections)
			{
				if (section.SectionId != parentId)
					continue;

				bool activeGlobal = parentActive && section.Active;
				int leftMargin = ++margin;
				PlaceChildren(sections, section.Id, depthLevel + 1, activeGlobal, ref margin, trans);
				int rightMargin = ++margin;

				using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_IBlockSection SET LeftMargin = @LeftMargin, RightMargin = @RightMargin, DepthLevel = @DepthLevel, ActiveGlobal = @ActiveGlobal WHERE ID = @ID").InTransaction(trans))
				{
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@LeftMargin", SqlDbType.Int, leftMargin));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@RightMargin", SqlDbType.Int, rightMargin));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DepthLevel", SqlDbType.Int, depthLevel));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveGlobal", SqlDbType.Char, activeGlobal ? "Y" : "N"));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ID", SqlDbType.Int, section.Id));
					cmd.ExecuteNonQuery();
				}
			}
		}
		#endregion

		#region event handlers
		/// <summary>
		/// Places the new section in the tree of its block, in the same transaction.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			RebuildTree(IBlockId, trans);
		}

		/// <summary>
		/// Places the changed section (e.g. under another parent) in the tree of its block, in the
		/// same transaction.
		/// </summary>
		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			RebuildTree(IBlockId, trans);
		}

		/// <summary>
		/// Deletes the nested sections (each with its own nested sections) and the links of the
		/// elements to this section, in the same transaction.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXQueryParams queryParams = new BXQueryParams();
			queryParams.Transaction = trans;
			BXIBlockSectionCollection children = GetList(
				new BXFilter(new BXFilterItem(Fields.SectionId, BXSqlFilterOperators.Equal, Id)),
				null,
				new BXSelect(Fields.ID),
				queryParams);
			foreach (BXIBlockSection child in children)
				child.Delete(conn, trans);

			BXIBlockElement.BXInfoBlockElementSection.Delete(
				new BXFilter(new BXFilterItem(BXIBlockElement.BXInfoBlockElementSection.Fields.SectionId, BXSqlFilterOperators.Equal, Id)),
				conn,
				trans);
		}
		#endregion
	}
}
