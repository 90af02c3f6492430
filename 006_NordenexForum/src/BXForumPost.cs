/*
 * Maps a forum post row in b_ForumPost to an entity and keeps the related topic, forum, user and
 * search data in step when the post is created, updated or deleted. Create, update and delete
 * first adjust the owning topic's FirstPostId or Approved inside the transaction. After success
 * they resynchronize topic, forum and author counters and add or remove the post in the search
 * index by sending commands. Update must run before UpdateAfterSuccess, because it loads the
 * stored copy into _oldPost, which the later step compares against. IndexContent reads forums
 * through a BXForumIndexingCache that callers may share across many posts.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Nordenex;
using Nordenex.DataLayer;
using System.Web;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.Modules;
using Nordenex.DataTypes;

namespace Nordenex.Forum
{
	public class BXForumPost : BXEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>
	{

		/// <summary>
		/// Topic read during create or delete, so the topic's first-post bookkeeping can be checked
		/// inside the transaction.
		/// </summary>
		private BXForumTopic _postTopic;
		/// <summary>
		/// Stored version of the post, read in Update before the new values are written.
		/// </summary>
		private BXForumPost _oldPost;



		public BXForumPost()
			: base()
		{
		}



		#region Enities properties

		public override string ModuleId
		{
			get
			{
				return BXForumModuleConfiguration.Id;
			}
		}

		public override string EntityId
		{
			get
			{
				return "ForumPost";
			}
		}

		public long Id
		{
			get
			{
				return base.GetValue<long>("ID");
			}
			set
			{
				this.SetValue("ID", value);
			}
		}

		public int TopicId
		{
			get
			{
				return this.GetValue<int>("TopicId");
			}
			set
			{
				// Dropping the cached joined Topic makes the Topic property resolve again for the
				// new id instead of returning the previous topic.
				this.SetValue("TopicId", value, true);
				if (values.ContainsKey("Topic"))
					values.Remove("Topic");
			}
		}

		public BXForumTopic Topic
		{
			get
			{
				return this.GetJoinedEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>("Topic", "Topic", "TopicId");
			}
		}

		public BXForum Forum
		{
			get
			{
				return this.GetJoinedEntity<BXForum, BXForumCollection, BXForum.Scheme>("Forum", "Forum", "ForumId");
			}
		}

		public int ForumId
		{
			get
			{
				return this.GetValue<int>("ForumId");
			}
			set
			{
				// Removing the cached Forum entry here, like Topic above, keeps the joined forum
				// matched to the new ForumId.
				this.SetValue("ForumId", value, true);
				if (values.ContainsKey("Forum"))
					values.Remove("Forum");
			}
		}

		public int AuthorId
		{
			get
			{
				return this.GetValue<int>("AuthorId");
			}
			set
			{
				// Clearing the cached Author first makes the Author getter look the user up again
				// for the new id.
				this.values.Remove("Author");
				this.SetValue("AuthorId", value, true);
			}
		}

		public BXForumUser Author
		{
			get
			{
				// In case of Author is not defined...
				if (this.AuthorId <= 0)
					return null;

				object val;
				// When Author is in cache...
				if (this.values.TryGetValue("Author", out val))
					return val as BXForumUser;

				// We are going to check the Author is in joined values...
				BXForumUser author = null;

				// We should NOT check joined values for empty entity or for dirty entity...
				if (this.IsNew || this.IsDirty || !this.TryResolveSingleJoin<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>("Author", out author))
				{
					// Author will be empty when AuthorId <= 0...
					if (this.AuthorId > 0)
						author = BXForumUser.GetById(this.AuthorId, TextEncoder);
				}
				// A lookup that found no user is cached as a plain object. The TryGetValue branch
				// then returns null through the as cast, without querying again.
				this.values["Author"] = author ?? new object();
				return author;
			}
		}

		public string AuthorName
		{
			get
			{
				// The value is stored raw and passed through TextEncoder on every read, while the
				// setter stores its input unchanged. AuthorEmail, AuthorIP and XmlId work the same
				// way.
				return TextEncoder.Encode(this.GetValue<string>("AuthorName"));
			}
			set
			{
				this.SetValue("AuthorName", value);
			}
		}

		public string AuthorEmail
		{
			get
			{
				return TextEncoder.Encode(this.GetValue<string>("AuthorEmail"));
			}
			set
			{
				this.SetValue("AuthorEmail", value);
			}
		}

		public string AuthorIP
		{
			get
			{
				return TextEncoder.Encode(this.GetValue<string>("AuthorIP"));
			}
			set
			{
				this.SetValue("AuthorIP", value);
			}
		}

		public long ParentPostId
		{
			get
			{
				return this.GetValue<long>("ParentPostId");
			}
			set
			{
				this.SetValue("ParentPostId", value);
			}
		}

		public string Post
		{
			get
			{
				return this.GetValue<string>("Post");
			}
			set
			{
				this.SetValue("Post", value);
			}
		}

		public bool Approved
		{
			get
			{
				return this.GetValue<bool>("Approved");
			}
			set
			{
				this.SetValue("Approved", value);
			}
		}

		public DateTime DateCreate
		{
			get
			{
				return this.GetValue<DateTime>("DateCreate");
			}
			set
			{
				// DateTime.MinValue is saved as null in the value set, so an unset date is not
				// written as year one. VerifyEntry fills in the time for new posts.
				this.SetValue("DateCreate", value != DateTime.MinValue ? value : (object)null);
			}
		}

		public bool AllowSmiles
		{
			get
			{
				return this.GetValue<bool>("AllowSmiles");
			}
			set
			{
				this.SetValue("AllowSmiles", value);
			}
		}

		public string XmlId
		{
			get
			{
				return TextEncoder.Encode(this.GetValue<string>("XmlId"));
			}
			set
			{
				this.SetValue("XmlId", value);
			}
		}

		#endregion

		#region Database work

		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Runs inside the insert transaction. A missing topic leaves nothing to update, so the
			// method returns without error.
			this._postTopic = BXForumTopic.GetById(this.TopicId);
			if (this._postTopic == null)
				return;

			// When Topic did not have any post, this message will be set as first...
			if (this._postTopic.FirstPostId == 0)
			{
				// A topic whose FirstPostId is 0 has no first post yet, so this post becomes its
				// first post and the topic copies the post's Approved flag. For example, a topic
				// with FirstPostId 0 gets this.Id and this.Approved. A topic that already has a
				// first post is left unchanged.
				using (BXSqlCommand cmd = conn.CreateCommand())
				{
					cmd.Transaction = trans;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET FirstPostId = @FirstPostId, Approved = @Approved WHERE ID = @TopicId";
					cmd.AddParameter("@FirstPostId", SqlDbType.BigInt, this.Id);
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.AddParameter("@Approved", SqlDbType.Bit, this.Approved);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Unapproved posts skip synchronization and indexing on create. UpdateAfterSuccess picks
		/// them up when a later update changes Approved.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			// Synchronizing...
			if (this.Approved)
			{
				BXForum.SynchronizeTopic(this.TopicId, null);
				BXForum.SynchronizeForum(this.ForumId, null);

				if (this.AuthorId > 0)
					BXForum.SynchronizeUsers(new string[] { this.AuthorId.ToString() }, null);

				// IndexContent puts its own errors into the result it returns, and that result is
				// discarded here, so an indexing failure does not affect the saved post.
				IndexContent(this, null, null);
			}
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			this._postTopic = BXForumTopic.GetById(this.TopicId);
			if (this._postTopic == null)
				return;

			// Deleting the topic's first post resets FirstPostId to 0, so the next post created in
			// that topic becomes its first post through CreateAdditionalEntities.
			if (this._postTopic.FirstPostId == this.Id)
			{
				using (BXSqlCommand cmd = conn.CreateCommand())
				{
					cmd.Transaction = trans;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET FirstPostId = 0 WHERE ID = @TopicId";
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override void DeleteAfterSuccess()
		{
			// All three synchronizations share one opened connection, which is disposed when the
			// block ends. The search entry is removed afterwards whatever the post's Approved
			// state.
			using (var conn = new BXSqlConnection())
			{
				conn.Open();
				BXForum.SynchronizeTopic(this.TopicId, conn);
				BXForum.SynchronizeForum(this.ForumId, conn);
				if (this.AuthorId > 0)
					BXForum.SynchronizeUsers(new string[] { this.AuthorId.ToString() }, conn);
			}

			DeleteSearchIndex(Id);

		}


		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{

			// The stored row is read before base.Update writes the changes, so UpdateAfterSuccess
			// can compare old and new TopicId, ForumId and Approved. A post id that is not in the
			// database throws ArgumentException with a localized message.
			this._oldPost = BXForumPost.GetById(this.Id);

			if (this._oldPost == null)
				throw new ArgumentException(BXForumModule.GetMessage("Post.Error.NotFound"));

			base.Update(conn, trans);
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXForumTopic topic = BXForumTopic.GetById(this.TopicId);
			if (topic == null)
				return;

			// Only the topic's first post sets the topic's Approved flag, so approving or hiding
			// that post changes the whole topic's flag.
			if (topic.FirstPostId == this.Id)
			{
				using (BXSqlCommand cmd = conn.CreateCommand())
				{
					cmd.Transaction = trans;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "UPDATE b_ForumTopic SET Approved = @Approved WHERE ID = @TopicId";
					cmd.AddParameter("@TopicId", SqlDbType.Int, this.TopicId);
					cmd.AddParameter("@Approved", SqlDbType.Bit, this.Approved);
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override void UpdateAfterSuccess()
		{
			// indexContent stays true unless the post moved into a forum that was found with
			// indexing switched off. At the end the post is indexed when it is approved and
			// indexContent holds. Otherwise its search entry is deleted, so hiding a post or
			// moving it into a non-indexed forum removes it from search.
			bool indexContent = true;

			BXForumIndexingCache cache = new BXForumIndexingCache();

			using (var conn = new BXSqlConnection())
			{
				conn.Open();

				// A move between topics resyncs both topics and the current forum.
				if (this.TopicId != this._oldPost.TopicId)
				{
					BXForum.SynchronizeTopic(this.TopicId, conn);
					BXForum.SynchronizeTopic(this._oldPost.TopicId, conn);
					BXForum.SynchronizeForum(this.ForumId, conn);
				}

				// Update forums...
				if (this.ForumId != this._oldPost.ForumId)
				{
					// After a move the new forum decides: one with indexing off takes the post
					// out of the index below. Otherwise IndexContent checks the forum itself.
					BXForumCollection forums = BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, this.ForumId)), null, new BXSelect(BXSelectFieldPreparationMode.Normal, BXForum.Fields.IndexContent), new BXQueryParams(new BXPagingOptions(0, 1)));
					BXForum forum = forums.Count > 0 ? forums[0] : null;
					if (forum != null)
						indexContent = forum.IndexContent;

					// When the topic is unchanged, the new forum was not synced above, so it is
					// synced here. The old forum is synced in either case. For example, topic 7
					// staying 7 while forum 2 becomes 3 syncs forum 3 and then forum 2.
					if (this.TopicId == this._oldPost.TopicId)
						BXForum.SynchronizeForum(this.ForumId, conn);

					BXForum.SynchronizeForum(this._oldPost.ForumId, conn);
				}

				// When message approved status is changed...
				if (this.Approved != this._oldPost.Approved)
				{
					// A change in approval alters the visible counts of the topic, the forum and
					// the author, so all three are resynced.
					BXForum.SynchronizeTopic(this.TopicId, conn);
					BXForum.SynchronizeForum(this.ForumId, conn);
					if (this.AuthorId > 0)
						BXForum.SynchronizeUsers(new string[] { this.AuthorId.ToString() }, conn);
				}
			}

			// Updating search index if needed...
			if (this.Approved && indexContent)
				IndexContent(this, null, cache);
			else
				BXForumPost.DeleteSearchIndex(Id);
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// A new post with no date gets the current local time before the base checks run. An
			// existing post keeps its stored date.
			if (this.IsNew && this.DateCreate == DateTime.MinValue)
				this.DateCreate = DateTime.Now;
			return base.VerifyEntry();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Sends the post's content to the search service for indexing.
		/// </summary>
		/// <param name="post"></param>
		/// <param name="topic"></param>
		/// <param name="cache"></param>
		/// <returns></returns>
		internal static BXCommandResult IndexContent(BXForumPost post, BXForumTopic topic, BXForumIndexingCache cache)
		{
			// The result starts as CommandCreated and keeps that value only when the command is
			// sent. Skips become NoActionRequired, and any exception becomes ExecutionAborted with
			// its message, so the method reports errors instead of throwing.
			BXCommandResult result = new BXCommandResult(BXCommandResultType.CommandCreated);
			try
			{

				// Without a shared cache, a fresh one serves this single call.
				if (cache == null)
					cache = new BXForumIndexingCache();

				// Get forum from cache...
				BXForum forum = cache.GetForum(post.ForumId);

				// Nothing is indexed for a forum that is missing, inactive or not indexed, or for
				// an unapproved post. An existing search entry is not removed here.
				if (forum == null || !forum.IndexContent || !forum.Active || !post.Approved)
				{
					result.CommandResult = BXCommandResultType.NoActionRequired;
					return result;
				}

				if (topic == null)
				{
					topic = BXForumTopic.GetById(post.TopicId);

					if (topic == null)
					{
						// Topic for this post is not found...
						result.CommandResult = BXCommandResultType.NoActionRequired;
						return result;
					}
				}

				// Tags are stripped and HTML entities decoded to give a plain-text title.
				string title = BXStringUtility.StripOffSimpleTags(topic.Name);
				title = HttpUtility.HtmlDecode(title);

				//when this post is first send header too
				if (topic.FirstPostId == post.Id && !BXStringUtility.IsNullOrTrimEmpty(topic.Description))
				{
					// For the topic's first post with a non-blank description, the title becomes
					// the topic name and the description joined by a comma, replacing the
					// stripped, decoded title. For example, name "Tips" and description "Basics"
					// give "Tips, Basics".
					title = topic.Name + ", " + topic.Description;
				}

				string body = post.Post;
				// BBCode markup is stripped only when the forum allows BBCode. Otherwise the body
				// is sent as stored, only trimmed.
				BXForumPostChain bbcodeRender = new BXForumPostChain();
				if (forum.AllowBBCode)
					body = bbcodeRender.StripBBCode(body);

				body = body.Trim();


				// The entry is keyed by module id and post id, grouped by forum id, and carries
				// the topic id in param1. DeleteSearchIndex removes it by the same moduleId and
				// itemId.
				BXCommand cmd = new BXCommand("Nordenex.Search.IndexContent");

				cmd.Parameters.Add("title", title);
				cmd.Parameters.Add("body", body);
				cmd.Parameters.Add("contentDate", DateTime.Now);
				cmd.Parameters.Add("moduleId", BXForumModuleConfiguration.Id);
				cmd.Parameters.Add("itemGroup", post.ForumId);
				cmd.Parameters.Add("itemId", post.Id);
				cmd.Parameters.Add("param1", post.TopicId);
				cmd.Parameters.Add("sites", forum.Sites.ToList());


				// Attaches the ForumPublicRead operation on this forum id as the permission tied
				// to the indexed entry.
				var operationDefinition = new BXParamsBag<object>();
				operationDefinition.Add("operationName", "ForumPublicRead");
				operationDefinition.Add("moduleId", BXForumModuleConfiguration.Id);
				operationDefinition.Add("externalId", post.ForumId);
				cmd.Parameters.Add("operationPermission", operationDefinition);

				cmd.Send();
			}
			catch (Exception ex)
			{
				result.CommandResult = BXCommandResultType.ExecutionAborted;
				result.Exception = ex;
				result.Result = ex.Message;
			}

			return result;
		}

		public static void DeleteSearchIndex(long postId)
		{
			// Ids of zero or below throw, so only posts that have an id can be removed from the
			// index.
			if (postId <= 0)
				throw new ArgumentOutOfRangeException("postId");

			BXCommand cmd = new BXCommand("Nordenex.Search.DeleteContent");
			cmd.AddP("moduleId", BXForumModuleConfiguration.Id);
			cmd.AddP("itemId", postId);
			cmd.Send();

		}

		#endregion

		#region Scheme

		public class Scheme : BXScheme<BXForumPost.Scheme>
		{
			static Scheme()
			{
				// Maps the entity to table b_ForumPost with alias FP, and AuthorIP to column
				// AuthorIp. Topic, Forum and Author are joined on their id fields under aliases
				// PT, PF and PA. Only Author uses a left join, so posts with no matching user row
				// still load.
				SetTable("b_ForumPost", "FP");
				AddField("ID", new BXTableField("ID", SqlDbType.BigInt, 0, false, true, true));
				AddField("TopicId", new BXTableField("TopicId", SqlDbType.Int, false));
				AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false, 0));
				AddField("ParentPostId", new BXTableField("ParentPostId", SqlDbType.BigInt, false, 0L));
				AddField("AuthorName", new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField("AuthorEmail", new BXTableField("AuthorEmail", SqlDbType.NVarChar, 256, true));
				AddField("AuthorIP", new BXTableField("AuthorIp", SqlDbType.VarChar, 255, true));
				AddField("Post", new BXTableField("Post", SqlDbType.NVarChar, false));
				AddField("Approved", new BXTableField("Approved", SqlDbType.Bit, false, true));
				AddField("DateCreate", new BXTableField("DateCreate", SqlDbType.DateTime, false));
				AddField("AllowSmiles", new BXTableField("AllowSmiles", SqlDbType.Bit, false, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));

				// Joined Topic...
				AddField("Topic", new BXSchemeField("Topic", typeof(BXForumTopic), new BXSchemeFieldBase.BXAssignField(SelectField("TopicId"), "ID", "PT", false)));
				// Joined Forum...
				AddField("Forum", new BXSchemeField("Forum", typeof(BXForum), new BXSchemeFieldBase.BXAssignField(SelectField("ForumId"), "ID", "PF", false)));
				// Joined Author...
				AddField("Author", new BXSchemeField("Author", typeof(BXForumUser), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "PA", false, BXSchemeJoinType.Left)));
			}

			public BXSchemeFieldBase Id
			{
				get
				{
					return this.GetField("ID");
				}
			}

			/// <summary>
			/// The TopicId, ForumId and AuthorId field accessors are internal, while the other
			/// field accessors are public.
			/// </summary>
			internal BXSchemeFieldBase TopicId
			{
				get
				{
					return this.GetField("TopicId");
				}
			}

			internal BXSchemeFieldBase ForumId
			{
				get
				{
					return this.GetField("ForumId");
				}
			}

			internal BXSchemeFieldBase AuthorId
			{
				get
				{
					return this.GetField("AuthorId");
				}
			}

			public BXSchemeFieldBase ParentPostId
			{
				get
				{
					return this.GetField("ParentPostId");
				}
			}

			public BXSchemeFieldBase AuthorName
			{
				get
				{
					return this.GetField("AuthorName");
				}
			}

			public BXSchemeFieldBase AuthorEmail
			{
				get
				{
					return this.GetField("AuthorEmail");
				}
			}

			public BXSchemeFieldBase AuthorIP
			{
				get
				{
					return this.GetField("AuthorIP");
				}
			}

			public BXSchemeFieldBase Post
			{
				get
				{
					return this.GetField("Post");
				}
			}

			public BXSchemeFieldBase Approved
			{
				get
				{
					return this.GetField("Approved");
				}
			}

			public BXSchemeFieldBase DateCreate
			{
				get
				{
					return this.GetField("DateCreate");
				}
			}

			public BXSchemeFieldBase AllowSmiles
			{
				get
				{
					return this.GetField("AllowSmiles");
				}
			}

			public BXSchemeFieldBase XmlId
			{
				get
				{
					return this.GetField("XmlId");
				}
			}

			/// <summary>
			/// The nested schemes let filters and selects reach columns of the joined topic, author
			/// and forum.
			/// </summary>
			public BXForumTopic.Scheme Topic
			{
				get
				{
					return ((BXSchemeField)this.GetField("Topic")).Scheme as BXForumTopic.Scheme;
				}
			}

			public BXForumUser.Scheme Author
			{
				get
				{
					return ((BXSchemeField)this.GetField("Author")).Scheme as BXForumUser.Scheme;
				}
			}

			public BXForum.Scheme Forum
			{
				get
				{
					return ((BXSchemeField)this.GetField("Forum")).Scheme as BXForum.Scheme;
				}
			}
		}
		#endregion


	}
}
