/*
 * Defines the advertising space record: a row of the b_AdvSpace table with a code, name,
 * description, active flag, sort order, timestamps and author ids. Values live in the base
 * entity's named value store, and the properties read and write that store by field name. The
 * nested Scheme declares the same field names as table columns, plus two joins to users. Before a
 * save, VerifyEntry rejects a code already used by another space, fills in the last-modification
 * author and refreshes the modification time.
 */
using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Advertising
{
	public class BXAdvertisingSpace : BXEntity<BXAdvertisingSpace, BXAdvertisingSpaceCollection, BXAdvertisingSpace.Scheme>
	{
		#region BXEntity overridden

		public override string ModuleId
		{
			get { return BXAdvertisingModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BXAdvertisingSpace"; }
		}

		#endregion

		#region Entry verification

		/// <summary>
		/// Each check runs before base.VerifyEntry, so the fields it sets here are part of what the
		/// base verification sees.
		/// </summary>
		protected override BXModifyStatus VerifyEntry ()
		{
			// If Code is already used for another advertising space, return error
			BXAdvertisingSpaceCollection sameCodeEntityCollection = GetList (new BXFilter (new BXFilterItem (Fields.Code, BXSqlFilterOperators.Equal, Code)), null);
			// Only the first match is compared. For example, if space 5 already has code "top",
			// saving space 5 with "top" passes, but a new space, or space 8, with "top" fails.
			if (sameCodeEntityCollection.Count > 0)
			{
				// Is it another space, or the same?..
				if (IsNew || sameCodeEntityCollection [0].Id != Id)
				{
					// Code already exists
					return new BXModifyStatus (BXModifyStatusResult.VerificationError,
						new Exception (string.Format (BXAdvertisingModule.GetMessageRaw ("AdvertisingSpace.VerificationError.CodeAlreadyExists"), Code)));
				}
			}


			// Enforce that LastModificationAuthorId is set if AuthorId is set
			int authorId = AuthorId;
			// When AuthorId is 7 and LastModificationAuthorId is still 0, the modifier becomes 7.
			// A modifier that is already set is never overwritten.
			if (authorId > 0 && LastModificationAuthorId <= 0)
			{
				LastModificationAuthorId = authorId;
			}


			// New entries keep the timestamp set in the constructor, so only updates move
			// DateLastModified forward.
			if (! IsNew)
			{
				DateLastModified = DateTime.Now;
			}

			return base.VerifyEntry ();
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Both dates get one DateTime.Now reading, so a fresh entity has equal creation and
		/// modification times.
		/// </summary>
		public BXAdvertisingSpace ()
		{
			DateCreated = DateTime.Now;
			DateLastModified = DateCreated;
		}

		#endregion

		#region Scheme

		public class Scheme : BXScheme<BXAdvertisingSpace.Scheme>
		{
			static Scheme ()
			{
				// The names given to AddField must match the strings the entity properties pass to
				// GetValue and SetValue.
				SetTable ("b_AdvSpace", "AdvSpace");

				AddField ("Id", new BXTableField ("ID", SqlDbType.Int, 0, false, true, true));
				AddField ("Name", new BXTableField ("Name", SqlDbType.NVarChar, 256, false));
				AddField ("Description", new BXTableField ("Description", SqlDbType.NVarChar, 2048, true));
				AddField ("Code", new BXTableField ("Code", SqlDbType.NVarChar, 256, false, string.Empty));
				AddField ("Active", new BXTableField ("Active", SqlDbType.Bit, false, true));

				AddField ("DateCreated", new BXTableField ("DateCreated", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
				AddField ("DateLastModified", new BXTableField ("DateLastModified", SqlDbType.DateTime, false,
				                                                DateTimeDefaultValueGenerator));

				AddField ("AuthorId", new BXTableField ("AuthorId", SqlDbType.Int, false));
				AddField ("LastModificationAuthorId", new BXTableField ("LastModificationAuthorId", SqlDbType.Int, false));

				AddField ("Sort", new BXTableField ("Sort", SqlDbType.Int, false, 10));

				AddField ("XmlId", new BXTableField ("XmlId", SqlDbType.VarChar, 256, true));


				// Join with users
				AddField ("Author", new BXSchemeField ("Author", typeof (BXUser),
				                                       new BXSchemeFieldBase.BXAssignField (SelectField ("AuthorId"), "ID", "SA", false)));

				AddField ("LastModificationAuthor", new BXSchemeField ("LastModificationAuthor", typeof (BXUser),
				                                                       new BXSchemeFieldBase.BXAssignField (SelectField ("LastModificationAuthorId"), "ID", "SLMA", false)));
			}

			#region Public fields

			public BXSchemeFieldBase Id
			{
				get { return GetField ("Id"); }
			}

			public BXSchemeFieldBase Name
			{
				get { return GetField ("Name"); }
			}

			public BXSchemeFieldBase Description
			{
				get { return GetField ("Description"); }
			}

			public BXSchemeFieldBase Code
			{
				get { return GetField ("Code"); }
			}

			public BXSchemeFieldBase Active
			{
				get { return GetField ("Active"); }
			}

			public BXSchemeFieldBase DateCreated
			{
				get { return GetField ("DateCreated"); }
			}

			public BXSchemeFieldBase DateLastModified
			{
				get { return GetField ("DateLastModified"); }
			}

			public BXSchemeFieldBase AuthorId
			{
				get { return GetField ("AuthorId"); }
			}

			public BXUser.Scheme Author
			{
				get { return (BXUser.Scheme) ((BXSchemeField) GetField ("Author")).Scheme; }
			}

			public BXSchemeFieldBase LastModificationAuthorId
			{
				get { return GetField ("LastModificationAuthorId"); }
			}

			public BXUser.Scheme LastModificationAuthor
			{
				get { return (BXUser.Scheme) ((BXSchemeField) GetField ("LastModificationAuthor")).Scheme; }
			}

			public BXSchemeFieldBase Sort
			{
				get { return GetField ("Sort"); }
			}

			public BXSchemeFieldBase XmlId
			{
				get { return GetField ("XmlId"); }
			}

			#endregion
		}

		#endregion

		#region Public members

		#region Fields

		public int Id
		{
			get { return GetValueOrDefault<int> ("Id", 0); }
			set { SetValue ("Id", value); }
		}

		public string Name
		{
			// Name, Description, Code and XmlId are returned through TextEncoder.Encode, while
			// their setters store the value as given.
			get { return TextEncoder.Encode (GetValueOrDefault<string> ("Name", string.Empty)); }
			set { SetValue ("Name", value); }
		}

		public string Description
		{
			get { return TextEncoder.Encode (GetValueOrDefault<string> ("Description", string.Empty)); }
			set { SetValue ("Description", value); }
		}

		public string Code
		{
			get { return TextEncoder.Encode (GetValueOrDefault<string> ("Code", string.Empty)); }
			set { SetValue ("Code", value); }
		}

		public bool Active
		{
			// A space with no stored Active value reads as active.
			get { return GetValueOrDefault<bool> ("Active", true); }
			set { SetValue ("Active", value); }
		}

		public DateTime DateCreated
		{
			get { return GetValue<DateTime> ("DateCreated"); }
			set { SetValue ("DateCreated", value); }
		}

		public DateTime DateLastModified
		{
			get { return GetValue<DateTime> ("DateLastModified"); }
			set { SetValue ("DateLastModified", value); }
		}

		public int AuthorId
		{
			get { return GetValueOrDefault<int> ("AuthorId", 0); }
			set
			{
				SetValue ("AuthorId", value);
				// The cached joined user is dropped, so the next Author read fetches the user for
				// the new id.
				values.Remove ("Author");
			}
		}

		public BXUser Author
		{
			get
			{
				// Ids below 1 mean no author, and null is returned without a lookup.
				if (AuthorId < 1)
				{
					return null;
				}
				return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme> ("Author", "Author", "AuthorId");
			}
			set
			{
				// The id is written with SetValue directly, not through the AuthorId setter, so
				// the user just stored is not removed again. Setting null removes the id, which
				// then reads as 0.
				SetValue ("Author", value);
				if (value == null)
				{
					values.Remove ("AuthorId");
				}
				else
				{
					SetValue ("AuthorId", value.UserId);
				}
			}
		}

		public int LastModificationAuthorId
		{
			get { return GetValueOrDefault<int> ("LastModificationAuthorId", 0); }
			set
			{
				SetValue ("LastModificationAuthorId", value);
				// This drops the cached modifier for the same reason the AuthorId setter drops
				// Author.
				values.Remove ("LastModificationAuthor");
			}
		}

		public BXUser LastModificationAuthor
		{
			get
			{
				if (LastModificationAuthorId < 1)
				{
					return null;
				}
				return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme> ("LastModificationAuthor", "LastModificationAuthor", "LastModificationAuthorId");
			}
			set
			{
				// Keeps LastModificationAuthorId in step with the given user, or removes it when
				// the user is null.
				SetValue ("LastModificationAuthor", value);
				if (value == null)
				{
					values.Remove ("LastModificationAuthorId");
				}
				else
				{
					SetValue ("LastModificationAuthorId", value.UserId);
				}
			}
		}

		public int Sort
		{
			// Reads as 10 when no sort value is stored.
			get { return GetValueOrDefault<int> ("Sort", 10); }
			set { SetValue ("Sort", value); }
		}
		public string XmlId
		{
			get { return TextEncoder.Encode (GetValue<string> ("XmlId")); }
			set { SetValue ("XmlId", value); }
		}

		#endregion

		#endregion
	}
}
