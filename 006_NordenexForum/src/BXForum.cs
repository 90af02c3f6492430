/*
 * Maps a forum to its database table and its site links, and turns a permission check into a SQL
 * filter that limits queries to the forums the current user may access. Deleting a forum runs in
 * two steps: DeleteAdditionalEntities, inside the transaction, removes the forum's topics, posts
 * and role bindings and records the affected author ids in synchUserIds; DeleteAfterSuccess then
 * resynchronizes those authors and schedules removal from the search index. Updating a forum
 * resynchronizes authors when Active changes, then schedules an indexing agent. IndexSynchronizer
 * runs as that scheduled agent and builds, removes or rebuilds the search index in batches,
 * rescheduling itself between batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Forum;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Security.Principal;

namespace Nordenex.Forum
{
	/// <summary>
	/// <para class="xmldoc-en">Summary description for BXForum.</para>
	/// <para class="xmldoc-ru">Summary description for BXForum.</para>
	/// </summary>
	public class BXForum : BXEntity<BXForum, BXForumCollection, BXForum.Scheme>
	{
		/// <summary>
		/// Author id batches collected by DeleteAdditionalEntities while the delete transaction
		/// runs, and passed to SynchronizeUsers by DeleteAfterSuccess; stays null until a delete
		/// has run.
		/// </summary>
		private ICollection<string> synchUserIds;

		/// <summary>
		/// One row of the b_ForumInSite link table, binding a forum id to a site id.
		/// </summary>
		public class BXForumSite : BXLinkedEntity<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>
		{
			public class Scheme : BXScheme<BXForumSite.Scheme>
			{
				static Scheme()
				{
					// The "FS" alias is the one the parent scheme's Sites linked field uses when
					// it joins this table.
					SetTable("b_ForumInSite", "FS");

					AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
					AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				}

				public BXSchemeFieldBase ForumId { get { return GetField("ForumId"); } }
				public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			}

			public BXForumSite()
			{ }

			/// <summary>
			/// Only SiteId is set here; ForumId has no setter on this class, so it is filled when
			/// the row is loaded or linked to a forum.
			/// </summary>
			public BXForumSite(string siteId)
			{
				SiteId = siteId;
			}

			public override string ModuleId
			{
				get { return BXForumModuleConfiguration.Id; }
			}

			public override string EntityId
			{
				get { return "ForumSite"; }
			}

			public int ForumId
			{
				get { return this.GetValue<int>("ForumId"); }
			}

			public string SiteId
			{
				// The stored site id is passed through the entity's text encoder on read and
				// stored as given on write.
				get { return TextEncoder.Encode(this.GetValue<string>("SiteId")); }
				set { this.SetValue("SiteId", value); }
			}
		}

		public class BXForumSiteCollection : BXEntityCollection<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>
		{
			public void Add(string siteId)
			{
				this.Add(new BXForumSite(siteId));
			}

			/// <summary>
			/// Collects the encoded SiteId of each row in collection order; an empty collection
			/// gives an empty list, never null.
			/// </summary>
			public List<string> ToList()
			{
				List<string> result = new List<string>();
				if (Count > 0)
				{
					foreach (BXForumSite site in this)
					{
						result.Add(site.SiteId);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Permission operation names, used both in per-forum checks (IsUserCanOperate) and in the
		/// CheckPermissions filter.
		/// </summary>
		public static class Operations
		{
			public const string ForumPublicRead = "ForumPublicRead";
			public const string ForumTopicReply = "ForumTopicReply";
			public const string ForumTopicCreate = "ForumTopicCreate";
			public const string ForumOwnTopicOpenClose = "ForumOwnTopicOpenClose";
			public const string ForumOwnTopicDelete = "ForumOwnTopicDelete";
			public const string ForumOwnTopicEdit = "ForumOwnTopicEdit";
			public const string ForumOwnTopicMove = "ForumOwnTopicMove";
			public const string ForumOwnPostDelete = "ForumOwnPostDelete";
			public const string ForumOwnPostEdit = "ForumOwnPostEdit";
			public const string ForumTopicDelete = "ForumTopicDelete";
			public const string ForumTopicEdit = "ForumTopicEdit";
			public const string ForumTopicStick = "ForumTopicStick";
			public const string ForumTopicApprove = "ForumTopicApprove";
			public const string ForumTopicOpenClose = "ForumTopicOpenClose";
			public const string ForumTopicMove = "ForumTopicMove";
			public const string ForumPostDelete = "ForumPostDelete";
			public const string ForumPostEdit = "ForumPostEdit";
			public const string ForumUserIpView = "ForumUserIpView";
			public const string ForumAdminManage = "ForumAdminManage";

			/// <summary>
			/// Returns all nineteen operation constants in declaration order, in a new array on
			/// each call.
			/// </summary>
			public static string[] GetNames()
			{
				return new[] { ForumPublicRead, ForumTopicReply, ForumTopicCreate, ForumOwnTopicOpenClose, ForumOwnTopicDelete, ForumOwnTopicEdit, ForumOwnTopicMove, ForumOwnPostDelete, ForumOwnPostEdit, ForumTopicDelete, ForumTopicEdit, ForumTopicStick, ForumTopicApprove, ForumTopicOpenClose, ForumTopicMove, ForumPostDelete, ForumPostEdit, ForumUserIpView, ForumAdminManage };
			}
		}

		/// <summary>
		/// <para class="xmldoc-en">Internal scheme description</para>
		/// <para class="xmldoc-ru">Описание внутренней схемы</para>
		/// </summary>
		public class Scheme : BXScheme<BXForum.Scheme>
		{
			#region Static members - internal methods

			static Scheme()
			{
				SetTable("b_Forum", "F");

				// ID is the forum's integer key; the Sites link and the CheckPermissions IN filter
				// both match on it.
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("DateCreate", new BXTableField("DateCreate", SqlDbType.DateTime, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 255, true));
				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, false, 0));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				AddField("Topics", new BXTableField("Topics", SqlDbType.Int, false, 0));
				AddField("QueuedTopics", new BXTableField("QueuedTopics", SqlDbType.Int, false, 0));
				AddField("Replies", new BXTableField("Replies", SqlDbType.Int, false, 0));
				AddField("QueuedReplies", new BXTableField("QueuedReplies", SqlDbType.Int, false, 0));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 255, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
				AddField("AllowBBCode", new BXTableField("AllowBBCode", SqlDbType.Bit, false, true));
				AddField("AllowSmiles", new BXTableField("AllowSmiles", SqlDbType.Bit, false, true));
				// LastPostId is a BigInt, unlike the other ids here, and maps to the long
				// LastPostId property on the entity.
				AddField("LastPostId", new BXTableField("LastPostId", SqlDbType.BigInt, false, 0L));
				AddField("LastPostDate", new BXTableField("LastPostDate", SqlDbType.DateTime, true));
				AddField("LastPosterId", new BXTableField("LastPosterId", SqlDbType.Int, false, 0));
				AddField("LastPosterName", new BXTableField("LastPosterName", SqlDbType.NVarChar, 256, true));
				AddField("IndexContent", new BXTableField("IndexContent", SqlDbType.Bit, false, true));

				// additional fields
				AddField("Category", new BXSchemeField("Category", typeof(BXForumCategory), new BXSchemeFieldBase.BXAssignField(SelectField("CategoryId"), "ID", "FC", false, BXSchemeJoinType.LeftOuter)));
				// Links each forum's ID to b_ForumInSite.ForumId, giving the Sites collection of
				// BXForumSite rows.
				AddField("Sites", new BXLinkedField<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>("Sites", BXForumSite.Fields.ForumId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "ForumId", "FS", false)));
				// Has no column or expression of its own; the CheckPermissions property attaches a
				// custom filter method, so the field works only in filters.
				AddField("CheckPermissions", new BXCalculatedField("CheckPermissions", null, null, null, null));
				// Left outer join from LastPostId to the post table under alias "FLP", so a forum
				// without posts still loads.
				AddField("LastPost", new BXSchemeField("LastPost", typeof(BXForumPost), new BXSchemeFieldBase.BXAssignField(SelectField("LastPostId"), "ID", "FLP", false, BXSchemeJoinType.LeftOuter)));
			}

			#endregion

			#region Static members - Private methods

			/// <summary>
			/// Builds the SQL condition for the CheckPermissions field. The value selects the
			/// operations: a string gives one operation, a string array gives several, and anything
			/// else keeps ForumPublicRead. If every forum is allowed, the condition stays null. If
			/// some are allowed, the condition is an IN on ID; for example, allowed ids 3 and 7
			/// give an ID IN filter with those two parameters. If none are allowed, the condition
			/// is "1 = 2", which matches no rows.
			/// </summary>
			private KeyValuePair<string, SqlParameter[]> GetCheckPermissionsFilter(BXSqlFilterOperators operation, object value)
			{
				string resultString = null;
				SqlParameter[] resultParameters = null;

				int userId = 0;
				// An anonymous or non-BXIdentity user keeps userId 0, and GetAllowedForumList then
				// takes its anonymous-session branch.
				BXIdentity identity = HttpContext.Current.User.Identity as BXIdentity;
				if (identity != null && identity.IsAuthenticated)
				{
					userId = identity.Id;
				}

				string[] operationNames = new[] { Operations.ForumPublicRead };
				
				if (value != null)
				{
					if (value is string)
						operationNames = new[] { value as string };
					else if (value is string[])
						operationNames = value as string[];
				}

				bool allForumsAllowed;
				// userId here is always the current identity's id, or 0 when that identity is not
				// authenticated, so GetAllowedForumList always answers from the current user's
				// session.
				int[] forumIds = GetAllowedForumList(userId, operationNames, out allForumsAllowed);

				if (!allForumsAllowed)
				{
					if (forumIds.Length > 0)
					{
						BXFilterItem innerCheckPermissionsFilter = new BXFilterItem(Id, BXSqlFilterOperators.In, forumIds);
						// The filter string is read under the empty-string key, and the parameters
						// are returned alongside it so the outer query can bind them.
						resultString = innerCheckPermissionsFilter.FilterString[String.Empty];
						resultParameters = innerCheckPermissionsFilter.FilterParameter;
					}
					else
					{
						resultString = "1 = 2";
					}
				}
				return new KeyValuePair<string, SqlParameter[]>(resultString, resultParameters);
			}

			/// <summary>
			/// Returns the ids of the forums where the user may perform any of the given
			/// operations. allForumsAllowed is set when the grant covers every forum, and then the
			/// returned list may be empty. A negative userId or a null operation list throws. A
			/// request context whose user is not a BXPrincipal with a BXIdentity gets an empty list
			/// and no global grant.
			/// </summary>
			private int[] GetAllowedForumList(int userId, string[] operationNames, out bool allForumsAllowed)
			{
				if (userId < 0)
				{
					throw new ArgumentOutOfRangeException("userId");
				}

				if (operationNames == null)
				{
					throw new ArgumentNullException("operationNames");
				}

				List<int> allowedForumList = new List<int>();
				allForumsAllowed = false;

				BXPrincipal user = HttpContext.Current.User as BXPrincipal;
				if (user == null)
				{
					// No framework principal means no rights, so the caller builds the "1 = 2"
					// filter.
					return allowedForumList.ToArray();
				}

				BXIdentity identity = user.Identity as BXIdentity;
				if (identity == null)
				{
					return allowedForumList.ToArray();
				}

				// Holds each external id parsed as a forum id; ids that are not integers are
				// skipped in both branches.
				int tmpForumId;

				// Проверяем, кто запрашивает доступные для просмотра форумы
				if (!identity.IsAuthenticated && userId == 0 ||
					identity.IsAuthenticated && userId == identity.Id)
				{
					// Запрашивает текущий пользователь
					// Достаем из его сессии (полной аутентификации)					
					string[] workExternalIds = user.GetOperatableExternalIds(operationNames);

					// Если это админ, значит - все доступно
					if (workExternalIds.Length == 1 && workExternalIds[0] == "0")
					{
						// This case is reached only when the session returns exactly one id, "0";
						// a "0" among several ids is parsed as forum id 0 instead.
						allForumsAllowed = true;
					}
					else
					{
						foreach (string workExternalId in workExternalIds)
						{
							if (int.TryParse(workExternalId, out tmpForumId))
								allowedForumList.Add(tmpForumId);
						}
					}
				}
				else
				{
					// Запрашивает другой пользователь
					// Обращаемся в БД к БДУшной роли
					BXRoleOperationWorkCollection roleOperationWorkList =
						BXAuthorizationManager.GetUserOperationsList(userId, operationNames);
					// Rows are read from the database role data for a user other than the one in
					// the session.
					foreach (BXRoleOperationWork workInfo in roleOperationWorkList)
					{
						if (string.IsNullOrEmpty(workInfo.WorkModuleId)
							&& string.IsNullOrEmpty(workInfo.WorkExternalId))
						{
							// A row with empty module and external id is a grant not bound to any
							// forum. It counts as access to all forums, and the rest of the rows
							// are not read, so ids collected before it stay in the list.
							allForumsAllowed = true;
							break;
						}

						if (int.TryParse(workInfo.WorkExternalId, out tmpForumId))
							allowedForumList.Add(tmpForumId);
					}
				}

				return allowedForumList.ToArray();
			}

			#endregion

			#region Instance members - Properties

			public BXSchemeFieldBase Id { get { return GetField("ID"); } }

			public BXSchemeFieldBase Active { get { return GetField("Active"); } }

			public BXSchemeFieldBase DateCreate { get { return GetField("DateCreate"); } }

			public BXSchemeFieldBase Name { get { return GetField("Name"); } }

			public BXSchemeFieldBase Description { get { return GetField("Description"); } }

			internal BXSchemeFieldBase CategoryId { get { return GetField("CategoryId"); } }

			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }

			public BXSchemeFieldBase Topics { get { return GetField("Topics"); } }

			public BXSchemeFieldBase QueuedTopics { get { return GetField("QueuedTopics"); } }

			public BXSchemeFieldBase Replies { get { return GetField("Replies"); } }

			public BXSchemeFieldBase QueuedReplies { get { return GetField("QueuedReplies"); } }

			public BXSchemeFieldBase Code { get { return GetField("Code"); } }

			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }

			public BXSchemeFieldBase AllowBBCode { get { return GetField("AllowBBCode"); } }

			public BXSchemeFieldBase AllowSmiles { get { return GetField("AllowSmiles"); } }

			internal BXSchemeFieldBase LastPostId { get { return GetField("LastPostId"); } }

			public BXSchemeFieldBase LastPostDate { get { return GetField("LastPostDate"); } }

			public BXSchemeFieldBase LastPosterId { get { return GetField("LastPosterId"); } }

			public BXSchemeFieldBase LastPosterName { get { return GetField("LastPosterName"); } }

			public BXSchemeFieldBase IndexContent { get { return GetField("IndexContent"); } }

			public BXForumCategory.Scheme Category
			{
				// Returns the joined category scheme, for filtering or selecting on category
				// columns from a forum query.
				get { return ((BXSchemeField)GetField("Category")).Scheme as BXForumCategory.Scheme; }
			}

			public BXForumSite.Scheme Sites
			{
				get { return ((BXLinkedField<BXForumSite, BXForumSiteCollection, BXForumSite.Scheme>)GetField("Sites")).Scheme as BXForumSite.Scheme; }
			}

			/// <summary>
			/// Each read reattaches the delegate that turns a filter on this field into
			/// GetCheckPermissionsFilter output, so the filter is computed for the current
			/// request's user when the query is built.
			/// </summary>
			public BXSchemeFieldBase CheckPermissions
			{
				get
				{
					BXCalculatedField field = GetField("CheckPermissions") as BXCalculatedField;
					if (field == null)
					{
						// Reached only if the field registration in the static constructor is
						// missing or has a different type.
						throw new InvalidOperationException("Could not find 'CheckPermissions' field!");
					}

					field.CustomFilterMethod =
						delegate(BXSqlFilterOperators operation, object value)
						{
							return GetCheckPermissionsFilter(operation, value);
						};

					return field;
				}
			}

			public BXForumPost.Scheme LastPost
			{
				get { return ((BXSchemeField)GetField("LastPost")).Scheme as BXForumPost.Scheme; }
			}

			#endregion
		}

		#region Constructors

		public BXForum()
		{ }

		/// <summary>
		/// The encoder is the one used by the string getters below, such as Name and Code.
		/// </summary>
		public BXForum(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }

		public BXForum(string forumName)
			: this()
		{
			Name = forumName;
		}

		public BXForum(string forumName, IBXTextEncoder textEncoder)
			: this(textEncoder)
		{
			Name = forumName;
		}

		#endregion

		#region Instance members - Properties

		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "Forum"; }
		}

		public int Id
		{
			get { return this.GetValue<int>("ID"); }
			set { this.SetValue("ID", value); }
		}

		public bool Active
		{
			get { return this.GetValue<bool>("Active"); }
			set { this.SetValue("Active", value); }
		}

		public DateTime DateCreate
		{
			get { return this.GetValue<DateTime>("DateCreate"); }
			// DateTime.MinValue is stored as null, so an unset date stays empty in the database;
			// VerifyEntry uses MinValue to spot a new forum with no creation date.
			set { this.SetValue("DateCreate", value != DateTime.MinValue ? (object)value : null); }
		}

		public string Name
		{
			// Strings are stored raw but pass through the entity's TextEncoder on every read, so a
			// reader gets the encoded form.
			get { return TextEncoder.Encode(this.GetValue<string>("Name")); }
			set { this.SetValue("Name", value); }
		}

		public string Description
		{
			get { return TextEncoder.Encode(this.GetValue<string>("Description")); }
			set { this.SetValue("Description", value); }
		}

		public int CategoryId
		{
			get { return this.GetValue<int>("CategoryId"); }
			set
			{
				// The stored Category value belongs to the old id, so it is dropped before the id
				// changes and Category then loads for the new id.
				values.Remove("Category");
				this.SetValue("CategoryId", value);
			}
		}

		public BXForumCategory Category
		{
			get
			{
				// Returns null for no category, with no join lookup, because CategoryId has 0 as
				// its empty value.
				if (CategoryId <= 0)
				{
					return null;
				}
				return GetJoinedEntity<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>("Category", "Category", "CategoryId");
			}
		}

		public int Sort
		{
			get { return this.GetValue<int>("Sort"); }
			set { this.SetValue("Sort", value); }
		}

		public int Topics
		{
			get { return this.GetValue<int>("Topics"); }
			set { this.SetValue("Topics", value); }
		}

		public int QueuedTopics
		{
			get { return this.GetValue<int>("QueuedTopics"); }
			set { this.SetValue("QueuedTopics", value); }
		}

		public int Replies
		{
			get { return this.GetValue<int>("Replies"); }
			set { this.SetValue("Replies", value); }
		}

		public int QueuedReplies
		{
			get { return this.GetValue<int>("QueuedReplies"); }
			set { this.SetValue("QueuedReplies", value); }
		}

		public string Code
		{
			get { return TextEncoder.Encode(this.GetValue<string>("Code")); }
			set { this.SetValue("Code", value); }
		}

		public string XmlId
		{
			get { return TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}

		public bool AllowBBCode
		{
			get { return this.GetValue<bool>("AllowBBCode"); }
			set { this.SetValue("AllowBBCode", value); }
		}

		public bool AllowSmiles
		{
			get { return this.GetValue<bool>("AllowSmiles"); }
			set { this.SetValue("AllowSmiles", value); }
		}

		public long LastPostId
		{
			get { return this.GetValue<long>("LastPostId"); }
			set
			{
				// As with CategoryId, the stored LastPost value is dropped so that it cannot
				// describe a different post than the new id.
				values.Remove("LastPost");
				this.SetValue("LastPostId", value);
			}
		}

		public BXForumPost LastPost
		{
			get
			{
				// A forum with no posts has LastPostId 0, so no lookup is tried.
				if (LastPostId <= 0L)
				{
					return null;
				}
				return GetJoinedEntity<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>("LastPost", "LastPost", "LastPostId");
			}
		}

		public DateTime LastPostDate
		{
			get { return this.GetValue<DateTime>("LastPostDate"); }
			set { this.SetValue("LastPostDate", value != DateTime.MinValue ? (object)value : null); }
		}

		public int LastPosterId
		{
			get { return this.GetValue<int>("LastPosterId"); }
			set { this.SetValue("LastPosterId", value); }
		}

		public string LastPosterName
		{
			get { return TextEncoder.Encode(this.GetValue<string>("LastPosterName")); }
			set { this.SetValue("LastPosterName", value); }
		}

		public bool IndexContent
		{
			get { return this.GetValue<bool>("IndexContent"); }
			set { this.SetValue("IndexContent", value); }
		}

		public BXForumSiteCollection Sites
		{
			// Loaded through the scheme's Sites linked field, that is, the b_ForumInSite rows
			// whose ForumId equals this forum's ID.
			get { return GetLinkedValue<BXForumSiteCollection>("Sites"); }
		}

		#endregion

		        /// <summary>
		/// <para class="xmldoc-en">
		/// Determines if the current user allowed to perform the operation defined by the parameter <paramref name="operation">operation</paramref> on the current forum instance.
		/// </para>
		/// <para class="xmldoc-ru">
		/// Определяет доступно ли текущему пользователю выполнить операцию, задаваемую входным параметром <paramref name="operation">operation</paramref>,
		/// для текущего экземпляра объекта форума.
		/// </para>
		/// </summary>
		/// <param name="operation">
		/// <para class="xmldoc-en">Checking operation.</para>
		/// <para class="xmldoc-ru">Выполняемая операция.</para>
		/// </param>
		/// <returns>true - if the current user allowed to perform the operation on the sender instance, otherwise - false.</returns>
		public bool IsUserCanOperate(string operation)
		{
			// A request user that is not a BXPrincipal, such as a non-framework principal, is
			// denied every operation.
			BXPrincipal user = HttpContext.Current.User as BXPrincipal;
			if (user == null)
			{
				return false;
			}

			// The check is made against this instance's Id, so an unsaved forum (Id 0) is checked
			// as forum 0.
			return user.IsCanOperate(operation, BXForumModuleConfiguration.Id, Id);
		}

		/// <summary>
		/// <para class="xmldoc-en">
		/// Determines if the current user allowed to perform the operation defined by the parameter <paramref name="operation">operation</paramref> for the specified forum instance.
		/// </para>
		/// <para class="xmldoc-ru">
		/// Определяет доступно ли текущему пользователю выполнить операцию, задаваемую входным параметром <paramref name="operation">operation</paramref>,		/// для форума с идентификатором <paramref name="forumId">forumId</paramref>.
		/// </para>
		/// </summary>
		/// <param name="forumId">
		/// <para class="xmldoc-en">Forum identifier.</para>
		/// <para class="xmldoc-ru">Идентификатор форума.</para>
		/// </param>
		/// <param name="operation">
		/// <para class="xmldoc-en">Checking operation.</para>
		/// <para class="xmldoc-ru">Выполняемая операция.</para>
		/// </param>
		/// <returns>
		/// <para class="xmldoc-en">true - if the current user allowed to perform the operation on the specified forum, otherwise - false.</para>
		/// <para class="xmldoc-ru">true - если текущему пользователю разрешено выполнять определенную операцию для данного форума, в ином случае - false.</para>
		/// </returns>
		public static bool IsUserCanOperate(int forumId, string operation)
		{
			// Same rule as the instance method, without loading the forum.
			BXPrincipal user = HttpContext.Current.User as BXPrincipal;
			if (user == null)
			{
				return false;
			}

			return user.IsCanOperate(operation, BXForumModuleConfiguration.Id, forumId);
		}

		/// <summary>
		/// Runs inside the delete transaction. Role task and operation bindings keyed by this
		/// forum's id are removed first. One batch then reads the distinct positive author ids,
		/// deletes the link topics elsewhere whose MovedTo points at a topic in this forum, and
		/// deletes this forum's posts and topics. The author select comes first, because once the
		/// posts are gone there is no way to know whose counters need resynchronizing.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXRoleManager.RemoveRoleFromTasks(BXForumModuleConfiguration.Id, Id.ToString());
			BXRoleManager.RemoveRoleFromOperations(BXForumModuleConfiguration.Id, Id.ToString());

			// preparing synchronization data
			using (BXSqlCommand command = conn.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandType = CommandType.Text;
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ForumId", SqlDbType.Int, Id));
				command.CommandText =
					@"
					SELECT DISTINCT AuthorId FROM b_ForumPost WHERE ForumId = @ForumId AND AuthorId > 0;

					DELETE FROM b_ForumTopic 
					WHERE ID IN (
						SELECT TopicLink.ID FROM b_ForumTopic TopicOriginal 
						INNER JOIN b_ForumTopic TopicLink ON TopicOriginal.ID = TopicLink.MovedTo
						WHERE TopicOriginal.ForumId = @ForumId
					);

					DELETE FROM b_ForumPost WHERE ForumId = @ForumId;
					DELETE FROM b_ForumTopic WHERE ForumId = @ForumId;
				";

				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					// Only the author list is kept here; the resynchronizing waits for
					// DeleteAfterSuccess, outside this transaction.
					synchUserIds = GetSynchronizedUsers(reader);
				}
			}
		}

		/// <summary>
		/// Runs after the delete has succeeded. Authors are resynchronized on a fresh connection,
		/// because the transaction's connection is not passed here. A scheduler agent with Action
		/// Remove then clears the forum's search entries in the background.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			if (synchUserIds != null)
			{
				SynchronizeUsers(synchUserIds, null);
			}

			BXSchedulerAgent agent = new BXSchedulerAgent();			
			// The agent runs IndexSynchronizer, which reads the Action and ForumId parameters set
			// below.
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Remove.ToString("G"));
			agent.Parameters.Add("ForumId", Id);
			// Scheduled for now; the indexing happens when the scheduler runs the agent, not
			// during this call.
			agent.StartTime = DateTime.Now;
			agent.Save();
		}

		/// <summary>
		/// The stored copy is loaded before saving, so the old Active value can be compared with
		/// the new one. An id that is no longer in the database throws ArgumentException before
		/// anything is written.
		/// </summary>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXForum forumOriginal = GetById(Id);
			if (forumOriginal == null)
			{
				throw new ArgumentException(BXForumModule.GetMessage("Forum.Error.NotFound"));
			}

			base.Update(conn, trans);

			// Author totals are resynchronized only when the forum's active flag has changed.
			if (Active != forumOriginal.Active)
			{
				using (BXSqlConnection connection = new BXSqlConnection())
				{
					connection.Open();
					using (BXSqlCommand command = connection.CreateCommand())
					{
						command.CommandType = CommandType.Text;
						command.CommandText = "SELECT DISTINCT AuthorId FROM b_ForumPost WHERE ForumId = @ForumId AND AuthorId > 0;";
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ForumId", SqlDbType.Int, Id));
						using (BXSqlDataReader reader = command.ExecuteReader())
						{
							// The author ids come in batches of at most 100 from
							// GetSynchronizedUsers, and each batch is one stored procedure call.
							SynchronizeUsers(GetSynchronizedUsers(reader), conn);
						}
					}
				}
			}
		}

		/// <summary>
		/// After any successful update, an Auto agent is scheduled; IndexSynchronizer then builds
		/// or removes the forum's index entries according to the new Active and IndexContent
		/// values.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			BXSchedulerAgent agent = new BXSchedulerAgent();			
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Auto.ToString("G"));
			agent.Parameters.Add("ForumId", Id);
			agent.StartTime = DateTime.Now;
			agent.Save();
		}

		/// <summary>
		/// Reads AuthorId from each row and joins the values into comma-separated strings of at
		/// most 100 ids each. For example, 250 rows give three strings holding 100, 100 and 50 ids;
		/// exactly 200 rows give two strings; no rows give an empty list. The reader is read to the
		/// end but not closed here.
		/// </summary>
		internal static ICollection<string> GetSynchronizedUsers(BXSqlDataReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			int count = 0;
			StringBuilder userIdsBuilder = new StringBuilder();
			List<string> usersIdList = new List<string>();

			while (true)
			{
				if (!reader.Read())
				{
					// The last, partly filled batch is flushed only when it holds at least one id,
					// so no empty string is ever added.
					if (userIdsBuilder.Length > 0)
					{
						usersIdList.Add(userIdsBuilder.ToString());
					}
					break;
				}

				if (count > 0)
				{
					userIdsBuilder.Append(",");
				}
				userIdsBuilder.Append(reader["AuthorId"].ToString());
				count++;

				// Once a batch has 100 ids, it is stored and the builder and counter are reset, so
				// the next id starts a new string with no leading comma.
				if (count >= 100)
				{
					usersIdList.Add(userIdsBuilder.ToString());
					count = 0;
					userIdsBuilder.Length = 0;
				}
			}

			return usersIdList;
		}

		/// <summary>
		/// Calls Forum_SynchronizeUser once for each batch string, reusing one command and clearing
		/// its parameters between calls. With a null connection, the method opens its own and
		/// closes it in finally, even on failure; a connection passed in is left open. An empty
		/// collection runs no calls, and a null collection throws.
		/// </summary>
		internal static void SynchronizeUsers(ICollection<string> usersId, BXSqlConnection conn)
		{
			if (usersId == null)
			{
				throw new ArgumentNullException("usersId");
			}

			bool local = false;
			try
			{
				if (conn == null)
				{
					local = true;
					conn = new BXSqlConnection();
					conn.Open();
				}

				BXSqlCommand command = conn.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "Forum_SynchronizeUser";

				foreach (string userId in usersId)
				{
					command.Parameters.Clear();
					command.AddParameter("@UsersId", SqlDbType.VarChar, userId);
					command.ExecuteNonQuery();
				}
			}
			finally
			{
				if (local && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}
		}

		/// <summary>
		/// Runs Forum_SynchronizeForum for one forum and follows the same rule as SynchronizeUsers:
		/// it opens and closes a connection only when none is given. Ids of zero or less throw
		/// before any connection is opened.
		/// </summary>
		internal static void SynchronizeForum(int forumId, BXSqlConnection conn)
		{
			if (forumId <= 0)
			{
				throw new ArgumentOutOfRangeException("forumId");
			}

			bool local = false;
			try
			{
				if (conn == null)
				{
					local = true;
					conn = new BXSqlConnection();
					conn.Open();
				}

				BXSqlCommand command = new BXSqlCommand();
				command.Connection = conn;
				command.CommandText = "Forum_SynchronizeForum";
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@ForumId", SqlDbType.Int, forumId);
				command.ExecuteNonQuery();
			}
			finally
			{
				if (local && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}
		}

		/// <summary>
		/// Same pattern as SynchronizeForum, for one topic through Forum_SynchronizeTopic; ids of
		/// zero or less throw.
		/// </summary>
		internal static void SynchronizeTopic(int topicId, BXSqlConnection conn)
		{
			if (topicId <= 0)
			{
				throw new ArgumentOutOfRangeException("topicId");
			}

			bool local = false;
			try
			{
				if (conn == null)
				{
					local = true;
					conn = new BXSqlConnection();
					conn.Open();
				}

				BXSqlCommand command = new BXSqlCommand();
				command.Connection = conn;
				command.CommandText = "Forum_SynchronizeTopic";
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@TopicId", SqlDbType.Int, topicId);
				command.ExecuteNonQuery();
			}
			finally
			{
				if (local && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// A new forum with no creation date gets the current time before the base checks run;
			// a date already set is kept.
			if (IsNew && DateCreate == DateTime.MinValue)
			{
				DateCreate = DateTime.Now;
			}

			return base.VerifyEntry();
		}

		/// <summary>
		/// Indexes every approved post in an approved topic of the forum in one pass and one query,
		/// with no paging. Inactive forums and forums with IndexContent off are skipped. A null
		/// forum throws on the first property read.
		/// </summary>
		public static void IndexForum(BXForum forum)
		{
			if (!forum.Active || !forum.IndexContent)
			{
				return;
			}
			BXFilter filter = 
				new BXFilter(
					new BXFilterItem(BXForumPost.Fields.ForumId, BXSqlFilterOperators.Equal, forum.Id),
					new BXFilterItem(BXForumPost.Fields.Approved, BXSqlFilterOperators.Equal, true),
					new BXFilterItem(BXForumPost.Fields.Topic.Approved, BXSqlFilterOperators.Equal, true)
				);

			BXForumPostCollection posts = 
				BXForumPost.GetList(filter, null, new BXSelectAdd(BXForumPost.Fields.Topic), null);

			// One cache is shared across all posts of the run, so data repeated between posts can
			// be reused.
			BXForumIndexingCache indexingCache = new BXForumIndexingCache();
			foreach (BXForumPost post in posts)
			{
				BXForumPost.IndexContent(post, post.Topic, indexingCache);
			}
		}

		/// <summary>
		/// Asks the search module to delete every entry grouped under this forum id; ids of zero or
		/// less throw before the command is sent.
		/// </summary>
		public static void DeleteSearchIndex(int forumId)
		{
			if (forumId <= 0)
			{
				throw new ArgumentOutOfRangeException("forumId");
			}

			BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
			command.AddP("moduleId", BXForumModuleConfiguration.Id);
			command.AddP("itemGroup", forumId);
			command.Send();
		}

		/// <summary>
		/// Scheduler agent that keeps the search index in step with a forum. Its inputs are read
		/// lazily from the agent parameters: ForumId, PostId (the last post indexed so far) and
		/// Action. Building is done in batches of KSelection posts. After each full batch, the
		/// agent stores the last post id and moves its start time forward by three seconds. Every
		/// other path ends in Terminate, which deletes the agent.
		/// </summary>
		public class IndexSynchronizer : IBXAgentExecutor
		{
			#region Constants

			/// <summary>
			/// Posts indexed per agent run; a batch of exactly this size means more posts may
			/// remain.
			/// </summary>
			private const int KSelection = 100;

			#endregion

			#region Agent executor members

			private BXSchedulerAgent _agent = null;
			public BXSchedulerAgent Agent
			{
				get { return _agent; }
			}

			#endregion

			#region Externals

			private BXParamsBag<object> _parameters = null;

			/// <summary>
			/// Parsed from the parameters once and cached. While no parameters are set, 0 is
			/// returned and nothing is cached.
			/// </summary>
			private int? _forumId = null;
			public int ForumId
			{
				get
				{
					if (_forumId == null)
					{
						if (_parameters == null)
						{
							return 0;
						}
						return (_forumId = _parameters.GetInt("ForumId", 0)).Value;
					}
					return _forumId.GetValueOrDefault();
				}
			}

			private BXForum _forum = null;
			private bool _forumIsGot = false;
			public BXForum Forum
			{
				get
				{
					// The lookup result is cached, including a null result, so a missing forum is
					// queried only once for each executor instance.
					if (_forumIsGot)
					{
						return _forum;
					}

					if (ForumId <= 0)
					{
						_forumIsGot = true;
						return _forum = null;
					}

					// Only Active and IndexContent are selected, because those are the only fields
					// BuildIndex and the Auto choice read.
					var forum = 
						BXForum.GetList(
							new BXFilter(new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, ForumId)),
							null,
							new BXSelect(
								new BXSchemeFieldBase[]
								{
									BXForum.Fields.Active,
									BXForum.Fields.IndexContent 
								}),
							new BXQueryParams(new BXPagingOptions(0, 1))
						);
					_forumIsGot = true;
					return (_forum = forum.Count > 0 ? forum[0] : null);
				}
			}

			private long? _postId = null;
			public long PostId
			{
				get
				{
					if (_postId == null)
					{
						if (_parameters == null)
						{
							return 0;
						}
						// A missing PostId parameter reads as 0, meaning no earlier batch, so the
						// next batch starts from the forum's first post.
						return (_postId = _parameters.GetLong("PostId", 0)).Value;
					}
					return _postId.GetValueOrDefault();
				}
			}

			private IndexSynchronizerAction? _action = null;
			public IndexSynchronizerAction Action
			{
				get
				{
					if (_action == null)
					{
						if (_parameters == null)
						{
							return IndexSynchronizerAction.Auto;
						}
						// A missing Action parameter defaults to Auto; a name that is not an
						// IndexSynchronizerAction member makes Enum.Parse throw.
						return (_action = (IndexSynchronizerAction)Enum.Parse(typeof(IndexSynchronizerAction), _parameters.GetString("Action", IndexSynchronizerAction.Auto.ToString("G")))).Value;
					}
					return _action.GetValueOrDefault();
				}
			}

			#endregion

			#region Executor

			/// <summary>
			/// Entry point called by the scheduler. Parameters are stored first, because every lazy
			/// property reads them. A missing forum id, or a search module that cannot say whether
			/// the forum already has entries, ends the job. Otherwise the run goes to the handler
			/// for the Action. A true result pairs with a changed start time or parameters on the
			/// agent; false always follows deleting it.
			/// </summary>
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				if (agent == null)
				{
					throw new ArgumentNullException("agent");
				}

				_agent = agent;
				_parameters = parameters;
				if (ForumId <= 0)
				{
					return Terminate();
				}

				ResolveContentPresence();
				if (!IsContentPresenceResolved)
				{
					return Terminate();
				}

				if (Action == IndexSynchronizerAction.Auto)
				{
					// Auto mode ends the job when the forum is gone, builds the index when the
					// forum is active and indexable, and otherwise removes the forum's index
					// entries and ends the job.
					return Forum == null ? Terminate() : ((Forum.Active && Forum.IndexContent) ? BuildIndex() : RemoveIndex(true));
				}
				else
					if (Action == IndexSynchronizerAction.Build)
					{
						return BuildIndex();
					}
					else
						if (Action == IndexSynchronizerAction.Remove)
						{
							return RemoveIndex(true);
						}
						else
							if (Action == IndexSynchronizerAction.Rebuild)
							{
								return RebuildIndex();
							}
							else
							{
								return Terminate();
							}
			}

			/// <summary>
			/// Deletes the agent so that it is not run again, and returns false.
			/// </summary>
			private bool Terminate()
			{
				if (_agent != null)
				{
					_agent.Delete();
				}
				return false;
			}

			#endregion

			#region Indexing

			/// <summary>
			/// Null until ResolveContentPresence finishes a query. After a failure it stays false,
			/// so Execute ends the job.
			/// </summary>
			private bool? _isContentPresenceResolved = null;
			public bool IsContentPresenceResolved
			{
				get
				{
					return _isContentPresenceResolved.GetValueOrDefault();
				}
			}

			/// <summary>
			/// Resolves on first use; reads _hasContent, which stays false when resolution failed.
			/// </summary>
			public bool HasContent
			{
				get
				{
					ResolveContentPresence();
					return _hasContent;
				}
			}

			private bool _hasContent = false;
			/// <summary>
			/// Asks the search module, through a command, whether it holds entries for this forum.
			/// The first handler that answers Ok gives the result. If none answers Ok, or the call
			/// throws, both flags become false, and no further query is made for this instance
			/// because the flag is no longer null. With no forum id, nothing is queried and the
			/// flag stays null.
			/// </summary>
			public void ResolveContentPresence()
			{
				if (_isContentPresenceResolved != null)
				{
					return;
				}

				if (ForumId <= 0)
				{
					return;
				}

				try
				{
					BXCommand command = new BXCommand("Nordenex.Search.HasContent");
					// Module id and forum id are sent as a lowercase string and as a string, the
					// same form RemoveIndex uses.
					command.AddP("moduleId", BXForumModuleConfiguration.Id.ToLowerInvariant());
					command.AddP("itemGroup", ForumId.ToString());
					command.Send();
					foreach (var result in command.CommandResultDictionary.Values)
					{
						if (result.CommandResult == BXCommandResultType.Ok)
						{
							_hasContent = (bool)result.Result;
							_isContentPresenceResolved = true;
							return;
						}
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
				// Stops when the forum is gone, inactive or not indexable. It also stops when the
				// index already holds this forum's entries and this is a first run (PostId 0), so
				// a finished index is not built again; later batches carry a PostId and go on.
				if (Forum == null || !Forum.Active || !Forum.IndexContent || (HasContent && PostId <= 0))
				{
					return Terminate();
				}

				BXFilter filter = new BXFilter();
				filter.Add(new BXFilterItem(BXForumPost.Fields.ForumId, BXSqlFilterOperators.Equal, ForumId));
				if (PostId > 0)
				{
					// Continues after the last post indexed by the previous run; ascending id
					// order makes this cursor skip no post.
					filter.Add(new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.Greater, PostId));
				}
				filter.Add(new BXFilterItem(BXForumPost.Fields.Approved, BXSqlFilterOperators.Equal, true));
				filter.Add(new BXFilterItem(BXForumPost.Fields.Topic.Approved, BXSqlFilterOperators.Equal, true));
				BXOrderBy order = new BXOrderBy(new BXOrderByPair(BXForumPost.Fields.Id, BXOrderByDirection.Asc));
				BXForumPostCollection posts =
					BXForumPost.GetList(
						filter,
						order,
						new BXSelectAdd(BXForumPost.Fields.Topic),
						new BXQueryParams(new BXPagingOptions(0, KSelection)),
						BXTextEncoder.EmptyTextEncoder);

				BXForumIndexingCache indexingCache = new BXForumIndexingCache();
				foreach (BXForumPost post in posts)
				{
					BXForumPost.IndexContent(post, post.Topic, indexingCache);
				}

				// A full batch means more posts may follow. For example, 250 posts take three runs
				// of 100, 100 and 50, and the third run terminates. With exactly 200 posts, a
				// third run finds none and terminates.
				if (posts.Count == KSelection)
				{
					Agent.Parameters["PostId"] = posts[KSelection - 1].Id;
					Agent.StartTime = DateTime.Now.AddSeconds(3);
					return true;
				}

				return Terminate();
			}

			/// <summary>
			/// Removes the current entries without ending the job, then switches the agent to Build
			/// and reschedules it for three seconds later, so the next run indexes from the first
			/// post.
			/// </summary>
			private bool RebuildIndex()
			{
				RemoveIndex(false);
				Agent.StartTime = DateTime.Now.AddSeconds(3);
				Agent.Parameters["Action"] = IndexSynchronizerAction.Build.ToString("G");
				return true;
			}

			/// <summary>
			/// Sends the delete command only when the forum is known to have entries. A delete
			/// failure is ignored, so the job still ends or continues as asked. With terminate
			/// false, the agent is kept and true is returned.
			/// </summary>
			private bool RemoveIndex(bool terminate)
			{
				if (HasContent)
				{
					try
					{
						BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
						command.AddP("moduleId", BXForumModuleConfiguration.Id.ToLowerInvariant());
						command.AddP("itemGroup", ForumId.ToString());
						command.Send();
					}
					catch (Exception)
					{
					}
				}

				return terminate ? Terminate() : true;
			}

			#endregion
		}

		/// <summary>
		/// Values stored by name in the agent's Action parameter; Auto picks Build or Remove from
		/// the forum's current flags.
		/// </summary>
		public enum IndexSynchronizerAction
		{
			Auto = 1,
			Build = 2,
			Remove = 3,
			Rebuild = 4
		}
	}
}
