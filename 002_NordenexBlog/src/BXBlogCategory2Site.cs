using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	/// <summary>
	/// Blog categories and sites link.
	/// </summary>
	public class BXBlogCategory2Site : BXLinkedEntity<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>
	{
		#region Class BXBlogCategory2Site.Scheme
		public new class Scheme : BXScheme<BXBlogCategory2Site.Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogCategoryInSite", UseAliasForAllSelectedFields ? "BlogCategoryInSite" : null);
				// Category and site ids together form the link; neither may be null.
				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, /*allowNulls*/false));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, /*allowNulls*/false));
				// Joins the site by SiteId equal to the site's ID.
				AddField("Site", new BXSchemeField("Site", typeof(BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "BlogCategoryInSite_Site", true)));
			}

			/// <summary>
			/// Category id.
			/// </summary>
			public BXSchemeFieldBase CategoryId { get { return GetField("CategoryId"); } }
			/// <summary>
			/// Site id.
			/// </summary>
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			/// <summary>
			/// Defined site.
			/// </summary>
			public BXSite.Scheme Site { get { return (BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme; } }
		}
		#endregion /* Scheme */

		#region Constructors
		/// <summary>
		/// Initializes a new instance of BXBlogCategory2Site class.
		/// </summary>
		public BXBlogCategory2Site() { }

		/// <summary>
		/// Initializes a new instance of BXBlogCategory2Site class.
		/// </summary>
		/// <param name="categoryId">Blog category id.</param>
		/// <param name="siteId">Blog site id.</param>
		public BXBlogCategory2Site(int categoryId, string siteId)
		{
			this.CategoryId = categoryId;
			this.SiteId = siteId;
		}

		/// <summary>
		/// Initializes a new instance of BXBlogCategory2Site class.
		/// </summary>
		/// <param name="siteId">Blog category site id.</param>
		public BXBlogCategory2Site(string siteId)
		{
			// Leaves CategoryId unset, for links whose category is assigned later.
			this.SiteId = siteId;
		}
		#endregion /* Constructors */

		#region Properties
		public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
		public override string EntityId { get { return "BXBlogCategorySite"; } }

		/// <summary>
		/// Category id.
		/// </summary>
		public int CategoryId
		{
			get { return GetValue<int>("CategoryId"); }
			// Protected so outside code sets the category only through a constructor.
			protected set { SetValue("CategoryId", value); }
		}
		/// <summary>
		/// Site id.
		/// </summary>
		public string SiteId
		{
			// Encoded on read, so the returned id may differ from the stored raw value.
			get { return this.TextEncoder.Encode(GetValue<string>("SiteId")); }
			set { SetValue("SiteId", value); }
		}

		#endregion
	}

	/// <summary>
	/// Set of <see cref="BXBlogCategory2Site"/>.
	/// </summary>
	public class BXBlogCategory2SiteCollection : BXEntityCollection<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>
	{}
}
