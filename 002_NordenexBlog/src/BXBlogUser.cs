/*
 * Keeps per-user blog data, a post counter, in b_BlogUser, keyed by the system user id and linked
 * to BXUser through that same id. EnsureCreated adds a missing row for a user, and Synchronize
 * hands the user and blog ids to a stored procedure. The User property resolves the related
 * account once and caches it in the values dictionary. The nested PublicFacade lets a user profile
 * load this record and save it, assigning the id from the profile's user before the first save.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;

namespace Nordenex.Blog
{
	public class BXBlogUser : BXEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>
	{
		#region Class BXBlogUser.Scheme
		public new class Scheme : BXScheme<BXBlogUser.Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogUser", UseAliasForAllSelectedFields ? "BlogUser" : null);
				// The key is not an identity column, so the id must be assigned before saving and
				// holds the system user id.
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, /*isKey */true, /*isIdentity*/false));
				AddField("PostCount", new BXTableField("PostCount", SqlDbType.Int, /*allowNulls*/false, /*defaultValue*/ 0));
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "BU", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			public BXSchemeFieldBase PostCount { get { return GetField("PostCount"); } }
			public BXUser.Scheme User { get { return ((BXSchemeField)GetField("User")).Scheme as BXUser.Scheme; } }
		}
		#endregion

		public BXBlogUser() { }

		public BXBlogUser(Services.Text.IBXTextEncoder textEncoder) : base(textEncoder) { }

		public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
		public override string EntityId { get { return "BlogUser"; } }

		#region Static methods
		/// <summary>
		/// Ensures that a blog user with the specified id exists.
		/// </summary>
		/// <remarks>
		/// If no propper entity is found then new one will be created and saved.
		/// </remarks>
		/// <param name="sysUserId">User id.</param>
		public static void EnsureCreated(int sysUserId)
		{
			// Ids of zero or below are rejected before any lookup, and an existing row is left
			// unchanged.
			if (sysUserId <= 0)
			{
				throw new System.ArgumentException("Must not be less or equals 0!", "sysUserId");
			}

			BXBlogUser entity = BXBlogUser.GetById(sysUserId);
			if(entity != null)
			{
				return;
			}

			entity = new BXBlogUser();
			entity.Id = sysUserId;
			entity.Save();
		}

		/// <summary>
		/// Synchronizes the blog user data with the provided blog.
		/// </summary>
		/// <param name="userId">User id.</param>
		/// <param name="blogId">Blog id.</param>
		/// <param name="connection">SQL connection.</param>
		public static void Synchronize(int userId, int blogId, BXSqlConnection connection)
		{
			if (userId <= 0)
			{
				throw new ArgumentException("Must not be less or equals 0!", "userId");
			}
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			// The command uses only the given connection, which must already be open, and no
			// transaction is attached.
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.Connection = connection;
				command.CommandText = "BlogUser_Synchronize";
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@UserId", SqlDbType.Int, userId);
				command.AddParameter("@BlogId", SqlDbType.Int, blogId);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Synchronizes the blog user data with the provided blog.
		/// </summary>
		/// <param name="userId">User id.</param>
		/// <param name="blogId">Blog id.</param>
		public static void Synchronize(int userId, int blogId)
		{
			// Opens and disposes its own connection, so this call runs outside any transaction the
			// caller holds.
			using (BXSqlConnection connection = new BXSqlConnection())
			{
				connection.Open();
				Synchronize(userId, blogId, connection);
			}
		}
		#endregion /* Static methods */

		public int Id
		{
			get { return GetValue<int>("Id"); }
			set
			{
				// Id can change only while the entity is new; the cached User is dropped so the
				// next read resolves the account for the new id.
				if (!IsNew)
				{
					throw new InvalidOperationException("Id can be set for new entities only!");
				}
				SetValue("Id", value);
				Values.Remove("User");
			}
		}

		/// <summary>
		/// Posts counter.
		/// </summary>
		public int PostCount
		{
			get { return GetValue<int>("PostCount"); }
			set { SetValue("PostCount", value); }
		}

		/// <summary>
		/// Related user.
		/// </summary>
		public BXUser User
		{
			get
			{
				object userObj;
				if (this.values.TryGetValue("User", out userObj))
				{
					return userObj as BXUser;
				}
				BXUser user = null;
				// When the entity is new, has unsaved changes, or the join carried no user, the
				// account is fetched by id instead, and only for an id above zero.
				if (IsNew || this.IsDirty || !TryResolveSingleJoin<BXUser, BXUserCollection, BXUser.Scheme>("User", out user))
				{
					if (this.Id > 0)
					{
						user = BXUser.GetById(Id, TextEncoder);
					}
				}
				// A plain object is cached when no user was found, so later reads get null from
				// the cast without querying again.
				this.values["User"] = user ?? (object)new object();
				return user;
			}
		}
		public string GetUserName()
		{
			var user = this.User;
			// Returns an empty string rather than null when no account is linked.
			return user == null ? string.Empty : user.UserName;
		}

		#region Class BXBlogUser.PublicFacade
		public class PublicFacade : Services.User.BXUserProfilePublicFacade
		{
			BXBlogUser _user;
			public BXBlogUser BlogUser { get { return _user; } }

			public override void Init()
			{
				// Loads the stored blog user for an existing profile user; a missing or new
				// profile user, or a user with no stored row, yields a fresh unsaved entity.
				_user = (this.User != null && !this.User.IsNew) ? BXBlogUser.GetById(this.User.UserId, Services.Text.BXTextEncoder.EmptyTextEncoder) : null;
				_user = _user ?? new BXBlogUser(Services.Text.BXTextEncoder.EmptyTextEncoder);
			}

			public override void Save(BXSqlTransaction transaction)
			{
				// Saving needs a profile user with an id above zero.
				if (this.User == null || this.User.UserId <= 0)
				{
					throw new InvalidOperationException("User is not defined!");
				}
				// Only a new entity gets the id assigned, because the Id setter throws once the
				// entity is no longer new.
				if (_user.IsNew)
				{
					_user.Id = this.User.UserId;
				}
				// Without a transaction, both the connection and the transaction are passed as
				// null.
				_user.Save((transaction != null) ? transaction.Connection : null, transaction);
			}
		}
		#endregion /* PublicFacade */
	}

	/// <summary>
	/// Set of <see cref="BXBlogUser"/>.
	/// </summary>
	public class BXBlogUserCollection : BXEntityCollection<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>
	{}
}
