using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents the blog post.
	/// </summary>
	public class BXBlogPost : BXEntity<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogPost"/> class.
		/// </summary>
		public BXBlogPost()
		{
			// The default constructor stamps creation time, and publication time starts equal to
			// it so a new post has both dates set before saving.
			DateCreated = DateTime.Now;
			// Copying DateCreated rather than calling DateTime.Now again keeps the two dates
			// exactly equal.
			DatePublished = DateCreated;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogPost"/> class.
		/// </summary>
		public BXBlogPost(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }

		/// <summary>
		/// Gets the identifier of the module.
		/// </summary>
		/// <value>The identifier of the module.</value>
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		/// <summary>
		/// Gets the entity name.
		/// </summary>
		/// <value>The entity name.</value>
		public override string EntityId
		{
			get { return "BlogPost"; }
		}

		/// <summary>
		/// Verifies the values got from outer source are valid.
		/// </summary>
		/// <returns>The result of checking validity.</returns>
		protected override BXModifyStatus VerifyEntry()
		{
			// Only a positive AuthorId is looked up; zero or a negative id is treated as no author
			// and fails verification.
			var authorId = AuthorId;
			var author = authorId > 0 ? BXUser.GetById(authorId, BXTextEncoder.EmptyTextEncoder) : null;
			if (author == null)
			{
				return new BXModifyStatus(
					BXModifyStatusResult.Failed,
					new Exception(BXBlogModule.GetMessage("Post.VerificationError.OwnerIsNoAssigned")));
			}
			// A blog user record must exist for the author before the post is saved, because
			// CreateAfterSuccess synchronizes totals for that user.
			try
			{
				BXBlogUser.EnsureCreated(authorId);
			}
			catch (Exception err)
			{
				return new BXModifyStatus(
					BXModifyStatusResult.Failed,
					new Exception(BXBlogModule.GetMessage("VerificationError.BlogUserPresenceCheck"), err));
			}
			// Author name and email are copied from the user record on every verification, so
			// values set elsewhere are overwritten by the current user data.
			SetValue("AuthorName", author.GetDisplayName());
			SetValue("AuthorEmail", author.Email);
			// The base checks run only after the author checks pass and the author fields are
			// filled.
			return base.VerifyEntry();
		}

		#region Events

		/// <summary>
		/// Actions taken after successful execution of entry creation.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			// Totals are recomputed on a fresh connection after the insert succeeds, so the new
			// post is already counted.
			using (var con = new BXSqlConnection())
			{
				con.Open();
				// The author's totals are synchronized before the blog's totals.
				BXBlogUser.Synchronize(AuthorId, BlogId, con);
				BXBlog.SynchronizeBlog(BlogId, con, null);
			}
		}

		/// <summary>
		/// Actions taken after successful execution of entry update.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			// Only the blog is resynchronized on update; the author's totals are not touched here
			// even if AuthorId changed.
			using (var con = new BXSqlConnection())
			{
				con.Open();
				BXBlog.SynchronizeBlog(BlogId, con, null);
			}
		}

		/// <summary>
		/// Perform supplementary actions when the entity is deleted.
		/// </summary>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			// The row is deleted first so that the blog synchronization that follows no longer
			// counts this post, and both run in the caller's transaction.
			base.Delete(con, tran);
			BXBlog.SynchronizeBlog(BlogId, con, tran);
		}

		/// <summary>
		/// Deletes the additional entities that rely on the current entity.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			// Passing 0 as the blog id limits deletion to this post's comments.
			BXBlogComment.Delete(Id, 0, con, tran);
		}

		/// <summary>
		/// Deletes posts with specified blog ID.
		/// </summary>
		internal static void Delete(int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			// Zero or negative ids are rejected, since the id is formatted straight into the
			// DELETE statement.
			if (blogId <= 0)
			{
				throw new ArgumentOutOfRangeException("blogId", "Must be greater than zero!");
			}
			bool openedSelf = false;
			try
			{
				// With no connection given, the method opens its own, runs in its own transaction
				// and commits or rolls back itself; a caller's transaction is left for the caller
				// to finish.
				if (con == null)
				{
					openedSelf = true;
					con = new BXSqlConnection();
					con.Open();
					tran = con.BeginTransaction();
				}
				// Comments are deleted before the posts they belong to; passing 0 as the post id
				// selects all comments of the blog.
				BXBlogComment.Delete(0, blogId, con, tran);
				var cmd = con.CreateCommand();
				if (tran != null)
				{
					cmd.Transaction = tran;
				}
				cmd.CommandType = CommandType.Text;
				// blogId is an int, so formatting it into the SQL text cannot inject markup; the
				// result is e.g. "DELETE FROM [table] WHERE [BlogId] = 5;".
				cmd.CommandText = String.Format(
					"DELETE FROM [{0}] WHERE [{1}] = {2};",
					Fields.FieldsTable,
					Fields.BlogId.Name,
					blogId);
				cmd.ExecuteNonQuery();
				if (openedSelf)
				{
					tran.Commit();
				}
			}
			catch
			{
				// Rollback happens only for a transaction this method began; the exception is
				// rethrown either way.
				if (openedSelf && tran != null)
				{
					tran.Rollback();
				}
				throw;
			}
			finally
			{
				// Only a connection opened here is closed; a caller's connection stays open.
				if (openedSelf && con != null && con.State == ConnectionState.Open)
				{
					con.Close();
				}
			}
		}

		/// <summary>
		/// Synchronizes the specified post.
		/// </summary>
		internal static void SynchronizePost(int postId, int? blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (postId <= 0)
			{
				throw new ArgumentOutOfRangeException("postId");
			}
			bool openedSelf = false;
			try
			{
				// When the method opens its own connection it discards any transaction passed in,
				// since that transaction belongs to another connection.
				if (con == null)
				{
					openedSelf = true;
					con = new BXSqlConnection();
					con.Open();
					tran = null;
				}
				BXSqlCommand cmd = new BXSqlCommand();
				cmd.Connection = con;
				if (tran != null)
				{
					cmd.Transaction = tran;
				}
				cmd.CommandText = "BlogPost_SynchronizePost";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@PostId", SqlDbType.Int, postId);
				// @BlogId is sent only when a value is given; otherwise the stored procedure
				// receives no such parameter.
				if (blogId.HasValue)
				{
					cmd.AddParameter("@BlogId", SqlDbType.Int, blogId.Value);
				}
				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (openedSelf && con != null && con.State == ConnectionState.Open)
				{
					con.Close();
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the ID.
		/// </summary>
		/// <value>The ID.</value>
		public Int32 Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set { SetValue("Id", value); }
		}

		/// <summary>
		/// Gets or sets blog ID.
		/// </summary>
		/// <value>Blog ID.</value>
		public Int32 BlogId
		{
			get { return GetValueOrDefault<int>("BlogId", 0); }
			set
			{
				SetValue("BlogId", value);
				// Dropping the cached joined Blog forces it to be reloaded for the new BlogId.
				values.Remove("Blog");
			}
		}

		/// <summary>
		/// Gets related blog.
		/// </summary>
		/// <value>Related blog.</value>
		public BXBlog Blog
		{
			get { return GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); ; }
		}

		/// <summary>
		/// Gets or sets the author identifier.
		/// </summary>
		/// <value>The author identifier.</value>
		public Int32 AuthorId
		{
			get { return GetValueOrDefault<int>("AuthorId", 0); }
			set
			{
				SetValue("AuthorId", value);
				// Dropping the cached joined Author forces it to be reloaded for the new AuthorId.
				values.Remove("Author");
			}
		}

		/// <summary>
		/// Gets the related user - the post's author.
		/// </summary>
		/// <value>The related user - the post's author.</value>
		public BXBlogUser Author
		{
			get { return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>("Author", "Author", "AuthorId"); }
		}

		/// <summary>
		/// Gets the author's name.
		/// </summary>
		/// <value>The author's name.</value>
		public String AuthorName
		{
			// The name is encoded on read, so the stored value stays raw; AuthorEmail is returned
			// unencoded.
			get { return TextEncoder.Encode(GetValueOrDefault<string>("AuthorName", string.Empty)); }
		}
		
		/// <summary>
		/// Gets the author's email.
		/// </summary>
		/// <value>The author's email.</value>
		public String AuthorEmail
		{
			get { return GetValueOrDefault<string>("AuthorEmail", string.Empty); }
		}

		/// <summary>
		/// Gets or sets the author IP address.
		/// </summary>
		/// <value>The author IP address.</value>
		public String AuthorIP
		{
			get { return GetValueOrDefault<string>("AuthorIP", string.Empty); }
			set { SetValue("AuthorIP", value); }
		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		/// <value>The title.</value>
		public string Title
		{
			get { return TextEncoder.Encode(GetValue<string>("Title")); }
			set { SetValue("Title", value); }
		}

		/// <summary>
		/// Gets or sets the content.
		/// </summary>
		/// <value>The content.</value>
		public String Content
		{
			get { return GetValue<string>("Content"); }
			set { SetValue("Content", value); }
		}

		/// <summary>
		/// Gets or sets a flag indicating whether post is published.
		/// </summary>
		/// <value>A flag indicating whether post is published.</value>
		public bool IsPublished
		{
			get { return GetValueOrDefault<bool>("IsPublished", false); }
			set { SetValue("IsPublished", value); }
		}

		/// <summary>
		/// Gets or sets the date, when the entity is created.
		/// </summary>
		/// <value>The date, when the entity is created.</value>
		public DateTime DateCreated
		{
			get { return GetValue<DateTime>("DateCreated"); }
			set { SetValue("DateCreated", value); }
		}

		/// <summary>
		/// Gets or sets date, when post was published.
		/// </summary>
		/// <value>Date, when post was published.</value>
		public DateTime DatePublished
		{
			get { return GetValue<DateTime>("DatePublished"); }
			// DateTime.MinValue is stored as null, so it marks an unset publication date.
			set { SetValue("DatePublished", value != DateTime.MinValue ? (object)value : null); }
		}

		/// <summary>
		/// Gets the number of comments to the post.
		/// </summary>
		/// <value>The number of comments to the post.</value>
		public int CommentCount
		{
			get { return GetValueOrDefault<int>("CommentCount", 0); }
		}

		/// <summary>
		/// Gets or sets the number of post views.
		/// </summary>
		/// <value>The number of post views.</value>
		public int ViewCount
		{
			get { return GetValueOrDefault<int>("ViewCount", 0); }
			set { SetValue("ViewCount", value); }
		}

		/// <summary>
		/// Gets or sets the XML ID
		/// </summary>
		/// <remarks>Needed for integration with other modules.</remarks>
		/// <value>The XML ID.</value>
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Gets or sets a flag indicating whether author is notified on new comments.
		/// </summary>
		/// <value>A flag indicating whether author is notified on new comments.</value>
		public bool NotifyOfComments
		{
			get { return GetValueOrDefault<bool>("NotifyOfComments", false); }
			set { SetValue("NotifyOfComments", value); }
		}

		#endregion

		/// <summary>
		/// Types scheme..
		/// </summary>
		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// The scheme maps properties to columns of b_BlogPost; note that Content maps to
				// the column "Contents".
				SetTable("b_BlogPost", "BlogPost");

				AddField(
					"Id",
					new BXTableField(
						"ID",
						SqlDbType.Int,
						0,
						false,
						true,
						true));
				AddField(
					"BlogId",
					new BXTableField("BlogId", SqlDbType.Int, false));
				AddField(
					"AuthorId",
					new BXTableField("AuthorId", SqlDbType.Int, false));
				AddField(
					"AuthorName",
					new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField(
					"AuthorEmail",
					new BXTableField("AuthorEmail", SqlDbType.NVarChar, 320, true));
				AddField(
					"AuthorIP",
					new BXTableField("AuthorIP", SqlDbType.NVarChar, 64, true));
				AddField(
					"Title",
					new BXTableField("Title", SqlDbType.NVarChar, 512, true));
				AddField(
					"Content",
					new BXTableField("Contents", SqlDbType.NVarChar, true));
				AddField(
					"DateCreated",
					new BXTableField(
						"DateCreated",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"IsPublished",
					new BXTableField("IsPublished", SqlDbType.Bit, false, false));
				AddField(
					"DatePublished",
					new BXTableField(
						"DatePublished",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"CommentCount",
					new BXTableField("CommentCount", SqlDbType.Int, false, 0));
				AddField(
					"ViewCount",
					new BXTableField("ViewCount", SqlDbType.Int, false, 0));
				AddField(
					"NotifyOfComments",
					new BXTableField("NotifyOfComments", SqlDbType.Bit, false, false));
				AddField(
					"XmlId",
					new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				// Blog and Author are joined entities read through BlogId and AuthorId, with "PB"
				// and "PA" as their join aliases.
				AddField(
					"Blog",
					new BXSchemeField(
						"Blog",
						typeof(BXBlog),
						new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "PB", false)));
				AddField(
					"Author",
					new BXSchemeField(
						"Author",
						typeof(BXBlogUser),
						new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "PA", false)));
			}

			/// <summary>
			/// Provides access to the <c>Id</c> field.
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			internal BXSchemeFieldBase BlogId
			{
				get { return GetField("BlogId"); }
			}

			internal BXSchemeFieldBase AuthorId
			{
				get { return GetField("AuthorId"); }
			}

			/// <summary>
			/// Provides access to the <c>Author</c> field.
			/// </summary>
			public global::Nordenex.Blog.BXBlogUser.Scheme Author
			{
				get { return (BXBlogUser.Scheme)((BXSchemeField)GetField("Author")).Scheme; }
			}

			/// <summary>
			/// Provides access to the <c>AuthorName</c> field.
			/// </summary>
			public BXSchemeFieldBase AuthorName
			{
				get { return GetField("AuthorName"); }
			}

			/// <summary>
			/// Provides access to the <c>AuthorEmail</c> field.
			/// </summary>
			public BXSchemeFieldBase AuthorEmail
			{
				get { return GetField("AuthorEmail"); }
			}

			/// <summary>
			/// Provides access to the <c>AuthorIP</c> field.
			/// </summary>
			public BXSchemeFieldBase AuthorIP
			{
				get { return GetField("AuthorIP"); }
			}

			/// <summary>
			/// Provides access to the <c>Title</c> field.
			/// </summary>
			public BXSchemeFieldBase Title
			{
				get { return GetField("Title"); }
			}

			/// <summary>
			/// Provides access to the <c>Content</c> field.
			/// </summary>
			public BXSchemeFieldBase Content
			{
				get { return GetField("Content"); }
			}

			/// <summary>
			/// Provides access to the <c>IsPublished</c> field.
			/// </summary>
			public BXSchemeFieldBase IsPublished
			{
				get { return GetField("IsPublished"); }
			}

			/// <summary>
			/// Provides access to the <c>DateCreated</c> field.
			/// </summary>
			public BXSchemeFieldBase DateCreated
			{
				get { return GetField("DateCreated"); }
			}

			/// <summary>
			/// Provides access to the <c>DatePublished</c> field.
			/// </summary>
			public BXSchemeFieldBase DatePublished
			{
				get { return GetField("DatePublished"); }
			}

			/// <summary>
			/// Provides access to the <c>CommentCount</c> field.
			/// </summary>
			public BXSchemeFieldBase CommentCount
			{
				get { return GetField("CommentCount"); }
			}

			/// <summary>
			/// Provides access to the <c>ViewCount</c> field.
			/// </summary>
			public BXSchemeFieldBase ViewCount
			{
				get { return GetField("ViewCount"); }
			}

			/// <summary>
			/// Provides access to the <c>XmlId</c> field.
			/// </summary>
			public BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}

			/// <summary>
			/// Provides access to the <c>Blog</c> field.
			/// </summary>
			public global::Nordenex.Blog.BXBlog.Scheme Blog
			{
				get { return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme; }
			}

			/// <summary>
			/// Provides access to the <c>NotifyOfComments</c> field.
			/// </summary>
			public BXSchemeFieldBase NotifyOfComments
			{
				get { return GetField("NotifyOfComments"); }
			}
		}
	}
}
