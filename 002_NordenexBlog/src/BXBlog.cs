/*
 * Maps a blog record onto the b_Blog table. The nested Scheme registers the columns plus two
 * joins: one to the BlogInCategory link rows and one to the owning blog user. The entity's
 * properties read and write those fields through the base class value store. Saving first runs
 * VerifyEntry, which rejects a blog without an owner and makes sure a blog user exists for that
 * owner before the base checks run. Deleting removes the blog's posts on the same connection and
 * transaction. Category membership is kept as a list of link entities, and editing it clears the
 * cached joined categories.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Blog {
	public class BXBlog : BXEntity<BXBlog, BXBlogCollection, BXBlog.Scheme> {
		#region Constructors

		public class Scheme : BXScheme<Scheme> {
			static Scheme() {
				SetTable("b_Blog", "Blog");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, false));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 2048, true));
				AddField("OwnerId", new BXTableField("OwnerId", SqlDbType.Int, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("DateCreated", new BXTableField("DateCreated", SqlDbType.DateTime, false));
				AddField("DateLastPosted", new BXTableField("DateLastPosted", SqlDbType.DateTime, false));
				// The trailing values 0, 0 and 10 on PostCount, CommentCount and Sort match the
				// defaults their getters fall back to when no value is loaded.
				AddField("PostCount", new BXTableField("PostCount", SqlDbType.Int, false, 0));
				AddField("CommentCount", new BXTableField("CommentCount", SqlDbType.Int, false, 0));
				AddField("Slug", new BXTableField("Slug", SqlDbType.NVarChar, 128, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				AddField("NotifyOfComments", new BXTableField("NotifyOfComments", SqlDbType.Bit, false, false));
				// Joins BXBlog2Category rows whose BlogId equals this blog's ID under the alias
				// "BC"; CategoryLinks and the Categories collection are built from this field.
				AddField(
					"Categories",
					new BXLinkedField<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>(
						"Categories",
						BXBlog2Category.Fields.BlogId,
						"ID",
						new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "BlogId", "BC", false)));

				// Joins BXBlogUser on OwnerId = ID under the alias "BO"; the Owner property reads
				// its result.
				AddField(
					"Owner",
					new BXSchemeField("Owner", typeof(BXBlogUser), new BXSchemeFieldBase.BXAssignField(SelectField("OwnerId"), "ID", "BO", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			/// <summary>
			/// Internal, so only code inside this assembly can filter or sort on the owner column
			/// through the scheme.
			/// </summary>
			internal BXSchemeFieldBase OwnerId { get { return GetField("OwnerId"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase DateCreated { get { return GetField("DateCreated"); } }
			public BXSchemeFieldBase DateLastPosted { get { return GetField("DateLastPosted"); } }
			public BXSchemeFieldBase PostCount { get { return GetField("PostCount"); } }
			public BXSchemeFieldBase CommentCount { get { return GetField("CommentCount"); } }
			public BXSchemeFieldBase Slug { get { return GetField("Slug"); } }
			/// <summary>
			/// Code is a second name for the Slug column, not a separate field.
			/// </summary>
			public BXSchemeFieldBase Code { get { return GetField("Slug"); } }

			public BXSchemeFieldBase NotifyOfComments { get { return GetField("NotifyOfComments"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXBlog2Category.Scheme Categories {
				// The cast relies on "Categories" having been registered as a BXLinkedField; it
				// returns the link entity's scheme so filters can reach fields of the link rows.
				get { return (BXBlog2Category.Scheme)((BXLinkedField)this.GetField("Categories")).Scheme; }
			}

			public BXBlogUser.Scheme Owner {
				get { return (BXBlogUser.Scheme)((BXSchemeField)this.GetField("Owner")).Scheme; }
			}
		}

		public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
		public override string EntityId { get { return "Blog"; } }
		#endregion

		/// <summary>
		/// Checks run in order: a missing owner (id 0 or negative) fails at once; then a blog user
		/// record is ensured for the owner, with any error wrapped as the inner exception of a Fail
		/// status; only then do the base checks run.
		/// </summary>
		protected override BXModifyStatus VerifyEntry() {
			int ownerId = this.OwnerId;
			if(ownerId <= 0)
				return new BXModifyStatus(BXModifyStatusResult.Fail,
					new Exception(BXBlogModule.GetMessage("Blog.VerificationError.OwnerIsNoAssigned")));

			try {
				BXBlogUser.EnsureCreated(ownerId);
			} catch(Exception x) {
				return new BXModifyStatus(BXModifyStatusResult.Fail,
					new Exception(BXBlogModule.GetMessage("VerificationError.BlogUserPresenceCheck"), x));
			}

			return base.VerifyEntry();
		}

		/// <summary>
		/// Posts are deleted on the caller's connection and transaction, so they are committed or
		/// rolled back together with the blog row.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran) {
			// 1. delete posts
			BXBlogPost.Delete(Id, con, tran);
		}

		#region Field Accessors
		/// <summary>
		/// Both dates get the same timestamp, so a new blog starts with DateLastPosted equal to
		/// DateCreated; DateLastPosted has no public setter to change it later.
		/// </summary>
		public BXBlog() {
			DateTime now = DateTime.Now;
			SetValue("DateCreated", now);
			SetValue("DateLastPosted", now);
		}
		
		public int Id {
			get { return this.GetValueOrDefault<int>("Id", 0); }
			set { SetValue("Id", value); }
		}

		public string Name {
			get {
				// The getter returns TextEncoder.Encode of the stored value, or of an empty string
				// when unset, while the setter stores the raw input. A value read back can
				// therefore differ from the one assigned.
				return TextEncoder.Encode(this.GetValueOrDefault("Name", string.Empty));
			}
			set { SetValue("Name", value); }
		}

		public string Description {
			get {
				return TextEncoder.Encode(this.GetValueOrDefault("Description", string.Empty));
			}
			set { SetValue("Description", value); }
		}

		/// <summary>
		/// Accepts only ASCII letters, hyphens and digits, one or more of them: "my-blog-2"
		/// matches, but "my blog" and "my_blog" do not.
		/// </summary>
		private static readonly Regex sRxSlug = new Regex(@"^[a-zA-Z\-\d]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		public static Regex SlugRegex { get { return sRxSlug; } }

		public string Slug {
			get { return this.GetValue<string>("Slug"); }
			// Rejects null or empty input before the pattern check, so each case raises its own
			// ArgumentException.
			set {
				if(string.IsNullOrEmpty(value))
					throw new ArgumentException("Slug value can not be empty!");

				if(!sRxSlug.IsMatch(value))
					throw new ArgumentException(string.Format("Value '{0}' contains not allowed characters!", value));

				SetValue("Slug", value);
			}
		}

		public string Code {
			// Delegates to Slug in both directions, so assignments through Code get the same
			// validation.
			get { return Slug; }
			set { Slug = value; }
		}

		public bool Active {
			// An unset Active reads as true, matching the column's declared default.
			get { return this.GetValueOrDefault("Active", true); }
			set { SetValue("Active", value); }
		}

		public DateTime DateCreated {
			get { return this.GetValue<DateTime>("DateCreated"); }
			set { SetValue("DateCreated", value); }
		}

		public DateTime DateLastPosted {
			// Read-only here, like PostCount and CommentCount: their values come from loaded rows
			// or, for this date, the constructor.
			get { return this.GetValue<DateTime>("DateLastPosted"); }
		}

		public int PostCount {
			get { return this.GetValueOrDefault("PostCount", 0); }
		}

		public int CommentCount {
			get { return this.GetValueOrDefault("CommentCount", 0); }
		}

		public bool NotifyOfComments {
			get { return this.GetValueOrDefault("NotifyOfComments", false); }
			set { SetValue("NotifyOfComments", value); }
		}

		public int Sort {
			get { return this.GetValueOrDefault("Sort", 10); }
			set { SetValue("Sort", value); }
		}

		public string XmlId {
			get {
				// Unlike Name and Description, this passes the raw stored value, which may be null
				// for this nullable column, straight to the encoder.
				return TextEncoder.Encode(this.GetValue<string>("XmlId"));
			}
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// The first read caches the result in values under "Categories", so later reads and
		/// SetCategoryIds work on the same collection instance.
		/// </summary>
		public BXBlog2CategoryCollection CategoryLinks {
			get {
				string propName = "Categories";

				object value;
				BXBlog2CategoryCollection categoryLinks = null;
				if(values.TryGetValue(propName, out value))
					categoryLinks = (BXBlog2CategoryCollection)value;

				if(categoryLinks != null)
					return categoryLinks;

				// Tries the join adapter first. If it does not execute, the getter falls back to
				// GetLinkedValue for the same property name.
				IBXJoinedEntityAdapter categoriesAdapter = Fields.CreateJoinStateAdapter("Categories");
				categoriesAdapter.Parent = this;
				if(categoriesAdapter.Execute()) {
					categoryLinks = new BXBlog2CategoryCollection();
					categoryLinks.AddRange(categoriesAdapter.GetResult<BXBlog2Category>());
				} else {
					categoryLinks = GetLinkedValue<BXBlog2CategoryCollection>(propName);
				}

				values[propName] = categoryLinks;
				return categoryLinks;
			}
		}

		/// <summary>
		/// Resolves categories through the link rows ("Categories/Category", keyed by CategoryId),
		/// using the "_BX_ORM_JOIN_CATEGORIES" key that SetCategoryIds removes so the next read is
		/// rebuilt.
		/// </summary>
		public BXBlogCategoryCollection Categories {
			get {
				return GetJoinedEntityCollection<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme,
					BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>(
					"_BX_ORM_JOIN_CATEGORIES", "Categories/Category", "CategoryId");
			}
		}

		/// <summary>
		/// Returns category ids that are associated with this blog.
		/// </summary>
		/// <returns>array of category ids</returns>
		public int[] GetCategoryIds() {
			// Ids keep the order of the link rows: links to categories 3 and 7 give [3, 7]. A
			// missing or empty collection gives an empty array rather than null.
			BXBlog2CategoryCollection categoryLinks = this.CategoryLinks;
			if(categoryLinks == null || categoryLinks.Count == 0)
				return new int[0];

			int[] categoryIds = new int[categoryLinks.Count];
			for(int i = 0; i < categoryLinks.Count; i++)
				categoryIds[i] = categoryLinks[i].CategoryId;

			return categoryIds;
		}

		/// <summary>
		/// Sets category ids for this blog.
		/// </summary>
		/// <param name="categoryIds">category ids</param>
		public void SetCategoryIds(int[] categoryIds) {
			if(categoryIds == null)
				throw new ArgumentNullException("categoryIds");

			// Clears and refills the cached link collection in place instead of replacing it, so
			// references obtained earlier from CategoryLinks see the new links.
			BXBlog2CategoryCollection categoryLinks = this.CategoryLinks;
			if(categoryLinks == null) {
				categoryLinks = new BXBlog2CategoryCollection();
				values["Categories"] = categoryLinks;
			} else {
				categoryLinks.Clear();
			}

			// Id is read at call time, so on a blog not yet saved the links carry BlogId 0.
			// Duplicates are not filtered: {5, 5} adds two links.
			int id = Id;
			foreach(int categoryId in categoryIds)
				categoryLinks.Add(new BXBlog2Category(id, categoryId));

			// Changing the collection does not go through SetValue, so the entity is marked
			// changed explicitly.
			IsDirty = true;

			// reset Categories property
			values.Remove("_BX_ORM_JOIN_CATEGORIES");
		}

		public int OwnerId {
			get { return this.GetValue<int>("OwnerId"); }
			set {
				SetValue("OwnerId", value, true);
				// Drops the cached joined owner so the next Owner read joins again with the new
				// id.
				values.Remove("Owner");
			}
		}

		public BXBlogUser Owner {
			get { return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>("Owner", "Owner", "OwnerId"); }
		}

		#endregion

		public static BXBlog GetBySlug(string slug) {
			return GetBySlug(slug, null, null, null);
		}

		/// <summary>
		/// Combines a slug equality filter with any extra filter items. It returns null when
		/// nothing matches, otherwise the first row of the unordered list.
		/// </summary>
		public static BXBlog GetBySlug(string slug, IEnumerable<IBXFilterItem> filter, BXSelect select, IBXTextEncoder textEncoder) {
			BXFilter f = new BXFilter();
			f.Add(new BXFilterItem(Fields.Slug, BXSqlFilterOperators.Equal, slug));
			if(filter != null)
				foreach(IBXFilterItem fi in filter)
					f.Add(fi);

			BXBlogCollection blogs = GetList(f, null, select, null, textEncoder);
			if(blogs.Count == 0)
				return null;

			return blogs[0];
		}

		#region Internals
		/// <summary>
		/// When no connection is passed, opens its own connection, discards any passed transaction
		/// and closes only that connection in the finally block. A caller's connection is left
		/// open.
		/// </summary>
		internal static void SynchronizeBlog(int blogId, BXSqlConnection con, BXSqlTransaction tran) {
			if(blogId <= 0)
				throw new ArgumentOutOfRangeException("blogId");

			bool closeConnection = false;
			try {
				if(con == null) {
					closeConnection = true;
					con = new BXSqlConnection();
					con.Open();
					tran = null;
				}

				BXSqlCommand cmd = new BXSqlCommand();
				cmd.Connection = con;
				if(tran != null)
					cmd.Transaction = tran;

				cmd.CommandText = "Blog_SynchronizeBlog";
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);

				cmd.ExecuteNonQuery();
			} finally {
				if(closeConnection && con != null && con.State == ConnectionState.Open)
					con.Close();
			}
		}
		#endregion

		/// <summary>
		/// Permission operation names that BXBlogAuthorization checks against the current
		/// principal.
		/// </summary>
		public static class Operations {
			public static readonly string Blogging = "BlogBlogging";
			public static readonly string BlogPublicView = "BlogPublicView";
			public static readonly string PostComment = "BlogPostComment";
			public static readonly string OwnCommentDelete = "BlogOwnCommentDelete";
			public static readonly string CommentDelete = "BlogCommentDelete";
			public static readonly string OwnBlogCommentDelete = "BlogOwnBlogCommentDelete";
			public static readonly string PostDelete = "BlogPostDelete";
			public static readonly string PostEdit = "BlogPostEdit";
			public static readonly string BlogApprove = "BlogApprove";
			public static readonly string UserIPView = "BlogUserIpView";
			public static readonly string AdminManagement = "BlogAdminManagement";

			/// <summary>
			/// Builds a new array on every call with all eleven operation names.
			/// </summary>
			public static string[] GetNames() {
				return new string[] { Blogging, BlogPublicView, PostComment, OwnCommentDelete, CommentDelete,
				OwnBlogCommentDelete, PostDelete, PostEdit, BlogApprove, UserIPView, AdminManagement };
			}
		}
	}

	public class BXBlogCollection : BXEntityCollection<BXBlog, BXBlogCollection, BXBlog.Scheme> { }
}
