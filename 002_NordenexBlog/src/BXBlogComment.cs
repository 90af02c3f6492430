/*
 * Stores blog comments in table b_BlogComment through the generic entity base. The nested Scheme
 * maps property keys to columns and joins, and typed properties read and write the shared values
 * dictionary. VerifyEntry fills author details and sets _synchronizeNestedSetsOnUpdate when
 * MarkedForDelete changes. The create, update and delete hooks then run the
 * BlogComment_SynchronizeNestedSets stored procedure on the caller's connection and transaction.
 * After a successful create or update, and after an instance delete, the owning post and blog are
 * resynchronized. The static Delete removes every comment of a post or blog with plain SQL and
 * runs none of these hooks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Blog
{
	public partial class BXBlogComment : BXEntity<BXBlogComment, BXBlogCommentCollection, BXBlogComment.Scheme>
	{
		/// <summary>
		/// Set by VerifyEntry only when MarkedForDelete differs from the stored row.
		/// UpdateAdditionalEntities reads it and clears it, so nested-set synchronization on update
		/// runs only for that change.
		/// </summary>
		bool _synchronizeNestedSetsOnUpdate = false;


		/// <summary>
		/// Both dates get the same local timestamp, so a fresh comment reports DateModified equal
		/// to DateCreated until an update stamps a new one.
		/// </summary>
		public BXBlogComment()
		{
			DateCreated = DateTime.Now;
			DateModified = DateCreated;
		}


		public override string ModuleId
		{
			get
			{
				return BXBlogModuleConfiguration.Id;
			}
		}


		public override string EntityId
		{
			get
			{
				return "BlogComment";
			}
		}


		/// <summary>
		/// Author fields are filled only when AuthorId is above zero and resolves to a user. A
		/// failure to ensure the blog user record is returned as an Error status wrapping the
		/// exception instead of being thrown. AuthorName and AuthorEmail are filled only when
		/// empty, so values set by the caller win.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			int authorId = AuthorId;
			BXUser author = authorId > 0? BXUser.GetById(authorId) : null;
			if (author != null)
			{
				try
				{
					BXBlogUser.EnsureCreated(authorId);
				}
				catch (Exception exception)
				{
					return new BXModifyStatus(BXModifyStatusResult.Error, new Exception(BXBlogModule.GetMessage("VerificationError.BlogUserPresenceCheck"), exception));
				}

				if (String.IsNullOrEmpty(GetValue<string>("AuthorName")))
				{
					SetValue("AuthorName", author.GetDisplayName());
				}

				if (String.IsNullOrEmpty(GetValue<string>("AuthorEmail")))
				{
					SetValue("AuthorEmail", author.Email);
				}
			}

			// For an existing comment the stored copy is loaded to compare MarkedForDelete, which
			// costs one extra read per update. A missing stored row leaves the flag unset.
			if (IsNew == false)
			{
				SetValue("DateModified", DateTime.Now);

				BXBlogComment oldComment = BXBlogComment.GetById(Id);
				if (oldComment != null && oldComment.MarkedForDelete != MarkedForDelete)
				{
					_synchronizeNestedSetsOnUpdate = true;
				}
			}
			
			return base.VerifyEntry();
		}


		/// <summary>
		/// Runs with the insert's connection and transaction. Id must be above zero here, or
		/// SynchronizeNestedSets throws ArgumentOutOfRangeException.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			SynchronizeNestedSets(Id, NestedSetsSynchronizationMode.Addition, conn, trans);
		}


		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (_synchronizeNestedSetsOnUpdate == false)
			{
				return;
			}

			SynchronizeNestedSets(Id, NestedSetsSynchronizationMode.Modification, conn, trans);
			// Cleared after use, so a later save of the same instance without a MarkedForDelete
			// change does not resynchronize again.
			_synchronizeNestedSetsOnUpdate = false;
		}


		/// <summary>
		/// The row is removed first, so the post and blog synchronization on the same connection
		/// and transaction see it gone. PostId and BlogId come from this instance's values.
		/// </summary>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			base.Delete(con, tran);

			BXBlogPost.SynchronizePost(PostId, BlogId, con, tran);
			BXBlog.SynchronizeBlog(BlogId, con, tran);
		}



		/// <summary>
		/// Uses the Deletion mode with the caller's connection and transaction, as part of the base
		/// delete.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			SynchronizeNestedSets(Id, NestedSetsSynchronizationMode.Deletion, con, tran);
		}


		/// <summary>
		/// Opens its own connection and passes a null transaction, so post and blog synchronization
		/// run outside the transaction that wrote the comment.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			using (BXSqlConnection conn = new BXSqlConnection())
			{
				conn.Open();

				BXBlogPost.SynchronizePost(PostId, BlogId, conn, null);
				BXBlog.SynchronizeBlog(BlogId, conn, null);
			}
		}


		/// <summary>
		/// Same as after creation: a fresh connection with no transaction, run even when the update
		/// skipped nested-set synchronization.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			using (BXSqlConnection conn = new BXSqlConnection())
			{
				conn.Open();

				BXBlogPost.SynchronizePost(PostId, BlogId, conn, null);
				BXBlog.SynchronizeBlog(BlogId, conn, null);
			}
		}


		/// <summary>
		/// Throws for a non-positive commentId before touching the database. With a null connection
		/// it opens one, uses it for this call alone and closes it in finally. A caller's
		/// connection is left open.
		/// </summary>
		internal static void SynchronizeNestedSets(int commentId, NestedSetsSynchronizationMode mode, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (commentId <= 0)
			{
				throw new ArgumentOutOfRangeException("commentId", "CommentId can not be less than or equal to zero!");
			}

			bool ownConnection = false;

			try
			{
				if (con == null)
				{
					ownConnection = true;
					con = new BXSqlConnection();
					con.Open();
				}

				BXSqlCommand command = new BXSqlCommand();
				command.Connection = con;
				
				// A transaction is attached only to a connection the caller supplied, because the
				// passed transaction cannot belong to a connection opened here.
				if (ownConnection == false && tran != null)
				{
					command.Transaction = tran;
				}

				command.CommandText = "BlogComment_SynchronizeNestedSets";
				command.CommandType = System.Data.CommandType.StoredProcedure;
				command.AddParameter("@Id", System.Data.SqlDbType.Int, commentId);
				// The mode is narrowed to byte before being sent as an Int parameter, so mode
				// values must lie in 0–255.
				command.AddParameter("@Mode", System.Data.SqlDbType.Int, (byte)mode);
				command.ExecuteNonQuery();
			}
			finally
			{
				if (ownConnection == true && con != null && con.State == System.Data.ConnectionState.Open)
				{
					con.Close();
				}
			}
		}


		/// <summary>
		/// postId takes precedence: postId 5 with blogId 2 deletes WHERE PostId = 5, and postId 0
		/// with blogId 2 deletes WHERE BlogId = 2. Both non-positive throws, naming postId. Nested
		/// sets, posts and blogs are not resynchronized here. Connection and transaction handling
		/// follow SynchronizeNestedSets.
		/// </summary>
		internal static void Delete(int postId, int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (postId <= 0 && blogId <= 0)
			{
				throw new ArgumentOutOfRangeException("postId", "Must be greater than zero!");
			}

			bool ownConnection = false;

			try
			{
				if (con == null)
				{
					ownConnection = true;
					con = new BXSqlConnection();
					con.Open();
				}

				BXSqlCommand command = con.CreateCommand();
				
				if (ownConnection == false && tran != null)
				{
					command.Transaction = tran;
				}

				command.CommandType = System.Data.CommandType.Text;
				if (postId > 0)
				{
					// The id is an int formatted into the SQL text, so only digits and a sign can
					// appear in it.
					command.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = {2};", Fields.FieldsTable, Fields.PostId.Name, postId.ToString());
				}
				else
				{
					command.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = {2};", Fields.FieldsTable, Fields.BlogId.Name, blogId.ToString());
				}

				command.ExecuteNonQuery();
			}
			finally
			{
				if (ownConnection == true && con != null && con.State == System.Data.ConnectionState.Open)
				{
					con.Close();
				}
			}
		}
	}


	public partial class BXBlogComment
	{
		/// <summary>
		/// The static constructor registers the table and every field once per type. Property keys
		/// are what the entity code uses, and column names can differ: key "Id" maps to column
		/// "ID", and key "Content" maps to column "Contents".
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogComment", "BlogComment");

				AddField("Id", new BXTableField("ID", System.Data.SqlDbType.Int, 0, false, true, true));
				AddField("ParentId", new BXTableField("ParentId", System.Data.SqlDbType.Int, false, 0));
				AddField("BlogId", new BXTableField("BlogId", System.Data.SqlDbType.Int, false));
				AddField("PostId", new BXTableField("PostId", System.Data.SqlDbType.Int, false));
				AddField("AuthorId", new BXTableField("AuthorId", System.Data.SqlDbType.Int, false));
				AddField("AuthorName", new BXTableField("AuthorName", System.Data.SqlDbType.NVarChar, 256, false));
				AddField("AuthorEmail", new BXTableField("AuthorEmail", System.Data.SqlDbType.NVarChar, 320, true));
				AddField("AuthorWebsite", new BXTableField("AuthorWebsite", System.Data.SqlDbType.NVarChar, 2048, true));
				AddField("AuthorBlogId", new BXTableField("AuthorBlogId", System.Data.SqlDbType.Int, false, 0));
				AddField("AuthorIP", new BXTableField("AuthorIP", System.Data.SqlDbType.NVarChar, 64, true));
				AddField("Content", new BXTableField("Contents", System.Data.SqlDbType.NVarChar, true));
				AddField("DateCreated", new BXTableField("DateCreated", System.Data.SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField("DateModified", new BXTableField("DateModified", System.Data.SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField("IsApproved", new BXTableField("IsApproved", System.Data.SqlDbType.Bit, false, false));
				AddField("MarkedForDelete", new BXTableField("MarkedForDelete", System.Data.SqlDbType.Bit, false, false));
				AddField("LeftMargin", new BXTableField("LeftMargin", System.Data.SqlDbType.Int, false, 0));
				AddField("RightMargin", new BXTableField("RightMargin", System.Data.SqlDbType.Int, false, 0));
				AddField("DepthLevel", new BXTableField("DepthLevel", System.Data.SqlDbType.Int, false, 0));
				AddField("RootNodeIndex", new BXTableField("RootNodeIndex", System.Data.SqlDbType.Int, false, 0));
				AddField("LiveRootNodeIndex", new BXTableField("LiveRootNodeIndex", System.Data.SqlDbType.Int, false, 0));
				AddField("XmlId", new BXTableField("XmlId", System.Data.SqlDbType.VarChar, 256, true));

				// Parent, Author and AuthorBlog use a left join, so a comment with no matching row
				// still loads. Post and Blog are declared without a join type. Each join gets its
				// own alias so the two BXBlog joins do not clash.
				AddField("Parent", new BXSchemeField("Parent", typeof(BXBlogComment), new BXSchemeFieldBase.BXAssignField(SelectField("ParentId"), "ID", "CPC", false, BXSchemeJoinType.Left)));
				AddField("Post", new BXSchemeField("Post", typeof(BXBlogPost), new BXSchemeFieldBase.BXAssignField(SelectField("PostId"), "ID", "CP", false)));
				AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "CB", false)));
				AddField("Author", new BXSchemeField("Author", typeof(BXBlogUser), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "CA", false, BXSchemeJoinType.Left)));
				AddField("AuthorBlog", new BXSchemeField("AuthorBlog", typeof(BXBlog), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorBlogId"), "ID", "CAB", false, BXSchemeJoinType.Left)));
			}


			public BXSchemeFieldBase Id
			{
				get
				{
					return GetField("Id");
				}
			}
			
			
			internal BXSchemeFieldBase ParentId
			{
				get
				{
					return GetField("ParentId");
				}
			}


			public BXBlogComment.Scheme Parent
			{
				get
				{
					return (BXBlogComment.Scheme)((BXSchemeField)GetField("Parent")).Scheme;
				}
			}


			internal BXSchemeFieldBase BlogId
			{
				get
				{
					return GetField("BlogId");
				}
			}


			public BXBlog.Scheme Blog
			{
				get
				{
					return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme;
				}
			}


			internal BXSchemeFieldBase PostId
			{
				get
				{
					return GetField("PostId");
				}
			}


			public BXBlogPost.Scheme Post
			{
				get
				{
					return (BXBlogPost.Scheme)((BXSchemeField)GetField("Post")).Scheme;
				}
			}


			internal BXSchemeFieldBase AuthorId
			{
				get
				{
					return GetField("AuthorId");
				}
			}


			public BXBlogUser.Scheme Author
			{
				get
				{
					return (BXBlogUser.Scheme)((BXSchemeField)GetField("Author")).Scheme;
				}
			}


			public BXSchemeFieldBase AuthorName
			{
				get
				{
					return GetField("AuthorName");
				}
			}


			public BXSchemeFieldBase AuthorEmail
			{
				get
				{
					return GetField("AuthorEmail");
				}
			}


			public BXSchemeFieldBase AuthorWebsite
			{
				get
				{
					return GetField("AuthorWebsite");
				}
			}


			public BXSchemeFieldBase AuthorIP
			{
				get
				{
					return GetField("AuthorIP");
				}
			}


			public BXBlog.Scheme AuthorBlog
			{
				get
				{
					return (BXBlog.Scheme)((BXSchemeField)GetField("AuthorBlog")).Scheme;
				}
			}


			public BXSchemeFieldBase Content
			{
				get
				{
					return GetField("Content");
				}
			}


			public BXSchemeFieldBase DateCreated
			{
				get
				{
					return GetField("DateCreated");
				}
			}


			public BXSchemeFieldBase DateModified
			{
				get
				{
					return GetField("DateModified");
				}
			}


			public BXSchemeFieldBase IsApproved
			{
				get
				{
					return GetField("IsApproved");
				}
			}


			public BXSchemeFieldBase MarkedForDelete
			{
				get
				{
					return GetField("MarkedForDelete");
				}
			}


			public BXSchemeFieldBase LeftMargin
			{
				get
				{
					return GetField("LeftMargin");
				}
			}


			public BXSchemeFieldBase RightMargin
			{
				get
				{
					return GetField("RightMargin");
				}
			}


			public BXSchemeFieldBase DepthLevel
			{
				get
				{
					return GetField("DepthLevel");
				}
			}


			public BXSchemeFieldBase RootNodeIndex
			{
				get
				{
					return GetField("RootNodeIndex");
				}
			}


			public BXSchemeFieldBase LiveRootNodeIndex
			{
				get
				{
					return GetField("LiveRootNodeIndex");
				}
			}


			public BXSchemeFieldBase XmlId
			{
				get
				{
					return GetField("XmlId");
				}
			}
		}
	}



	public partial class BXBlogComment
	{
		/// <summary>
		/// Id can be assigned only while the entity is new. A missing value reads as 0.
		/// </summary>
		public int Id
		{
			get
			{
				return GetValueOrDefault("Id", 0);
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("Id can be set for new entities only!");
				}
				SetValue("Id", value);
			}
		}


		public int ParentId
		{
			get
			{
				return GetValueOrDefault("ParentId", 0);
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("ParentId can be set for new entities only!");
				}

				SetValue("ParentId", value);
				// The cached Parent is dropped so the next read loads the comment matching the new
				// ParentId.
				values.Remove("Parent");
			}
		}


		public BXBlogComment Parent
		{
			get
			{
				return GetJoinedEntity<BXBlogComment, BXBlogCommentCollection, Scheme>("Parent", "Parent", "ParentId");
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("Parent can be set for new entities only!");
				}

				// A reply inherits PostId and BlogId from its parent, so it stays in the same
				// post. Assigning null removes all three ids. Cached Post and Blog are dropped in
				// both cases.
				SetValue("Parent", value);
				if (value != null)
				{
					SetValue("ParentId", value.Id);
					SetValue("PostId", value.PostId);
					SetValue("BlogId", value.BlogId);
				}
				else
				{
					values.Remove("ParentId");
					values.Remove("PostId");
					values.Remove("BlogId");
				}
				values.Remove("Post");
				values.Remove("Blog");
			}
		}
		
		
		/// <summary>
		/// Like the other key setters, this works only on new entities and invalidates the cached
		/// joined Blog.
		/// </summary>
		public int BlogId
		{
			get
			{
				return GetValueOrDefault("BlogId", 0);
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("BlogId can be set for new entities only!");
				}

				SetValue("BlogId", value);
				values.Remove("Blog");
			}
		}


		public BXBlog Blog
		{
			get
			{
				return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId");
			}
		}


		public int PostId
		{
			get
			{
				return GetValueOrDefault("PostId", 0);
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("PostId can be set for new entities only!");
				}

				SetValue("PostId", value);
				values.Remove("Post");
			}
		}


		public BXBlogPost Post
		{
			get
			{
				return GetJoinedEntity<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>("Post", "Post", "PostId");
			}
			set
			{
				if (IsNew == false)
				{
					throw new InvalidOperationException("Post can be set for new entities only!");
				}

				// PostId and BlogId are taken from the post. Null removes both, and the cached
				// Blog is always dropped.
				SetValue("Post", value);
				if (value != null)
				{
					SetValue("PostId", value.Id);
					SetValue("BlogId", value.BlogId);
				}
				else
				{
					values.Remove("PostId");
					values.Remove("BlogId");
				}
				values.Remove("Blog");
			}
		}


		/// <summary>
		/// Unlike the post and parent keys, the author can be changed after creation.
		/// </summary>
		public int AuthorId
		{
			get
			{
				return GetValueOrDefault("AuthorId", 0);
			}
			set
			{
				SetValue("AuthorId", value);
				values.Remove("Author");
			}
		}


		public BXBlogUser Author
		{
			get
			{
				// An AuthorId below 1 returns null without querying the join.
				if (AuthorId < 1)
				{
					return null;
				}
				return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>("Author", "Author", "AuthorId");
			}
			set
			{
				// A non-null author overwrites AuthorName and AuthorEmail from its user, using
				// DisplayName; VerifyEntry instead uses GetDisplayName() and fills only empty
				// fields. A null author removes AuthorId but keeps the name and email.
				SetValue("Author", value);
				if (value != null)
				{
					SetValue("AuthorId", value.Id);

					BXUser user = value.User;
					if (user != null)
					{
						SetValue("AuthorName", user.DisplayName);
						SetValue("AuthorEmail", user.Email);
					}
				}
				else
				{
					values.Remove("AuthorId");
				}
			}
		}


		public string AuthorName
		{
			get
			{
				return GetValue<string>("AuthorName");
			}
			set
			{
				SetValue("AuthorName", value);
			}
		}


		public string AuthorEmail
		{
			get
			{
				return GetValue<string>("AuthorEmail");
			}
			set
			{
				SetValue("AuthorEmail", value);
			}
		}


		public string AuthorWebsite
		{
			get
			{
				return GetValue<string>("AuthorWebsite");
			}
			set
			{
				SetValue("AuthorWebsite", value);
			}
		}


		public int AuthorBlogId
		{
			get
			{
				return GetValueOrDefault("AuthorBlogId", 0);
			}
			set
			{
				SetValue("AuthorBlogId", value);
				values.Remove("AuthorBlog");
			}
		}


		public BXBlog AuthorBlog
		{
			get
			{
				// An AuthorBlogId below 1 returns null without loading; the setter mirrors the
				// Author key handling.
				if (AuthorBlogId < 1)
				{
					return null;
				}
				return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("AuthorBlog", "AuthorBlog", "AuthorBlogId");
			}
			set
			{
				SetValue("AuthorBlog", value);
				if (value != null)
				{
					SetValue("AuthorBlogId", value.Id);
				}
				else
				{
					values.Remove("AuthorBlogId");
				}
			}
		}


		public string AuthorIP
		{
			get
			{
				return GetValue<string>("AuthorIP");
			}
			set
			{
				SetValue("AuthorIP", value);
			}
		}


		public string Content
		{
			get
			{
				// A missing value reads as an empty string, never null.
				return GetValueOrDefault("Content", string.Empty);
			}
			set
			{
				SetValue("Content", value);
			}
		}


		public DateTime DateCreated
		{
			get
			{
				// If the value is absent, each read returns the current time, so repeated reads
				// can differ.
				return GetValueOrDefault("DateCreated", DateTime.Now);
			}
			set
			{
				SetValue("DateCreated", value);
			}
		}


		public DateTime DateModified
		{
			get
			{
				object value;
				// An absent DateModified falls back to DateCreated. A present value is cast
				// directly to DateTime.
				if (values.TryGetValue("DateModified", out value) == false)
				{
					return DateCreated;
				}
				return (DateTime)value;
			}
			set
			{
				SetValue("DateModified", value);
			}
		}


		public bool IsApproved
		{
			get
			{
				return GetValueOrDefault("IsApproved", false);
			}
			set
			{
				SetValue("IsApproved", value);
			}
		}


		public bool MarkedForDelete
		{
			get
			{
				return GetValueOrDefault("MarkedForDelete", false);
			}
			set
			{
				SetValue("MarkedForDelete", value);
			}
		}



		/// <summary>
		/// The nested-set properties have no setters; their values arrive only from loaded rows,
		/// and each reads as 1 when absent.
		/// </summary>
		public int LeftMargin
		{
			get
			{
				return GetValueOrDefault("LeftMargin", 1);
			}
		}


		public int RightMargin
		{
			get
			{
				return GetValueOrDefault("RightMargin", 1);
			}
		}


		public int DepthLevel
		{
			get
			{
				return GetValueOrDefault("DepthLevel", 1);
			}
		}


		public int RootNodeIndex
		{
			get
			{
				return GetValueOrDefault("RootNodeIndex", 1);
			}
		}


		public int LiveRootNodeIndex
		{
			get
			{
				return GetValueOrDefault("LiveRootNodeIndex", 1);
			}
		}


		public string XmlId
		{
			get
			{
				// The getter returns the stored value passed through TextEncoder.Encode, while the
				// setter stores it raw, so a read after a write can return different text.
				return TextEncoder.Encode(GetValue<string>("XmlId"));
			}
			set
			{
				SetValue("XmlId", value);
			}
		}
	}
}
