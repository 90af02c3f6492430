/*
 * Maps a blog category onto the b_BlogCategory table through the ORM scheme and exposes its
 * fields, along with the sites the category belongs to, which are stored as BXBlogCategory2Site
 * link rows. The link rows are cached in the shared values dictionary. SiteLinks loads them once,
 * and SetSiteIds rewrites them and drops the cached site join so that Sites is rebuilt. On delete,
 * a stored procedure keyed by the category id runs on the delete's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services.Text;

namespace Nordenex.Blog
{
	/// <summary>
	/// Blog category.
	/// </summary>
	public class BXBlogCategory : BXEntity<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme>
	{
		#region Class BXBlogCategory.Scheme
		public new class Scheme : BXScheme<BXBlogCategory.Scheme>
		{
			static Scheme()
			{
				// The table alias is given only when the scheme selects every field with an alias;
				// otherwise null is passed.
				SetTable("b_BlogCategory", UseAliasForAllSelectedFields ? "BlogCategory" : null);
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, /*isKey*/true, /*isIdentity*/true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, /*allowNulls*/false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, /*allowNulls*/false, /*defaultValue*/10));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				// Joins this category's Id to the CategoryId column of the link table, so Sites
				// selects the link rows whose CategoryId equals this entity's ID.
				AddField("Sites", new BXLinkedField<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>("Sites", BXBlogCategory2Site.Fields.CategoryId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "CategoryId", "CS", false)));
			}

			/// <summary>
			/// Primary key.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			/// <summary>
			/// Name of blog category.
			/// </summary>
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			/// <summary>
			/// Sorting order.
			/// </summary>
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			/// <summary>
			/// Any external id.
			/// </summary>
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }

			/// <summary>
			/// Defined blogs categories sites.
			/// </summary>
			public BXBlogCategory2Site.Scheme Sites { get { return (BXBlogCategory2Site.Scheme)((BXLinkedField)GetField("Sites")).Scheme; } }
		}
		#endregion /* Class BXBlogCategory.Scheme */

		#region Properties
		public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
		public override string EntityId { get { return "BXBlogCategory"; } }

		/// <summary>
		/// Primary key.
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("Id"); }
			set { SetValue("Id", value); }
		}

		/// <summary>
		/// Name of blog category.
		/// </summary>
		public string Name
		{
			// Reading passes the stored name through the entity's text encoder and gives an empty
			// string when no value is set; the setter stores the raw value.
			get { return this.TextEncoder.Encode(GetValueOrDefault<string>("Name", string.Empty)); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Sorting order.
		/// </summary>
		public int Sort
		{
			// Falls back to 10 when unset, the same default the scheme declares for the column.
			get { return GetValueOrDefault<int>("Sort", 10); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Any external id.
		/// </summary>
		public string XmlId
		{
			get { return this.TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Defined blogs categories sites.
		/// </summary>
		public BXBlogCategory2SiteCollection SiteLinks
		{
			get
			{
				const string key = "Sites";
				object val;
				BXBlogCategory2SiteCollection result = null;
				// A cached collection under "Sites" is returned as is; a missing or null entry
				// falls through to loading.
				if (this.values.TryGetValue(key, out val))
				{
					result = (BXBlogCategory2SiteCollection)val;
				}
				if (result != null)
				{
					return result;
				}
				// Prefers link rows already fetched by a join; if the adapter cannot supply them,
				// they are loaded through GetLinkedValue. The result is cached under "Sites", and
				// a null result is loaded again on the next read.
				IBXJoinedEntityAdapter adapter = BXBlogCategory.Fields.CreateJoinStateAdapter("Sites");
				adapter.Parent = this;
				if (adapter.Execute())
				{
					result = new BXBlogCategory2SiteCollection();
					result.AddRange(adapter.GetResult<BXBlogCategory2Site>());
				}
				else
				{
					result = GetLinkedValue<BXBlogCategory2SiteCollection>(key);
				}
				this.values[key] = result;
				return result;
			}
		}
		/// <summary>
		/// The first argument is the values key that SetSiteIds removes, which forces this
		/// collection to be rebuilt from the new links through the link rows' Site field.
		/// </summary>
		public BXSiteCollection Sites { get { return GetJoinedEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme, BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>("_BX_ORM_JOIN_SITES", "Sites/Site", "SiteId"); } }
		/// <summary>
		/// Gets defined blog sites ids.
		/// </summary>
		/// <returns>Array of ids.</returns>
		public string[] GetSiteIds()
		{
			// Returns an empty array rather than null when there are no links; otherwise the ids
			// keep link order, so links for "s1" and "s2" give {"s1","s2"}.
			var links = this.SiteLinks;
			if (links == null || links.Count == 0)
			{
				return new string[0];
			}
			string[] siteIds = new string[links.Count];
			for (int i = 0; i < links.Count; i++)
			{
				siteIds[i] = links[i].SiteId;
			}
			return siteIds;
		}

		/// <summary>
		/// Sets blog sites list.
		/// </summary>
		/// <param name="siteIds">Array of ids.</param>
		public void SetSiteIds(string[] siteIds)
		{
			if (siteIds == null)
			{
				throw new ArgumentNullException("siteIds");
			}
			// Existing links are cleared in place, so the collection cached by SiteLinks is
			// reused; if none could be loaded, a new one is stored under "Sites".
			var links = this.SiteLinks;
			if (links == null)
			{
				links = new BXBlogCategory2SiteCollection();
				this.values["Sites"] = links;
			}
			else
			{
				links.Clear();
			}
			// Each new link is built with the Id read here, and duplicate ids in the array produce
			// duplicate links.
			int id = this.Id;
			foreach (string siteId in siteIds)
			{
				links.Add(new BXBlogCategory2Site(id, siteId));
			}
			// Marks the entity dirty and drops the cached site join so the next Sites read is
			// rebuilt from the new links.
			this.IsDirty = true;
			this.values.Remove("_BX_ORM_JOIN_SITES");
		}
		#endregion /* Properties */

		#region Service methods
		/// <summary>
		/// Runs on the caller's connection and transaction, so the stored procedure's changes
		/// commit or roll back with the rest of that work.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			using (BXSqlCommand command = new BXSqlCommand("BlogCategory_DeleteBlogInCategory", con, tran))
			{
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@CategoryId", SqlDbType.Int, this.Id);
				command.ExecuteNonQuery();
			}
		}
		#endregion /* Service methods */
	}

	/// <summary>
	/// Set of <see cref="BXBlogCategory"/>.
	/// </summary>
	public class BXBlogCategoryCollection : BXEntityCollection<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme>
	{}
}
