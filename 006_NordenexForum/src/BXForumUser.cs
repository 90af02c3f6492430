using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using Nordenex;
using Nordenex.Modules;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.User;

namespace Nordenex.Forum
{
	/// <summary>
	/// Расширение профиля пользователя для модуля Форум
	/// </summary>
	public class BXForumUser: BXEntity<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>
	{
		/// <summary>
		/// Расширение профиля пользователя для модуля Форум
		/// </summary>
		public class Scheme: BXScheme<BXForumUser.Scheme>
		{
			static Scheme()
			{
				SetTable("b_ForumUser", "FU");
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumUser.Scheme" />
				/// </p>
				/// Идентификатор пользователя, которому принадлежит профиль
				/// </summary>
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, false));
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumUser.Scheme" />
				/// </p>
				/// Количество сообщений в форуме
				/// </summary>
				AddField("Posts", new BXTableField("Posts", SqlDbType.Int, false, 0));
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumUser.Scheme" />
				/// </p>
				/// Текст подписи
				/// </summary>
				AddField("Signature", new BXTableField("Signature", SqlDbType.NVarChar, 400, true));

				///// <summary>
				///// Ссылка на профиль пользователя - <see cref="BXUser" />
				///// </summary>
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "ID", "FU", false)));
			}

			/// <summary>
			/// Идентификатор пользователя
			/// </summary>
			public BXSchemeFieldBase Id { get { return this.GetField("ID"); } }
			/// <summary>
			/// Количество сообщений
			/// </summary>
			public BXSchemeFieldBase Posts { get { return this.GetField("Posts"); } }
			/// <summary>
			/// Текст подписи
			/// </summary>
			public BXSchemeFieldBase Signature { get { return this.GetField("Signature"); } }
			/// <summary>
			/// Ссылка на запись профиля пользователя - <see cref="BXUser" />
			/// </summary>
			public BXUser.Scheme User { get { return ((BXSchemeField)this.GetField("User")).Scheme as BXUser.Scheme; } }
		}

		/// <summary>
		/// Создает пустой объект
		/// </summary>
		public BXForumUser()
			: base()
		{
		}

		/// <summary>
		/// The encoder given here is what the Signature getter applies on every read.
		/// </summary>
		public BXForumUser(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}

		#region BXEntity Members
		/// <summary>
		/// Возвращает системный идентификатор модуля
		/// </summary>
		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		/// <summary>
		/// Возвращает системный идентификатор сущности
		/// </summary>
		public override string EntityId
		{
			get { return "ForumUser"; }
		}
		#endregion

		#region Properties
		/// <summary>
		/// Свойство Id
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("Id"); }
			set
			{
				// The ID is the owning user's ID, so it can only be chosen before the first save.
				if (!IsNew)
					throw new InvalidOperationException("Id can be set for new entities only.");
				SetValue("Id", value);
				// Drops any cached joined user so the next User read reloads it for the new ID.
				this.Values.Remove("User");
			}
		}
		/// <summary>
		/// Свойство "Количество сообщений"
		/// </summary>
		public int Posts
		{
			get { return GetValue<int>("Posts"); }
			set { SetValue("Posts", value); }
		}
		public string Signature
		{
			// The raw stored text is passed through the encoder on every read, so callers get
			// encoded output, not what was set.
			get { return TextEncoder.Encode(GetValue<string>("Signature")); }
			set { SetValue("Signature", value); }
		}
		/// <summary>
		/// Профиль пользователя - <see cref="BXUser" />
		/// </summary>
		public BXUser User
		{
			// Joins the user on this profile's Id; the profile shares its key with the user
			// record.
			get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "Id"); }
		}
		#endregion

		public class PublicFacade : BXUserProfilePublicFacade
		{
			private BXForumUser _user;
			public BXForumUser ForumUser
			{
				get
				{
					return this._user;
				}
			}

			public override void Init()
			{
				// A new or missing user has no stored profile to load, so loading is skipped.
				this._user = ((this.User != null) && (!this.User.IsNew)) ? BXForumUser.GetById(this.User.UserId, BXTextEncoder.EmptyTextEncoder) : null;
				// Guarantees ForumUser is never null after Init: when no profile exists yet, an
				// empty one is created with the empty encoder.
				this._user = this._user ?? new BXForumUser(BXTextEncoder.EmptyTextEncoder);
			}

			public override void Save(BXSqlTransaction transaction)
			{
				// A profile cannot be saved until the owning user has a positive ID.
				if ((this.User == null) || (this.User.UserId <= 0))
				{
					throw new InvalidOperationException("User is not defined!");
				}
				if (this._user.IsNew)
				{
					// A new profile takes the owning user's ID before its first save, because Id
					// is settable only while the entity is new.
					this._user.Id = this.User.UserId;
				}
				// With no transaction, null is passed for both connection and transaction.
				this._user.Save((transaction != null) ? transaction.Connection : null, transaction);
			}
		}
	}
}
