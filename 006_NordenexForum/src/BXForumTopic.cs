/*
 * Maps rows of the b_ForumTopic table to a topic entity with typed properties, lazily loaded
 * joined entities (forum, author, first and last post, moved-to topic) and hooks around the base
 * create, update and delete cycle. Update first loads the stored row into oldTopic, and
 * UpdateAdditionalEntities and UpdateAfterSuccess compare against it to carry forum, approval and
 * name changes to posts and link topics, resynchronize forums and refresh or drop search entries.
 * Deletion removes the topic's posts on the given connection and transaction, collecting their
 * authors, then deletes link topics whose MovedTo is this Id and resynchronizes the affected
 * forums and users. Link topics are the copies built by CreateLink.
 */
namespace Nordenex.Forum
{
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Collections;
	using System.Collections.Generic;

	using Nordenex;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;

	public class BXForumTopic : BXEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>
	{
		#region Nested types

		/// <summary>
		/// Declares the table, its alias "FT", every column and the joins to related entities; the
		/// joined fields use the aliases TF, TFP, TLP, MT and TA so that they can appear together
		/// in one query.
		/// </summary>
		public class Scheme : BXScheme<BXForumTopic.Scheme>
		{
			static Scheme()
			{
				SetTable("b_ForumTopic", "FT");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 255, true));

				AddField("Replies", new BXTableField("Replies", SqlDbType.Int, false, 0));
				AddField("QueuedReplies", new BXTableField("QueuedReplies", SqlDbType.Int, false, 0));
				AddField("Views", new BXTableField("Views", SqlDbType.BigInt, false, 0L));

				AddField("DateCreate", new BXTableField("DateCreate", SqlDbType.DateTime, false));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false, 0));
				AddField("AuthorName", new BXTableField("AuthorName", SqlDbType.NVarChar, 256, false));
				AddField("Closed", new BXTableField("Closed", SqlDbType.Bit, false, false));
				AddField("Approved", new BXTableField("Approved", SqlDbType.Bit, false, true));
				AddField("StickyIndex", new BXTableField("StickyIndex", SqlDbType.Int, false, 0));
				AddField("MovedTo", new BXTableField("MovedTo", SqlDbType.Int, false, 0));

				AddField("FirstPostId", new BXTableField("FirstPostId", SqlDbType.BigInt, false, 0L));
				AddField("LastPostId", new BXTableField("LastPostId", SqlDbType.BigInt, false, 0L));
				AddField("LastPostDate", new BXTableField("LastPostDate", SqlDbType.DateTime, true));
				AddField("LastPosterId", new BXTableField("LastPosterId", SqlDbType.Int, false, 0));
				AddField("LastPosterName", new BXTableField("LastPosterName", SqlDbType.NVarChar, 255, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));

				// Unlike the four joins after it, this one passes no join type; the others ask for
				// left joins, so a topic still comes back when, for example, MovedTo is 0 and no
				// topic matches it.
				AddField("Forum", new BXSchemeField("Forum", typeof(BXForum), new BXSchemeFieldBase.BXAssignField(SelectField("ForumId"), "ID", "TF", false)));
				AddField("FirstPost", new BXSchemeField("FirstPost", typeof(BXForumPost), new BXSchemeFieldBase.BXAssignField(SelectField("FirstPostId"), "ID", "TFP", false, BXSchemeJoinType.Left)));
				AddField("LastPost", new BXSchemeField("LastPost", typeof(BXForumPost), new BXSchemeFieldBase.BXAssignField(SelectField("LastPostId"), "ID", "TLP", false, BXSchemeJoinType.Left)));
				AddField("MovedToTopic", new BXSchemeField("MovedToTopic", typeof(BXForumTopic), new BXSchemeFieldBase.BXAssignField(SelectField("MovedTo"), "ID", "MT", false, BXSchemeJoinType.Left)));
				AddField("Author", new BXSchemeField("Author", typeof(BXForumUser), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "TA", false, BXSchemeJoinType.Left)));
			}

			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			internal BXSchemeFieldBase ForumId { get { return GetField("ForumId"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }

			public BXSchemeFieldBase Replies { get { return GetField("Replies"); } }
			public BXSchemeFieldBase QueuedReplies { get { return GetField("QueuedReplies"); } }
			public BXSchemeFieldBase Views { get { return GetField("Views"); } }
			
			public BXSchemeFieldBase DateCreate { get { return GetField("DateCreate"); } }
			internal BXSchemeFieldBase AuthorId { get { return GetField("AuthorId"); } }
			public BXSchemeFieldBase AuthorName { get { return GetField("AuthorName"); } }
			public BXSchemeFieldBase Closed { get { return GetField("Closed"); } }
			public BXSchemeFieldBase Approved { get { return GetField("Approved"); } }
			public BXSchemeFieldBase StickyIndex { get { return GetField("StickyIndex"); } }
			internal BXSchemeFieldBase MovedTo { get { return GetField("MovedTo"); } }

			internal BXSchemeFieldBase FirstPostId { get { return GetField("FirstPostId"); } }
			internal BXSchemeFieldBase LastPostId { get { return GetField("LastPostId"); } }
			public BXSchemeFieldBase LastPostDate { get { return GetField("LastPostDate"); } }
			public BXSchemeFieldBase LastPosterId { get { return GetField("LastPosterId"); } }
			public BXSchemeFieldBase LastPosterName { get { return GetField("LastPosterName"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }

			public BXForum.Scheme Forum { get { return (GetField("Forum") as BXSchemeField).Scheme as BXForum.Scheme; } }
			public BXForumUser.Scheme Author { get { return (GetField("Author") as BXSchemeField).Scheme as BXForumUser.Scheme; } }
			public BXForumPost.Scheme FirstPost { get { return (GetField("FirstPost") as BXSchemeField).Scheme as BXForumPost.Scheme; } }
			public BXForumPost.Scheme LastPost { get { return (GetField("LastPost") as BXSchemeField).Scheme as BXForumPost.Scheme; } }
			public BXForumTopic.Scheme MovedToTopic { get { return (GetField("MovedToTopic") as BXSchemeField).Scheme as BXForumTopic.Scheme; } }
		}
		
		#endregion

		public BXForumTopic()
		{
		}

		public BXForumTopic(string topicName, int forumId, string authorName)
		{
			Name = topicName;
			ForumId = forumId;
			AuthorName = authorName;
		}

		/// <summary>
		/// Keeps the given encoder for the entity; the Name, Description, AuthorName,
		/// LastPosterName and XmlId getters encode their stored values with it.
		/// </summary>
		public BXForumTopic(string topicName, int forumId, string authorName, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			Name = topicName;
			ForumId = forumId;
			AuthorName = authorName;
		}

		public override string ModuleId { get { return BXForumModuleConfiguration.Id; } }
		public override string EntityId { get { return "ForumTopic"; } }

		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}

		public int ForumId
		{
			get { return GetValue<int>("ForumId"); }
			set
			{
				// Drops the cached joined forum so that the next read of Forum loads the forum for
				// the new id rather than the old one.
				values.Remove("Forum");
				SetValue("ForumId", value);
			}
		}
		/// <summary>
		/// Reads the joined forum through the base helper, using the "Forum" entry that the ForumId
		/// setter clears.
		/// </summary>
		public BXForum Forum { get { return GetJoinedEntity<BXForum, BXForumCollection, BXForum.Scheme>("Forum", "Forum", "ForumId"); } }

		public string Name
		{
			// The getter returns the encoded text and the setter stores raw text, so code that
			// copies a name between topics has to decode it first, as CreateLink does.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		public string Description
		{
			get { return TextEncoder.Encode(GetValue<string>("Description")); }
			set { SetValue("Description", value); }
		}

		public int Replies { get { return GetValue<int>("Replies"); } }
		public int QueuedReplies { get { return GetValue<int>("QueuedReplies"); } }

		public long Views
		{
			get { return GetValue<long>("Views"); }
			set { SetValue("Views", value); }
		}

		public DateTime DateCreate
		{
			get { return GetValue<DateTime>("DateCreate"); }
			// DateTime.MinValue is stored as null; the column does not allow null, so VerifyEntry
			// fills in the current time for a new topic whose date was never set.
			set { SetValue("DateCreate", value != DateTime.MinValue ? value : (object)null); }
		}

		public int AuthorId
		{
			get { return GetValue<int>("AuthorId"); }
			set
			{
				values.Remove("Author");
				SetValue("AuthorId", value);
			}
		}
		/// <summary>
		/// Returns null at once when AuthorId is 0 or less. Otherwise it uses the cached "Author"
		/// entry, then the joined row from the last query when the entity is neither new nor dirty,
		/// and only then loads the user by id. A failed lookup caches a plain object, so later
		/// reads return null without querying again: with AuthorId 5 and no such user, the first
		/// read calls GetById once and later reads return null from the cache.
		/// </summary>
		public BXForumUser Author
		{
			get
			{
				if (AuthorId <= 0)
					return null;

				object userObj;
				if (values.TryGetValue("Author", out userObj))
					return userObj as BXForumUser;

				BXForumUser user = null;
				if (IsNew || IsDirty || !TryResolveSingleJoin<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>("Author", out user))
					if (AuthorId > 0)
						user = BXForumUser.GetById(AuthorId, TextEncoder);
				values["Author"] = user ?? (object)new object();
				return user;
			}
		}

		public string AuthorName
		{
			get { return TextEncoder.Encode(GetValue<string>("AuthorName")); }
			set { SetValue("AuthorName", value); }
		}

		public bool Closed
		{
			get { return GetValue<bool>("Closed"); }
			set { SetValue("Closed", value); }
		}

		public bool Approved
		{
			get { return GetValue<bool>("Approved"); }
			set { SetValue("Approved", value); }
		}

		public int StickyIndex
		{
			get { return GetValue<int>("StickyIndex"); }
			set { SetValue("StickyIndex", value); }
		}

		public int MovedTo
		{
			get { return GetValue<int>("MovedTo"); }
			set
			{
				values.Remove("MovedToTopic");
				SetValue("MovedTo", value);
			}
		}
		/// <summary>
		/// MovedTo 0 marks an ordinary topic, so no lookup is made; a positive value is the Id of
		/// the topic this link points to.
		/// </summary>
		public BXForumTopic MovedToTopic { get { return MovedTo > 0 ? GetJoinedEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>("MovedToTopic", "MovedToTopic", "MovedTo") : null; } }

		public long FirstPostId
		{
			get { return GetValue<long>("FirstPostId"); }
			set
			{
				values.Remove("FirstPost");
				SetValue("FirstPostId", value);
			}
		}
		public BXForumPost FirstPost { get { return FirstPostId > 0 ? GetJoinedEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>("FirstPost", "FirstPost", "FirstPostId") : null; } }

		public long LastPostId
		{
			get { return GetValue<long>("LastPostId"); }
			set
			{
				values.Remove("LastPost");
				SetValue("LastPostId", value);
			}
		}
		public BXForumPost LastPost { get { return LastPostId > 0 ? GetJoinedEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>("LastPost", "LastPost", "LastPostId") : null; } }

		public DateTime LastPostDate
		{
			get { return GetValue<DateTime>("LastPostDate"); }
			set { SetValue("LastPostDate", value != DateTime.MinValue ? value : (object)null); }
		}

		public int LastPosterId
		{
			get { return GetValue<int>("LastPosterId"); }
			set { SetValue("LastPosterId", value); }
		}

		public string LastPosterName
		{
			get { return TextEncoder.Encode(GetValue<string>("LastPosterName")); }
			set { SetValue("LastPosterName", value); }
		}

		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Builds an unsaved link topic in the given forum that points back to this one through
		/// MovedTo, copying display fields and post pointers. For example, topic 42 in forum 3 with
		/// CreateLink(7) yields a topic with ForumId 7 and MovedTo 42. Encoded strings are decoded
		/// so the copy stores raw text and is not encoded twice on read. Replies, Views, XmlId and
		/// DateCreate are not copied; DateCreate is set by VerifyEntry when the link is created.
		/// </summary>
		public BXForumTopic CreateLink(int forumId)
		{
			return new BXForumTopic(TextEncoder.Decode(Name), forumId, TextEncoder.Decode(AuthorName), TextEncoder)
			{
				MovedTo = Id,
				Description = TextEncoder.Decode(Description),
				StickyIndex = StickyIndex,
				Closed = Closed,
				Approved = Approved,
				AuthorId = this.AuthorId,
				FirstPostId = FirstPostId,
				LastPostDate = LastPostDate,
				LastPostId = LastPostId,
				LastPosterName = TextEncoder.Decode(LastPosterName),
				LastPosterId = LastPosterId
			};
		}

		/// <summary>
		/// Filled by DeleteAdditionalEntities with the authors of the deleted posts and read by
		/// DeleteAfterSuccess to resynchronize those users.
		/// </summary>
		private ICollection<string> synchUserIds;
		/// <summary>
		/// Stored row as it was before the update, set in Update; UpdateAdditionalEntities and
		/// UpdateAfterSuccess read it without a null check, so they depend on Update running first.
		/// </summary>
		private BXForumTopic oldTopic;

		protected override void CreateAfterSuccess()
		{
			// Passing null for the connection leaves it to SynchronizeForum how to reach the
			// database.
			BXForum.SynchronizeForum(ForumId, null);
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.Connection = conn;
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				// The SELECT has to come before the DELETE in this batch; run the other way round,
				// no author ids would be left to collect.
				cmd.CommandText = @"
					SELECT AuthorId FROM b_ForumPost WHERE TopicId = @TopicId;
					DELETE FROM b_ForumPost WHERE TopicId = @TopicId;
				";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TopicId", SqlDbType.Int, Id));
				
				using (BXSqlDataReader reader = cmd.ExecuteReader())
					synchUserIds = BXForum.GetSynchronizedUsers(reader);
			}
		}

		protected override void DeleteAfterSuccess()
		{
			// Runs on a fresh connection of its own, since the delete's connection and transaction
			// are not passed to this hook.
			using (BXSqlConnection tmpConn = new BXSqlConnection())
			{
				tmpConn.Open();
				BXSqlCommand cmd = tmpConn.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = @"
					SELECT ForumId FROM b_ForumTopic WHERE MovedTo = @TopicId;
					DELETE FROM b_ForumTopic WHERE MovedTo = @TopicId;
				";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TopicId", SqlDbType.Int, Id));
				
				// Forum ids of the deleted links are gathered into a list first, so the reader is
				// disposed before SynchronizeForum reuses tmpConn.
				List<int> linkForumIds = new List<int>();
				using (BXSqlDataReader reader = cmd.ExecuteReader())
					while (reader.Read())
						linkForumIds.Add((int)reader["ForumId"]);
				foreach (int linkForumId in linkForumIds)
					BXForum.SynchronizeForum(linkForumId, tmpConn);

				// Resynchronizes this topic's own forum after the forums of its links; the authors
				// are resynchronized only when DeleteAdditionalEntities collected any.
				BXForum.SynchronizeForum(ForumId, tmpConn);
				if (synchUserIds != null)
					BXForum.SynchronizeUsers(synchUserIds, tmpConn);
			}

			DeleteSearchIndex(Id, ForumId);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Reads the stored row before the base update overwrites it; a missing topic ends the
			// update with an ArgumentException carrying a localized message.
			oldTopic = GetById(Id);
			if (oldTopic == null)
				throw new ArgumentException(BXForumModule.GetMessage("Topic.Error.NotFound"));

			base.Update(conn, trans);
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// One command serves every statement; parameters accumulate across the branches, so
			// each branch adds only names not added before.
			using (BXSqlCommand cmd = conn.CreateCommand())
			{
				cmd.Transaction = trans;
				cmd.CommandType = CommandType.Text;
				cmd.AddParameter("@TopicId", SqlDbType.Int, Id);
				cmd.AddParameter("@ForumId", SqlDbType.Int, ForumId);

				// When the topic moves to another forum, its posts take the new ForumId as well.
				if (ForumId != oldTopic.ForumId)
				{
					cmd.CommandText = "UPDATE b_ForumPost SET ForumId = @ForumId WHERE TopicId = @TopicId";
					cmd.ExecuteNonQuery();
				}

				// An approval change is copied to the first post, when there is one, and to every
				// link topic pointing here.
				if (Approved != oldTopic.Approved)
				{
					cmd.AddParameter("@Approved", SqlDbType.Bit, Approved);
					if (FirstPostId > 0)
					{
						cmd.AddParameter("@FirstPostId", SqlDbType.BigInt, FirstPostId);
						cmd.CommandText = "UPDATE b_ForumPost SET Approved = @Approved WHERE TopicId = @TopicId AND ID = @FirstPostId";
						cmd.ExecuteNonQuery();
					}

					cmd.CommandText = "UPDATE b_ForumTopic SET Approved = @Approved WHERE MovedTo = @TopicId";
					cmd.ExecuteNonQuery();
				}

				// Both sides come from the encoding getters, so encoded forms are compared.
				if (!String.Equals(Name, oldTopic.Name, StringComparison.CurrentCulture))
				{
					var param = new SqlParameter("@Name", SqlDbType.NVarChar, 255);
					param.Value = GetValue<string>("Name");
					cmd.Parameters.Add(param);

					// Link copies keep the topic's name in step; the raw stored value is written,
					// since the Name getter returns the encoded form.
					cmd.CommandText = "UPDATE b_ForumTopic SET Name = @Name WHERE MovedTo = @TopicId";
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override void UpdateAfterSuccess()
		{
			bool synchronize = false;
			bool disableIndexing = false;
			// A move to a forum that can no longer be loaded returns here, skipping every
			// resynchronization and index change below. Otherwise indexing is turned off when the
			// target forum does not index content, and the old forum is resynchronized.
			if (ForumId != oldTopic.ForumId)
			{
				synchronize = true;
				BXForum targetForum = BXForum.GetById(ForumId);
				if (targetForum == null)
					return;

				disableIndexing = !targetForum.IndexContent;
				BXForum.SynchronizeForum(oldTopic.ForumId, null);
			}

			if (Approved != oldTopic.Approved)
			{
				synchronize = true;
				// A topic that has just become unapproved is dropped from the index as well.
				disableIndexing = disableIndexing || !Approved;
			}
			if (synchronize)
				BXForum.SynchronizeForum(ForumId, null);

			if (disableIndexing)
			{
				DeleteSearchIndex(Id, ForumId);
				return;
			}

			// For example, a topic moved from forum 3 to forum 7, which indexes content, while
			// still approved, gets forums 3 and 7 resynchronized and then every approved post
			// reindexed here.
			if (ForumId != oldTopic.ForumId
				|| Approved != oldTopic.Approved
				|| !String.Equals(Name, oldTopic.Name, StringComparison.CurrentCulture))
			{
				IndexTopic(this);
				return;
			}

			// When only the description changed, just the first post is reindexed instead of the
			// whole topic.
			if (!String.Equals(Description, oldTopic.Description, StringComparison.CurrentCulture))
			{
				BXForumPost post = BXForumPost.GetById(FirstPostId);
				BXForumPost.IndexContent(post, this, null);
			}
		}

		public static void IndexTopic(BXForumTopic topic)
		{
			// Unapproved topics are never indexed; the method silently does nothing for them and
			// for null.
			if (topic == null || !topic.Approved)
				return;

			BXForumPostCollection posts = BXForumPost.GetList(
				new BXFilter(
					new BXFilterItem(BXForumPost.Fields.TopicId, BXSqlFilterOperators.Equal, topic.Id),
					new BXFilterItem(BXForumPost.Fields.Approved, BXSqlFilterOperators.Equal, true)
				),
				null
			);

			// One cache is shared by all posts of the topic during this indexing pass.
			BXForumIndexingCache cache = new BXForumIndexingCache();
			foreach (var post in posts)
				BXForumPost.IndexContent(post, topic, cache);
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Fills the creation time only for new topics that have none, before the base checks
			// run.
			if (IsNew && DateCreate == DateTime.MinValue)
				DateCreate = DateTime.Now;

			return base.VerifyEntry();
		}

		public static void DeleteSearchIndex(int topicId, int forumId)
		{
			// A topicId of 0 or less throws at once, before any command is sent.
			if (topicId <= 0)
				throw new ArgumentOutOfRangeException("topicId");

			// Asks the search module, through a named command, to delete the content indexed for
			// this topic under the forum module's id.
			Nordenex.Modules.BXCommand c = new Nordenex.Modules.BXCommand("Nordenex.Search.DeleteContent");
			c.ClearP();
			c.AddP("moduleId", BXForumModuleConfiguration.Id);
			// A forumId of 0 or less leaves itemGroup out, so the request names only the module
			// and the topic.
			if (forumId > 0)
				c.AddP("itemGroup", forumId);
			c.AddP("param1", topicId);
			c.Send();
		}
	}

	public class BXForumTopicCollection : BXEntityCollection<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>
	{
	}
}
