using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Предоставляет доступ к элементам таблицы b_IBlock базы данных.
	/// Каждый экземпляр класса <b>BXIBlock</b> соответствует одному информационному блоку и одной записи в таблице b_IBlock.
	/// </summary>
	public class BXIBlock : BXEntity<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>
	{
		private BXCustomFieldCollection customFields;

		#region GetCheckPermissionsFilter()
		internal static KeyValuePair<string, SqlParameter[]> GetCheckPermissionsFilter(BXSqlFilterOperators operation, object value)
		{
			string sqlWhere = null;
			SqlParameter[] parameters = null;

			int checkPermissionsUserId = 0;
			if ((HttpContext.Current.User.Identity as BXIdentity).IsAuthenticated)
				checkPermissionsUserId = (HttpContext.Current.User.Identity as BXIdentity).Id;

			string[] operationsList = new string[] { Operations.IBlockPublicRead };
			// Only a string array overrides the default public-read operation. Any other value
			// type is ignored.
			if (value != null && value is string[])
				operationsList = (string[])value;

			bool allIBlocks;
			int[] availableIBlocks = GetAllowedIBlocksList(checkPermissionsUserId, operationsList, out allIBlocks);

			// When every block is allowed, sqlWhere and parameters stay null and the query is not
			// restricted.
			if (!allIBlocks)
			{
				if (availableIBlocks.Length > 0)
				{
					BXFilterItem filter = new BXFilterItem(BXIBlock.Fields.ID, BXSqlFilterOperators.IN, availableIBlocks);

					sqlWhere = filter.FilterString[""];
					parameters = filter.FilterParameter;
				}
				else
				{
					// An always-false condition, so a user with no allowed blocks gets no rows. A
					// null filter here would instead leave the query unrestricted.
					sqlWhere = "1 = 2";
				}
			}

			return new KeyValuePair<string, SqlParameter[]>(sqlWhere, parameters);
		}
		#endregion

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_IBlock", "ib");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("TypeId", new BXTableField("TypeId", SqlDbType.Int, false));
				AddField("UpdateDate", new BXTableField("UpdateDate", SqlDbType.DateTime, true));
				AddField("CreateDate", new BXTableField("CreateDate", SqlDbType.DateTime, true));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 128, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Char, 1, false, "Y"));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("ImageId", new BXTableField("ImageId", SqlDbType.Int, true));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, true));
				AddField("DescriptionType", new BXTableField("DescriptionType", SqlDbType.Char, 1, false, "T"));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
				AddField("SectionsName", new BXTableField("SectionsName", SqlDbType.NVarChar, 255, true));
				AddField("SectionName", new BXTableField("SectionName", SqlDbType.NVarChar, 255, true));
				AddField("ElementsName", new BXTableField("ElementsName", SqlDbType.NVarChar, 255, true));
				AddField("ElementName", new BXTableField("ElementName", SqlDbType.NVarChar, 255, true));
				AddField("IndexContent", new BXTableField("IndexContent", SqlDbType.Char, 1, true));
				AddField("XmlCaptionsInfo", new BXTableField("XmlCaptionsInfo", SqlDbType.Xml, true));

				AddField("Sites", new BXLinkedField<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
					("Sites", BXIBlock.BXInfoBlockSite.Fields.InfoBlockId,
						"ID",
						new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "IBlockId", "lng", false)));

				AddField("Type", new BXSchemeField("Type", typeof(BXIBlockType),
					new BXSchemeFieldBase.BXAssignField(SelectField("TypeId"), "ID", "tp", false)));
				AddField("CheckPermissions", new BXCalculatedField(
						"CheckPermissions",
						null,
						delegate(BXSqlFilterOperators operation, object value)
						{
							return BXIBlock.GetCheckPermissionsFilter(operation, value);
						},
						null,
						null
					));
			}

			#region scheme properties

			public BXSchemeFieldBase ID
			{
				get
				{
					return GetField("ID");
				}
			}
			public BXSchemeFieldBase UpdateDate
			{
				get
				{
					return GetField("UpdateDate");
				}
			}
			public BXSchemeFieldBase CreateDate
			{
				get
				{
					return GetField("CreateDate");
				}
			}
			public BXSchemeFieldBase Code
			{
				get
				{
					return GetField("Code");
				}
			}
			public BXSchemeFieldBase Name
			{
				get
				{
					return GetField("Name");
				}
			}
			public BXSchemeFieldBase Active
			{
				get
				{
					return GetField("Active");
				}
			}
			public BXSchemeFieldBase Sort
			{
				get
				{
					return GetField("Sort");
				}
			}
			public BXSchemeFieldBase ImageId
			{
				get
				{
					return GetField("ImageId");
				}
			}
			public BXSchemeFieldBase Description
			{
				get
				{
					return GetField("Description");
				}
			}
			public BXSchemeFieldBase DescriptionType
			{
				get
				{
					return GetField("DescriptionType");
				}
			}
			public BXSchemeFieldBase XmlId
			{
				get
				{
					return GetField("XmlId");
				}
			}
			public BXSchemeFieldBase SectionsName
			{
				get
				{
					return GetField("SectionsName");
				}
			}
			public BXSchemeFieldBase SectionName
			{
				get
				{
					return GetField("SectionName");
				}
			}
			public BXSchemeFieldBase ElementsName
			{
				get
				{
					return GetField("ElementsName");
				}
			}
			public BXSchemeFieldBase ElementName
			{
				get
				{
					return GetField("ElementName");
				}
			}

			public BXSchemeFieldBase IndexContent
			{
				get
				{
					return GetField("IndexContent");
				}
			}

			public BXSchemeFieldBase XmlCaptionInfo
			{
				get
				{
					return GetField("XmlCaptionsInfo");
				}
			}

			public BXInfoBlockSite.Scheme Sites
			{
				get
				{
					return ((BXLinkedField)GetField("Sites")).Scheme as BXInfoBlockSite.Scheme;
				}
			}

			public BXIBlockType.Scheme Type
			{
				get
				{
					return ((BXSchemeField)GetField("Type")).Scheme as BXIBlockType.Scheme;
				}
			}
			public BXSchemeFieldBase CheckPermissions
			{
				get
				{
					return GetField("CheckPermissions");
				}
			}

			#endregion
		}

		#region links to elements

		#region links to sites

		/// <summary>
		/// Represents the Strongly Typed collection.
		/// </summary>
		public class BXInfoBlockSiteCollection : BXEntityCollection<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
		{
			/// <summary>
			/// Creates a new instance of collection.
			/// </summary>
			public BXInfoBlockSiteCollection()
				: base()
			{ }

			#region methods
			/// <summary>
			/// Returns a list of BXInfoBlockSites.
			/// </summary>
			/// <returns>A list with site identifiers.</returns>
			public List<string> ToList()
			{
				List<string> sites = new List<string>();
				if (this.Count > 0)
				{
					foreach (BXInfoBlockSite siteRel in this)
					{
						sites.Add(siteRel.SiteId);
					}
				}
				return sites;
			}

			/// <summary>
			/// Adds an item to the end of the collection.
			/// </summary>
			/// <param name="siteId">A string with the site identifier.</param>
			public void Add(string siteId)
			{
				this.Add(new BXInfoBlockSite(siteId));
			}
			#endregion
		}

		/// <summary>
		/// Represents a record of the b_IBlockInSite table entities.
		/// 
		/// Each instance of the <b>BXInfoBlockSite</b> class corresponds to one record of b_IBlockInSite table.
		/// </summary>
		public class BXInfoBlockSite : BXLinkedEntity<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
		{
			/// <summary>
			/// Returns the module identifier.
			/// </summary>
			public override string ModuleId
			{
				get
				{
					return "iblock";
				}
			}

			/// <summary>
			/// Returns the string with entity identifier.
			/// </summary>
			public override string EntityId
			{
				get { return "InfoBlockSite"; }
			}

			/// <summary>
			/// Gets the unique identifier of the IB in which the site association is registered.
			/// </summary>
			public int InfoBlockId
			{
				get { return GetValue<int>("IBlockId"); }
			}

			/// <summary>
			/// Gets and sets unique identifier for the site in which the IB has been registered.
			/// </summary>
			public string SiteId
			{
				get { return TextEncoder.Encode(GetValue<string>("SiteId")); }
				set { SetValue("SiteId", value); }
			}

			#region constructors
			/// <summary>
			/// Creates a new entity with empty fields.
			/// </summary>
			public BXInfoBlockSite() { }

			/// <summary>
			/// Creates a new entity and fills the site id field.
			/// </summary>
			/// <param name="siteId">The identifier of the site in which the info block will be registered.</param>
			public BXInfoBlockSite(string siteId)
				: this()
			{
				SiteId = siteId;
			}
			#endregion

			#region scheme

			public class Scheme : BXScheme<BXInfoBlockSite.Scheme>
			{

				static Scheme()
				{
					SetTable("b_IBlockInSite", "ibis");

					AddField("IBlockId", new BXTableField("IBlockId", SqlDbType.Int, false));
					AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));

					AddField("Site", new BXSchemeField("Site", typeof(BXSite),
						new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "bss", true)));
				}

				#region scheme properties
				public BXSchemeFieldBase InfoBlockId
				{
					get
					{
						return GetField("IBlockId");
					}
				}
				public BXSchemeFieldBase SiteId
				{
					get
					{
						return GetField("SiteId");
					}
				}
				public BXSite.Scheme Site
				{
					get
					{
						return ((BXSchemeField)GetField("Site")).Scheme as BXSite.Scheme;
					}
				}
				#endregion
			}
			#endregion
		}
		#endregion
		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXIBlock"/> class.
		/// </summary>
		public BXIBlock() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BXIBlock"/> class.
		/// </summary>
		/// <param name="textEncoder">The text encoder for all encodable parameters.</param>
		public BXIBlock(IBXTextEncoder textEncoder) :
			base(textEncoder)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="BXIBlock"/> class.
		/// </summary>
		/// <param name="typeId">The identifier of the module type.</param>
		/// <param name="name">The titles of the block.</param>
		public BXIBlock(int typeId, string name)
			: this()
		{
			TypeId = typeId;
			Name = name;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXIBlock"/> class.
		/// </summary>
		/// <param name="typeId">The identifier of the module type.</param>
		/// <param name="name">The titles of the block.</param>
		/// <param name="textEncoder">The text encoder for all encodable parameters.</param>
		public BXIBlock(int typeId, string name, IBXTextEncoder textEncoder) : this(textEncoder)
		{
			TypeId = typeId;
			Name = name;
		}
		#endregion

		#region properties
		/// <summary>
		/// Returns the module identifier.
		/// </summary>
		public override string ModuleId
		{
			get { return "iblock"; }
		}

		/// <summary>
		/// Returns the string with entity identifier.
		/// </summary>
		public override string EntityId
		{
			get { return "InfoBlock"; }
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
		/// Gets and sets the unique identifier of the module type.
		/// </summary>
		public int TypeId
		{
			get { return GetValue<int>("TypeId"); }
			// Dropping the cached joined type forces Type to reload for the new TypeId.
			set { SetValue("TypeId", value); values.Remove("Type"); }
		}

		/// <summary>
		/// Gets the type of the information block.
		/// </summary>
		public BXIBlockType Type
		{
			get
			{
				return GetJoinedEntity<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>("Type", "Type", "TypeId");
			}
		}

		/// <summary>
		/// Gets the information block update date.
		/// </summary>
		public DateTime UpdateDate
		{
			get { return GetValue<DateTime>("UpdateDate"); }
			set { SetValue("UpdateDate", value); }
		}

		/// <summary>
		/// Gets the information blocks creation date.
		/// </summary>
		public DateTime CreateDate
		{
			get { return GetValue<DateTime>("CreateDate"); }
			set { SetValue("CreateDate", value); }
		}

		/// <summary>
		/// Gets and sets a mnemonic code for the entity.
		/// </summary>
		public string Code
		{
			get { return TextEncoder.Encode(GetValue<string>("Code")); }
			set { SetValue("Code", value); }
		}

		/// <summary>
		/// Gets and sets the name of the information block.
		/// </summary>
		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }

		}

		/// <summary>
		/// Gets and sets the block activity flag.
		/// </summary>
		public bool Active
		{
			// Any stored value other than "Y", including null, reads as false.
			get { return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("Active", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Gets and sets the information block sort index in the block list.
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		#region Image
		/// <summary>
		/// Gets and sets the unique identifier of the uploaded file.
		/// </summary>
		public int ImageId
		{
			get { return GetValue<int>("ImageId"); }
			set
			{
				// The cached file is discarded only when the ID actually changes.
				if (value != this.ImageId)
					image = null;
				SetValue("ImageId", value);
			}
		}

		private Nordenex.IO.BXFile image;
		/// <summary>
		/// Gets the description of the image file.
		/// </summary>
		public Nordenex.IO.BXFile Image
		{
			get
			{
				// An ID of 0 or below means there is no image, and no lookup is made.
				if (ImageId <= 0)
					return null;

				if (image == null)
					image = Nordenex.IO.BXFile.GetById(ImageId, TextEncoder);

				return image;
			}
		}
		#endregion

		#region Description
		/// <summary>
		/// Gets and sets the information block description in the rich text format.
		/// </summary>
		public string Description
		{
			get { return TextEncoder.Encode(GetValue<string>("Description"), DescriptionType); }
			set { SetValue("Description", value); }
		}

		/// <summary>
		/// Gets a value indicating whether the text block is in formatted data type.
		/// </summary>
		public BXTextType DescriptionType
		{
			get
			{
				// Any stored value other than "T" is read as HTML.
				return "T".Equals(GetValue<string>("DescriptionType"), StringComparison.InvariantCultureIgnoreCase) ?
					BXTextType.Text : BXTextType.HTML;
			}
			set
			{
				SetValue("DescriptionType", value == BXTextType.Text ? "T" : "H");
			}
		}
		#endregion

		/// <summary>
		/// Gets and sets the external unique identifier.
		/// </summary>
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Gets and sets the name for sections of the information block in the plural form.
		/// </summary>
		public string SectionsName
		{
			get { return TextEncoder.Encode(GetValue<string>("SectionsName")); }
			set { SetValue("SectionsName", value); }
		}

		/// <summary>
		/// Gets and sets the name of the section in the singular number.
		/// </summary>
		public string SectionName
		{
			get { return TextEncoder.Encode(GetValue<string>("SectionName")); }
			set { SetValue("SectionName", value); }
		}

		/// <summary>
		/// Gets and sets the name of the element in the plural number.
		/// </summary>
		public string ElementsName
		{
			get { return TextEncoder.Encode(GetValue<string>("ElementsName")); }
			set { SetValue("ElementsName", value); }
		}

		/// <summary>
		/// Gets and sets the name of the singular number element.
		/// </summary>
		public string ElementName
		{
			get { return TextEncoder.Encode(GetValue<string>("ElementName")); }
			set { SetValue("ElementName", value); }
		}

		#region search
		/// <summary>
		/// Indicates whether content of the information block elements should be indexed.
		/// </summary>
		public bool IndexContent
		{
			get
			{
				return "Y".Equals(GetValue<string>("IndexContent"), StringComparison.InvariantCultureIgnoreCase);
			}
			set
			{
				SetValue("IndexContent", value ? "Y" : "N"); 
			}
		}
		#endregion

		#region captions
		/// <summary>
		/// Gets or sets a XML document containing captions info.
		/// </summary>
		public string XmlCaptionsInfo
		{
			get { return GetValue<string>("XmlCaptionsInfo"); }
			set { SetValue("XmlCaptionsInfo", value); }
		}

		private BXIBlockCaptionsInfo captionsInfo;
		/// <summary>
		/// Gets a <see cref="BXIBlockCaptionsInfo"/> instance representing the information of the information block element captions.
		/// </summary>
		public BXIBlockCaptionsInfo CaptionsInfo
		{
			get
			{
				if (captionsInfo == null)
					captionsInfo = new BXIBlockCaptionsInfo(TextEncoder);

				// The XML is parsed only once. Later changes to XmlCaptionsInfo are not reloaded
				// into an instance that is already loaded.
				if (!captionsInfo.IsLoaded)
					captionsInfo.Load(XmlCaptionsInfo);

				return captionsInfo;
			}
		}
		#endregion

		#region links to sites

		/// <summary>
		/// Gets a collection of records of the links of information block with the websites.
		/// </summary>
		public BXInfoBlockSiteCollection Sites
		{
			get
			{
				return GetLinkedValueCollection<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
					("Sites", "Sites");
			}
		}

		/// <summary>
		/// Specifies the websites for the information block, using array of site identifiers.
		/// </summary>
		/// <param name="siteIds"></param>
		public void SetSiteIds(string[] siteIds)
		{
			if (siteIds == null)
				throw new ArgumentNullException("siteIds");

			BXInfoBlockSiteCollection infoBlockSites = this.Sites;
			if (infoBlockSites == null)
			{
				infoBlockSites = new BXInfoBlockSiteCollection();
				// The new collection is stored in values so that saving the entity picks it up.
				values["Sites"] = infoBlockSites;
			}
			else
				infoBlockSites.Clear();

			foreach (string siteId in siteIds)
				infoBlockSites.Add(siteId);

			IsDirty = true;
			// The cached joined site entities are dropped so that GetSites reflects the new site
			// list.
			values.Remove("_joinedSiteEntities");
		}

		/// <summary>
		/// Returns website entities of sites that associated with the IB.
		/// </summary>
		/// <returns>An instance of <see cref="BXSiteCollection"/> class with the requested data.</returns>
		public BXSiteCollection GetSites()
		{
			return GetJoinedEntityCollection<
				BXSite, BXSiteCollection, BXSite.Scheme,
				BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
				(
					"_joinedSiteEntities",
					"Sites/Site",
					"SiteId"
				);
		}
		#endregion

		#region items
		/// <summary>
		/// -1 means not yet counted. A new block stays at -1 and returns -1, because no query runs
		/// until it has been saved.
		/// </summary>
		private int elementsCount = -1;
		/// <summary>
		/// Gets the number of elements in the information block element.
		/// </summary>
		public int ElementsCount
		{
			get
			{
				// The count is cached after the first query and is not refreshed if elements are
				// added or removed later.
				if (elementsCount < 0)
				{
					if (!this.IsNew)
					{
						elementsCount = 0;
						using (BXSqlCommand cm = new BXSqlCommand())
						{
							cm.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockElement WHERE IBlockId = @IBlockId";
							cm.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.Id));
							elementsCount = (int)cm.ExecuteScalar();
						}
					}
				}
				return elementsCount;
			}
		}

		/// <summary>
		/// Same caching rule as ElementsCount: -1 for a new block, otherwise the first queried
		/// value is kept.
		/// </summary>
		private int sectionsCount = -1;
		/// <summary>
		/// Gets the number of information block sections.
		/// </summary>
		public int SectionsCount
		{
			get
			{
				if (sectionsCount < 0)
				{
					if (!this.IsNew)
					{
						sectionsCount = 0;
						using (BXSqlCommand cm = new BXSqlCommand())
						{
							cm.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockSection WHERE IBlockId = @IBlockId";
							cm.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.Id));
							sectionsCount = (int)cm.ExecuteScalar();
						}
					}
				}
				return sectionsCount;
			}
		}

		public BXCustomFieldCollection CustomFields
		{
			get
			{
				// Built once from the ID at first access. If it is read before the block has an
				// ID, it is keyed as "IBlock_0" and stays that way.
				if (customFields == null)
					customFields = BXCustomEntityManager.GetFields(String.Format("IBlock_{0}", this.Id));
				return customFields;
			}
		}

		public static BXCustomFieldCollection GetCustomFields(int iblockId)
		{
			return BXCustomEntityManager.GetFields(String.Format("IBlock_{0}", iblockId));
		}
		#endregion
		#endregion

		#region interface methods

		/// <summary>
		/// Returns a string key in the form of "IBlock_[ID]" for the block used for the table structure data caching.
		/// </summary>
		/// <param name="id">The unique block identifier.</param>
		/// <returns></returns>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return String.Format("IBlock_{0}", id);
		}

		/// <summary>
		/// Checks the rights the user specified in the <see cref="BXPrincipal.CurrentPrincipal">current system principal</see> to perform a specified operation.
		/// </summary>
		/// <param name="operation">Название операции.</param>
		/// <returns><b>True</b> if the operation execution is allowed.</returns>
		public bool IsUserCanOperate(string operation)
		{
			BXPrincipal p = HttpContext.Current.User as BXPrincipal;
			if (p != null)
				return p.IsCanOperate(operation, "iblock", this.Id);

			return false;
		}

		/// <summary>
		/// Checks the rights the user specified in the <see cref="BXPrincipal.CurrentPrincipal">current system principal</see> to perform a specified operation.
		/// </summary>
		/// <param name="iblockId">The information block identifier.</param>
		/// <param name="operation">The name of the operation.</param>
		/// <returns><b>True</b> if the operation execution is allowed.</returns>
		/// <seealso cref="BXIBlockModuleConfiguration.ModuleId"/>
		/// <seealso cref="BXIBlock.Operations"/>
		public static bool IsUserCanOperate(int iblockId, string operation)
		{
			BXPrincipal p = HttpContext.Current.User as BXPrincipal;
			if (p != null)
				return p.IsCanOperate(operation, "iblock", iblockId);

			return false;
		}

		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, string[] operationNames, out bool allIBlocks)
		{
			if (checkPermissionsUserId < 0)
				throw new ArgumentOutOfRangeException("checkPermissionsUserId");

			if (operationNames == null)
				throw new ArgumentNullException("operationNames");

			List<int> availableIBlocks = new List<int>();
			allIBlocks = false;

			BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
			// If there is no principal or identity, the result is an empty list with allIBlocks
			// false, so the caller filters out every block.
			if (principal == null)
				return availableIBlocks.ToArray();

			BXIdentity ident = principal.Identity as BXIdentity;
			if (ident == null)
				return availableIBlocks.ToArray();

			// When the ID being checked is the current principal's own (0 for an anonymous user),
			// the in-memory principal is used. Any other user ID is resolved through a database
			// lookup.
			if (!ident.IsAuthenticated && checkPermissionsUserId == 0 || ident.IsAuthenticated && checkPermissionsUserId == ident.Id)
			{
				string[] roles = principal.GetOperatableExternalIds(operationNames);
				// A single role of "0" means the operation is granted for every block. It sets
				// allIBlocks, and the returned array stays empty.
				if (roles.Length == 1 && "0".Equals(roles[0], StringComparison.InvariantCultureIgnoreCase))
				{
					allIBlocks = true;
				}
				else
				{
					foreach (string r in roles)
					{
						int iblockId;
						if (int.TryParse(r, out iblockId))
							availableIBlocks.Add(iblockId);
					}
				}
			}
			else
			{
				BXRoleOperationWorkCollection operationWorkList = BXAuthorizationManager.GetUserOperationsList(checkPermissionsUserId, operationNames);
				foreach (BXRoleOperationWork operationWork in operationWorkList)
				{
					// An operation with neither a module nor an external ID is an unrestricted
					// grant. It covers all blocks, so the loop stops there.
					if (String.IsNullOrEmpty(operationWork.WorkModuleId) && String.IsNullOrEmpty(operationWork.WorkExternalId))
					{
						allIBlocks = true;
						break;
					}

					int iblockId;
					if (int.TryParse(operationWork.WorkExternalId, out iblockId))
						availableIBlocks.Add(iblockId);
				}
			}


			return availableIBlocks.ToArray();
		}
		#endregion

		#region append/remove tables
		/// <summary>
		/// Returns a tree of information block sections using static method of the <see cref="BXIBlockSection.GetTree(int, int)"/> class.
		/// </summary>
		/// <param name="depthLevel">The depth limit of the sections selection.</param>
		/// <returns>
		/// An instance of <see cref="BXIBlockSectionCollection"/> class with the data.
		/// </returns>
		public BXIBlockSectionCollection GetTree(int depthLevel)
		{
			return BXIBlockSection.GetTree(this.Id, depthLevel);
		}
		#endregion

		#region event handlers
		/// <summary>
		/// Schedules an agent that synchronizes the search index with the content of the block elements.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			// Runs after every successful update. Auto mode builds the index when the block is
			// active and indexed, and removes it otherwise.
			BXSchedulerAgent agent = new BXSchedulerAgent();
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Auto.ToString("G"));
			agent.Parameters.Add("IBlockId", this.Id);
			agent.StartTime = System.DateTime.Now;

			agent.Save();
		}

		/// <summary>
		/// Deletes added elements, sections, and removes the entity from the lists with permissions.
		/// </summary>
		/// <param name="conn">An instance of <see cref="BXSqlConnection"/> class that is created when a database transaction starts.</param>
		/// <param name="trans">An instance of <see cref="BXSqlTransaction"/> class containing database transaction.</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
#region delete root sctions of info block
			// Only depth-1 sections are fetched. Nested sections are expected to go with their
			// root section's Delete.
			BXFilter f0 = new BXFilter(
				new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.EQ, Id),
				new BXFilterItem(BXIBlockSection.Fields.DepthLevel, BXSqlFilterOperators.EQ, 1)
			);
			BXIBlockSectionCollection s0 = BXIBlockSection.GetList(f0, null, new BXSelect(BXIBlockSection.Fields.ID), null);
			foreach (BXIBlockSection section in s0)
				section.Delete();
#endregion

#region delete infoblock elements
			BXFilter f1 = new BXFilter(
				new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.EQ, Id)
			);
			BXIBlockElementCollection s1 = BXIBlockElement.GetList(f1, null, new BXSelect(BXIBlockElement.Fields.ID), null);
			foreach (BXIBlockElement elem in s1)
				elem.Delete();
#endregion

			// Permission links are keyed by the block ID as a string. They are removed after the
			// content, during the same delete.
			Nordenex.Security.BXRoleManager.RemoveRoleFromOperations("iblock", this.Id.ToString());
			Nordenex.Security.BXRoleManager.RemoveRoleFromTasks("iblock", this.Id.ToString());

			BXCustomEntityManager.RemoveEntity(BXIBlockElement.GetCustomFieldsKey(this.Id), trans);
		}

		/// <summary>
		/// Deletes the agent index the contents of this entity.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			BXSchedulerAgent agent = new BXSchedulerAgent();
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Remove.ToString("G"));
			agent.Parameters.Add("IBlockId", this.Id);
			agent.StartTime = System.DateTime.Now;

			agent.Save();
		}
		#endregion

		#region properties
		protected override string CustomFieldsKey
		{
			get
			{
				// A block that has not been saved yet has no custom-fields key.
				if (Id > 0)
					return String.Format("IBlock_{0}", Id);
				return null;
			}
		}

		public override BXCustomPropertyCollection CustomValues
		{
			get { return null; }
		}
		#endregion

		#region methods
		protected override BXModifyStatus VerifyEntry()
		{
			// The captions object is serialized back into the XML field before validation, so
			// edits made through CaptionsInfo are persisted on save.
			XmlCaptionsInfo = CaptionsInfo.Save();

			return base.VerifyEntry();
		}
		#endregion

		#region nested classes
		#region constants
		public static class Operations
		{
			/// <summary>
			/// Operation for viewing information blocks on the public part.
			/// </summary>
			public const string IBlockPublicRead = "IBlockRead";

			/// <summary>
			/// Operation for viewing information blocks on the adminpart.
			/// </summary>
			public const string IBlockAdminRead = "IBlockView";

			/// <summary>
			/// Operation for editing information block elements in the administrative part.
			/// </summary>
			public const string IBlockModifyElements = "IBlockModifyElements";

			/// <summary>
			/// Operionation for editing information block sections in the administrative part.
			/// </summary>
			public const string IBlockModifySections = "IBlockModifyStructure";

			/// <summary>
			/// Operation for editing information block in the administrative part.
			/// </summary>
			public const string IBlockManageAdmin = "IBlockAdmin";
		}
		#endregion

		#region agent
		public enum IndexSynchronizerAction
		{
			Auto = 1,
			Build = 2,
			Remove = 3,
			Rebuild = 4
		}

		public class IndexSynchronizer : IBXAgentExecutor
		{
			/// <summary>
			/// Number of elements indexed in each agent run.
			/// </summary>
			private const int KSelection = 50;

			private BXSchedulerAgent _agent = null;
			public BXSchedulerAgent Agent { get { return _agent; } }
			private BXParamsBag<object> _parameters = null;

			private int? _blockId = null;
			public int BlockId
			{
				// The ID is read from the parameters once and cached. It is 0 when the parameters
				// are missing, and 0 is not cached.
				get { return _blockId ?? (_parameters == null ? 0 : (_blockId = _parameters.GetInt("IBlockId", 0)).Value); }
			}

			private BXIBlock _block = null;
			private bool _blockIsGot = false;
			public BXIBlock Block
			{
				get
				{
					if (_blockIsGot)
						return _block;

					if (BlockId <= 0)
					{
						_blockIsGot = true;
						return _block = null;
					}

					BXFilter f = new BXFilter(new BXFilterItem(BXIBlock.Fields.ID, BXSqlFilterOperators.EQ, BlockId));
					// Only Active and IndexContent are selected, so this Block instance is
					// suitable only for the indexing checks made in this class.
					BXIBlockCollection c = BXIBlock.GetList(f, null, new BXSelect(BXIBlock.Fields.Active, BXIBlock.Fields.IndexContent), new BXQueryParams(new BXPagingOptions(0, 1)));
					_blockIsGot = true;
					BXIBlock block = c.Count > 0 ? c[0] : null;

					return _block = block;
				}
			}

			private int? _elementId = null;
			public int ElementId
			{
				get { return _elementId ?? (_parameters == null ? 0 : (_elementId = _parameters.GetInt("ElementId", 0)).Value); }
				// The setter writes the agent parameter, not the cached field. The getter keeps
				// returning the value it read first.
				set { if (_agent != null) _agent.Parameters["ElementId"] = value; }
			}

			private IndexSynchronizerAction? _action = null;
			public IndexSynchronizerAction Action
			{
				// A stored action name that is not an IndexSynchronizerAction member makes
				// Enum.Parse throw. Without a stored name the action defaults to Auto.
				get { return _action ?? (_parameters == null ? IndexSynchronizerAction.Auto : (_action = (IndexSynchronizerAction)Enum.Parse(typeof(IndexSynchronizerAction), _parameters.GetString("Action", IndexSynchronizerAction.Auto.ToString("G")))).Value); }
			}

			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				if (agent == null)
					throw new ArgumentNullException("agent");

				this._agent = agent;
				this._parameters = parameters;

				if (BlockId <= 0)
					return Terminate();

				ResolveContentPresence();
				// If the search service cannot be reached or no handler reports success, the agent
				// deletes itself without creating or removing any index content.
				if (!IsContentPresenceResolved)
					return Terminate();

				if (Action == IndexSynchronizerAction.Auto)
					return Block == null ? Terminate() : (Block.Active && Block.IndexContent ? BuildIndex() : RemoveIndex(true));

				if (Action == IndexSynchronizerAction.Build)
					return BuildIndex();

				if (Action == IndexSynchronizerAction.Remove)
					return RemoveIndex(true);

				if (Action == IndexSynchronizerAction.Rebuild)
					return RebuildIndex();

				return Terminate();
			}

			/// <summary>
			/// Deleting the agent and returning false ends the scheduled job. Returning true
			/// elsewhere keeps it for another run.
			/// </summary>
			private bool Terminate()
			{
				if (_agent != null)
					_agent.Delete();
				return false;
			}

			/// <summary>
			/// null means not checked yet. false means the check failed or no handler reported
			/// success.
			/// </summary>
			private bool? _isContentPresenceResolved = null;
			/// <summary>
			/// Возвращает признак того, что наличие контентной бд отработано или нет.
			/// В случае, если бд не отработана, контент нельзя ни создавать, ни удалять.
			/// </summary>
			public bool IsContentPresenceResolved
			{
				get { return _isContentPresenceResolved ?? false; }
			}

			private bool _hasContent = false;
			/// <summary>
			/// Определяет наличие контента в поисковой базе данных.
			/// </summary>
			public bool HasContent
			{
				get
				{
					ResolveContentPresence();
					return _hasContent;
				}
			}

			public void ResolveContentPresence()
			{
				// The result is computed once per executor. Later calls, including those made
				// through HasContent, reuse it.
				if (_isContentPresenceResolved.HasValue) return;

				// With no block ID the value stays null, so IsContentPresenceResolved reports
				// false.
				if (BlockId <= 0) return;
				try
				{
					BXCommand cm = new BXCommand("Nordenex.Search.HasContent")
						.AddP("moduleId", BXIBlockModuleConfiguration.ModuleId.ToLowerInvariant())
						.AddP("itemGroup", BlockId.ToString())
						.Send();
					// The first handler that reports success decides the result. If none succeeds,
					// presence stays unresolved, which blocks every later action.
					foreach (BXCommandResult cres in cm.CommandResultDictionary.Values)
					{
						// Failed handler results are skipped here.
						if (cres.CommandResult != BXCommandResultType.Success)
							continue;
						_hasContent = (bool)cres.Result;
						_isContentPresenceResolved = true;
						return;
					}
					_hasContent = false;
					_isContentPresenceResolved = false;
				}
				catch (Exception)
				{
					_hasContent = false;
					_isContentPresenceResolved = false;
				}
			}

			private bool BuildIndex()
			{
				// A build without a resume point stops when the index already holds content for
				// this block. A continuation run, where ElementId is greater than 0, goes on
				// regardless.
				if (Block == null || !Block.Active || !Block.IndexContent || HasContent && ElementId <= 0)
					return Terminate();

				BXFilter filter = new BXFilter();
				filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.EQ, BlockId));
				if (ElementId > 0)
					filter.Add(new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.GT, ElementId));
				filter.Add(new BXFilterItem(BXIBlockElement.Fields.Active, BXSqlFilterOperators.EQ, "Y"));
				BXIBlockElementCollection collElements = BXIBlockElement.GetList(filter,
						new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)), null,
						new BXQueryParams(new BXPagingOptions(0, KSelection)), BXTextEncoder.EmptyTextEncoder);

				BXIBlockElementIndexingCache cache = new BXIBlockElementIndexingCache();
				foreach (BXIBlockElement element in collElements)
					BXIBlockElement.IndexContent(element, cache);

				// A full page of 50 elements means more may follow. The last ID is stored as the
				// resume point and the agent reschedules itself by returning true. A shorter page
				// ends the run.
				if (collElements.Count == KSelection)
				{
					// Example: if a page covers elements 101..150, ElementId becomes 150, and the
					// next run selects only IDs greater than 150.
					ElementId = collElements[KSelection - 1].Id;
					Agent.StartTime = System.DateTime.Now;
					return true;
				}

				return Terminate();
			}

			private bool RemoveIndex(bool terminate)
			{
				if (HasContent)
				{
					// A failure from the search service is swallowed, so the agent still
					// terminates or proceeds as the caller asked.
					try
					{
						BXCommand cm = new BXCommand("Nordenex.Search.DeleteContent")
							.AddP("moduleId", BXIBlockModuleConfiguration.ModuleId.ToLowerInvariant())
							.AddP("itemGroup", BlockId.ToString())
							.Send();
					}
					catch (Exception)
					{
					}
				}

				return terminate ? Terminate() : true;
			}

			private bool RebuildIndex()
			{
				// The removal passes false so the agent is kept. The same agent is then turned
				// into a Build run three seconds later instead of being deleted.
				RemoveIndex(false);

				Agent.StartTime = System.DateTime.Now.AddSeconds(3);
				Agent.Parameters["Action"] = IndexSynchronizerAction.Build.ToString("G");
				return true;
			}
		} 
		#endregion
		#endregion
	}
}
