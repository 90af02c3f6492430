using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Information block as the old managers read it; its sites and its number of sections are
	/// read on first use.
	/// </summary>
	[Obsolete("use BXIBlock instead")]
	public class BXInfoBlockOld
	{
		private int iblockId;
		private int typeId;
		private DateTime updateDate;
		private DateTime createDate;
		private string code;
		private string name;
		private bool active;
		private int sort;
		private int imageId;
		private string description;
		private BXTextType descriptionType;
		private string xmlId;
		private string sectionsName;
		private string sectionName;
		private string elementsName;
		private string elementName;
		private bool indexContent;
		private List<string> sites;
		private int sectionsCount = -1;

		public BXInfoBlockOld(int iblockId, int typeId, DateTime updateDate, DateTime createDate, string code, string name,
			bool active, int sort, int imageId, string description, BXTextType descriptionType, string xmlId,
			string sectionsName, string sectionName, string elementsName, string elementName, bool indexContent)
		{
			this.iblockId = iblockId;
			this.typeId = typeId;
			this.updateDate = updateDate;
			this.createDate = createDate;
			this.code = code;
			this.name = name;
			this.active = active;
			this.sort = sort;
			this.imageId = imageId;
			this.description = description;
			this.descriptionType = descriptionType;
			this.xmlId = xmlId;
			this.sectionsName = sectionsName;
			this.sectionName = sectionName;
			this.elementsName = elementsName;
			this.elementName = elementName;
			this.indexContent = indexContent;
		}

		public int IBlockId
		{
			get { return iblockId; }
		}

		public int TypeId
		{
			get { return typeId; }
		}

		public DateTime UpdateDate
		{
			get { return updateDate; }
		}

		public DateTime CreateDate
		{
			get { return createDate; }
		}

		public string CodeRaw
		{
			get { return code; }
		}

		/// <summary>
		/// The name, HTML-encoded.
		/// </summary>
		public string Name
		{
			get { return BXTextEncoder.HtmlTextEncoder.Encode(name); }
		}

		public string NameRaw
		{
			get { return name; }
		}

		public bool Active
		{
			get { return active; }
		}

		public int Sort
		{
			get { return sort; }
		}

		public int ImageId
		{
			get { return imageId; }
		}

		public string DescriptionRaw
		{
			get { return description; }
		}

		public BXTextType DescriptionType
		{
			get { return descriptionType; }
		}

		public string XmlIdRaw
		{
			get { return xmlId; }
		}

		public string SectionsNameRaw
		{
			get { return sectionsName; }
		}

		public string SectionNameRaw
		{
			get { return sectionName; }
		}

		/// <summary>
		/// Gets (HTML-encoded) and sets (raw) the name of the elements in the plural form.
		/// </summary>
		public string ElementsName
		{
			get { return BXTextEncoder.HtmlTextEncoder.Encode(elementsName); }
			set { elementsName = value; }
		}

		public string ElementsNameRaw
		{
			get { return elementsName; }
		}

		public string ElementNameRaw
		{
			get { return elementName; }
		}

		public bool IndexContent
		{
			get { return indexContent; }
		}

		/// <summary>
		/// The identifiers of the sites of the block, read from b_IBlockInSite.
		/// </summary>
		public List<string> Sites
		{
			get
			{
				if (sites == null)
				{
					sites = new List<string>();
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.CommandText = "SELECT bs.SiteId FROM b_IBlockInSite bs WHERE bs.IBlockId = @IBlockId";
						cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
						using (BXSqlDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								sites.Add(reader.ValueRaw<string>(0));
						}
					}
				}
				return sites;
			}
		}

		/// <summary>
		/// The number of sections of the block, at any depth.
		/// </summary>
		public int SectionsCount
		{
			get
			{
				if (sectionsCount < 0)
				{
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.CommandText = "SELECT COUNT(*) FROM b_IBlockSection s WHERE s.IBlockId = @IBlockId";
						cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
						sectionsCount = (int)cmd.ExecuteScalar();
					}
				}
				return sectionsCount;
			}
		}

		/// <summary>
		/// The sections of the block, each parent before its children.
		/// </summary>
		/// <param name="maxDepth">The deepest level to return; 0 or less returns every level.</param>
		public BXInfoBlockSectionCollectionOld GetTree(int maxDepth)
		{
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("IBlockId", iblockId, BXSqlFilterOperators.Equal));
			if (maxDepth > 0)
				filter.Add(new BXFormFilterItem("DepthLevel", maxDepth, BXSqlFilterOperators.LessOrEqual));

			return BXInfoBlockSectionManagerOld.GetList(filter, new BXOrderBy_old("LeftMargin", "Asc"));
		}
	}
}
