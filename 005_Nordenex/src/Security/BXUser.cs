/*
 * Maps a site user onto the b_Users table through the BXEntity base class. The properties read and
 * write a shared value dictionary. String getters pass through the entity's text encoder, and
 * dates are kept in UTC but shown in local time. Create, Update and Delete each run a stored
 * procedure inside a BXSqlTransactionHelper and send before, on and after action commands around
 * it. For users of an external ASP.NET membership provider, they also create, update or delete the
 * matching account in that provider. After a create or update, UpdateSelf reloads the row so the
 * instance matches the database, and the nested Scheme declares the columns and the calculated SQL
 * fields that filters and sorting use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.User;

namespace Nordenex.Security
{
	/// <summary>
	/// Represents single site user
	/// </summary>
	public sealed class BXUser : BXEntity<BXUser, BXUserCollection, BXUser.Scheme>
	{
		/// <summary>
		/// Name of the broadcast command sent by GetProfileExtensionProviders; each handler that
		/// answers Ok contributes one provider object to the result.
		/// </summary>
		static readonly string GetProfileExtensionProvidersCommand = "Nordenex.Main.User.GetProfileExtensionProviders";

		#region Implementation of BXModuleEntity

		public override string ModuleId { get { return "Main"; } }
		public override string EntityId { get { return "User"; } }

		/// <summary>
		/// Same key that GetCustomFieldsKeyInternal returns for every id, so all users share one
		/// set of custom fields.
		/// </summary>
		protected override string CustomFieldsKey { get { return "User"; } }

		#endregion

		#region Entity Properties

		/// <summary>
		/// Every property stores its value in the base dictionary under a key that matches a field
		/// registered in Scheme. UserId can only be set privately: by the constructors, and by
		/// Create from the stored procedure's output id.
		/// </summary>
		public int UserId { get { return GetValue<int>("UserId"); } private set { SetValue("UserId", value); } }
		/// <summary>
		/// The getter returns the value passed through TextEncoder, but the setter stores the raw
		/// text. DoCreate and DoUpdate send GetValue results, so encoded text is never written back
		/// to the database.
		/// </summary>
		public string FirstName { get { return TextEncoder.Encode(GetValue<string>("FirstName")); } set { SetValue("FirstName", value); } }
		public string SecondName { get { return TextEncoder.Encode(GetValue<string>("SecondName")); } set { SetValue("SecondName", value); } }
		public string LastName { get { return TextEncoder.Encode(GetValue<string>("LastName")); } set { SetValue("LastName", value); } }
		public string SiteId { get { return GetValue<string>("SiteId"); } set { SetValue("SiteId", value); } }
		public DateTime BirthdayDate { get { return GetValue<DateTime>("BirthdayDate"); } set { SetValue("BirthdayDate", value); } }
		public string Comment { get { return TextEncoder.Encode(GetValue<string>("Comment")); } set { SetValue("Comment", value); } }
		/// <summary>
		/// The dictionary and the database hold UTC. The getter converts to local time and the
		/// private setter converts back, so callers only ever see local times.
		/// </summary>
		public DateTime CreationDate { get { return GetValue<DateTime>("CreationDate").ToLocalTime(); } private set { SetValue("CreationDate", value.ToUniversalTime()); } }
		public string Email { get { return GetValue<string>("Email"); } set { SetValue("Email", value); } }
		public bool IsApproved { get { return GetValue<bool>("IsApproved"); } set { SetValue("IsApproved", value); } }
		public bool IsLockedOut { get { return GetValue<bool>("IsLockedOut"); } private set { SetValue("IsLockedOut", value); } }
		/// <summary>
		/// Compares the raw UTC value, not the local LastActivityDate property. Example: with a
		/// 15-minute UserIsOnlineTimeWindow at 12:00 UTC, activity at 11:50 gives true and activity
		/// at 11:40 gives false. Scheme.GetIsOnlineFilter applies the same test in SQL.
		/// </summary>
		public bool IsOnline { get { return GetValue<DateTime>("LastActivityDate") > DateTime.UtcNow.AddMinutes(-Membership.UserIsOnlineTimeWindow); } }

		public DateTime LastActivityDate
		{
			get { return GetValue<DateTime>("LastActivityDate").ToLocalTime(); }
			set { SetValue("LastActivityDate", value.ToUniversalTime()); }
		}

		public DateTime LastLockoutDate { get { return GetValue<DateTime>("LastLockoutDate").ToLocalTime(); } private set { SetValue("LastLockoutDate", value.ToUniversalTime()); } }

		public DateTime LastLoginDate
		{
			get { return GetValue<DateTime>("LastLoginDate").ToLocalTime(); }
			set { SetValue("LastLoginDate", value.ToUniversalTime()); }
		}

		public DateTime LastPasswordChangedDate
		{
			get { return GetValue<DateTime>("LastPasswordChangedDate").ToLocalTime(); }
			private set { SetValue("LastPasswordChangedDate", value.ToUniversalTime()); }
		}

		public string PasswordQuestion
		{
			get { return TextEncoder.Encode(GetValue<string>("PasswordQuestion")); }
			set
			{
				// This setter is write-once. It only works while IsNew is true, so the full
				// constructor assigns it before clearing isNew, and any later assignment throws
				// InvalidOperationException. ProviderName, UserName, Password and PasswordAnswer
				// follow the same rule.
				if (!IsNew)
				{
					throw new InvalidOperationException("Can set password answer only for new entity");
				}
				SetValue("PasswordQuestion", value);
			}
		}

		public string ProviderName
		{
			get { return GetValue<string>("ProviderName"); }
			set
			{
				if (!IsNew)
				{
					throw new InvalidOperationException("Can set password answer only for new entity");
				}
				SetValue("ProviderName", value);
			}
		}

		public string UserName
		{
			get { return TextEncoder.Encode(GetValue<string>("UserName")); }
			set
			{
				if (!IsNew)
				{
					throw new InvalidOperationException("Can set password answer only for new entity");
				}
				SetValue("UserName", value);
			}
		}

		/// <summary>
		/// Read-only. It holds a value only when a query selected the calculated NameToShowUp field
		/// from Scheme, which chooses between display name, first and last name, and user name in
		/// SQL.
		/// </summary>
		public string NameToShowUp { get { return TextEncoder.Encode(GetValue<string>("NameToShowUp")); } }

		public string Password
		{
			// The getter is private, so the plain password is read only inside this class: by
			// CreateInProvider and by DoCreate's password validation.
			private get { return GetValue<string>("Password"); }
			set
			{
				if (!IsNew)
				{
					throw new InvalidOperationException("Can set password only for new entity");
				}
				SetValue("Password", value);
			}
		}

		public string PasswordAnswer
		{
			private get { return GetValue<string>("PasswordAnswer"); }
			set
			{
				if (!IsNew)
				{
					throw new InvalidOperationException("Can set password answer only for new entity");
				}
				SetValue("PasswordAnswer", value);
			}
		}

		public string DisplayName
		{
			get { return TextEncoder.Encode(GetValue<string>("DisplayName")); }
			set { SetValue("DisplayName", value); }
		}

		public BXFile Image
		{
			get
			{
				// An ImageId below 1 means no image, so this returns null without touching the
				// joined entity.
				if (ImageId < 1)
				{
					return null;
				}
				// Returns the BXFile filled from the "Image" value, which the Scheme's left join
				// on ImageId populates.
				return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>(
					"Image",
					"Image",
					"ImageId");
			}
		}

		public int ImageId
		{
			get { return GetValue<int>("ImageId"); }
			set
			{
				// Zero or negative ids are stored as null, so the nullable ImageId column is
				// cleared rather than set to 0. Removing "Image" drops the joined file kept for
				// the previous id.
				SetValue("ImageId", value > 0 ? value : (object) null, true);
				Values.Remove("Image");
			}
		}

		public BXUserGender Gender
		{
			get
			{
				// Stored as a single character. "M" and "F" map to Male and Female; anything else,
				// including null, reads as Unknown.
				switch (GetValue<string>("Gender"))
				{
					case "M":
						return BXUserGender.Male;
					case "F":
						return BXUserGender.Female;
					default:
						return BXUserGender.Unknown;
				}
			}
			set
			{
				// Unknown, or any other enum value, writes null into the nullable Char(1) Gender
				// column.
				object val = null;
				switch (value)
				{
					case BXUserGender.Male:
						val = "M";
						break;
					case BXUserGender.Female:
						val = "F";
						break;
				}
				SetValue("Gender", val);
			}
		}

		public MembershipUser MembershipUser
		{
			get
			{
				// Builds a new MembershipUser on every access from the current values, using
				// UserId as the provider key. String values go through the text encoder. DoUpdate
				// hands this object to an external provider's UpdateUser.
				return new MembershipUser(
					ProviderName,
					UserName,
					UserId,
					Email,
					PasswordQuestion,
					Comment,
					IsApproved,
					IsLockedOut,
					CreationDate,
					LastLoginDate,
					LastActivityDate,
					LastPasswordChangedDate,
					LastLockoutDate);
			}
		}

		#endregion

		#region Constructors

		public BXUser() { }

		public BXUser(IBXTextEncoder textEncoder) : base(textEncoder)
		{
		}

		public BXUser(MembershipUser user) : this(user, BXTextEncoder.EmptyTextEncoder)
		{
		}

		/// <summary>
		/// Unboxes ProviderUserKey to int, so a key of any other type, or null, makes the cast
		/// throw before the chained constructor runs.
		/// </summary>
		public BXUser(MembershipUser user, IBXTextEncoder textEncoder) : this(user.ProviderName, user.UserName, (int)user.ProviderUserKey, user.Email,
			user.PasswordQuestion, user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, user.LastLoginDate, user.LastActivityDate,
			user.LastPasswordChangedDate, user.LastLockoutDate, textEncoder)
		{
			isNew = false;
		}

		public BXUser(
			string providerName,
			string name,
			int userId,
			string email,
			string passwordQuestion,
			string comment,
			bool isApproved,
			bool isLockedOut,
			DateTime creationDate,
			DateTime lastLoginDate,
			DateTime lastActivityDate,
			DateTime lastPasswordChangedDate,
			DateTime lastLockoutDate)
			: this(providerName, name, userId, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate, BXTextEncoder.EmptyTextEncoder)
		{
		}

		public BXUser(
			string providerName,
			string name,
			int userId,
			string email,
			string passwordQuestion,
			string comment,
			bool isApproved,
			bool isLockedOut,
			DateTime creationDate,
			DateTime lastLoginDate,
			DateTime lastActivityDate,
			DateTime lastPasswordChangedDate,
			DateTime lastLockoutDate,
			IBXTextEncoder textEncoder) : this(textEncoder)
		{
			// Name, email and question are trimmed before being stored; for example " alice "
			// becomes "alice". The assignments below must run before isNew is cleared, because the
			// write-once setters throw afterwards, and each date setter converts its value to UTC.
			if (name != null)
			{
				name = name.Trim();
			}
			if (email != null)
			{
				email = email.Trim();
			}
			if (passwordQuestion != null)
			{
				passwordQuestion = passwordQuestion.Trim();
			}

			ProviderName = providerName;
			UserName = name;
			UserId = userId;
			Email = email;
			PasswordQuestion = passwordQuestion;
			Comment = comment;
			IsApproved = isApproved;
			IsLockedOut = isLockedOut;
			CreationDate = creationDate;
			LastLoginDate = lastLoginDate;
			LastActivityDate = lastActivityDate;
			LastPasswordChangedDate = lastPasswordChangedDate;
			LastLockoutDate = lastLockoutDate;
			isNew = false;
		}

		public BXUser(
			string providername,
			string username,
			int userId,
			string email,
			string passwordQuestion,
			string comment,
			bool isApproved,
			bool isLockedOut,
			DateTime creationDate,
			DateTime lastLoginDate,
			DateTime lastActivityDate,
			DateTime lastPasswordChangedDate,
			DateTime lastLockedOutDate,
			string firstName,
			string secondName,
			string lastName,
			string siteId,
			DateTime birthdayDate) : this(providername, username, userId, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockedOutDate, firstName, secondName, lastName, siteId, birthdayDate, BXTextEncoder.EmptyTextEncoder)
		{
		}

		public BXUser(
			string providername,
			string username,
			int userId,
			string email,
			string passwordQuestion,
			string comment,
			bool isApproved,
			bool isLockedOut,
			DateTime creationDate,
			DateTime lastLoginDate,
			DateTime lastActivityDate,
			DateTime lastPasswordChangedDate,
			DateTime lastLockedOutDate,
			string firstName,
			string secondName,
			string lastName,
			string siteId,
			DateTime birthdayDate,
			IBXTextEncoder textEncoder
			) : this(providername, username, userId, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockedOutDate, textEncoder)
		{
			// Profile fields are assigned after the chained constructor has cleared isNew; this
			// works because these setters have no IsNew guard.
			FirstName = firstName;
			SecondName = secondName;
			LastName = lastName;
			SiteId = siteId;
			BirthdayDate = birthdayDate;
		}
		#endregion

		#region Methods

		public string ChangeCheckWord()
		{
			// Delegates to BXUserManager by UserId and returns whatever string it produces.
			return BXUserManager.ChangeCheckWord(UserId);
		}

		public string ResetPassword(string passwordAnswer, string checkWord)
		{
			// Passes null as newPassword; how a null value is handled is decided by
			// BXUserManager.ResetPassword.
			return ResetPassword(passwordAnswer, checkWord, null);
		}

		public string ResetPassword(string passwordAnswer, string checkWord, string newPassword)
		{
			return BXUserManager.ResetPassword(UserId, passwordAnswer, checkWord, newPassword);
		}

		/// <summary>
		/// Removes user from the role
		/// </summary>
		/// <param name="roleName">Role name to remove user from</param>
		public void RemoveFromRole(string roleName)
		{
			// Role membership is keyed by UserName and ProviderName rather than UserId. Note that
			// UserName here is the encoded getter value.
			BXRoleManager.RemoveUserFromRole(UserName, ProviderName, roleName);
		}

		/// <summary>
		/// Adds user to a role with no limit on the dates of role activity
		/// </summary>
		/// <param name="roleName">Role to add user to</param>
		public void AddToRole(string roleName)
		{
			AddToRole(roleName, null, null);
		}

		/// <summary>
		/// Adds user to a role
		/// </summary>
		/// <param name="roleName">Role to add user to</param>
		/// <param name="activeFrom">Start date of role activity</param>
		/// <param name="activeTo">End date of role activity</param>
		public void AddToRole(string roleName, string activeFrom, string activeTo)
		{
			// The activity dates are passed on as strings unparsed; any parsing or validation
			// happens in BXRoleManager.
			BXRoleManager.AddUserToRole(UserName, ProviderName, roleName, activeFrom, activeTo);
		}

		public bool ChangePassword(string oldPassword, string newPassword)
		{
			// On failure the instance is left unchanged and false is returned. On success it
			// reloads from the database so fields such as LastPasswordChangedDate reflect what was
			// stored.
			if (!BXUserManager.ChangePassword(UserId, oldPassword, newPassword))
			{
				return false;
			}
			UpdateSelf(null);
			return true;
		}

		public bool ChangePasswordQuestionAndAnswer(string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			if (!BXUserManager.ChangePasswordQuestionAndAnswer(UserId, password, newPasswordQuestion, newPasswordAnswer))
			{
				return false;
			}
			// Reloads after a successful change so the instance shows the new question.
			UpdateSelf(null);
			return true;
		}

		public bool UnlockUser()
		{
			// After the manager reports success, the result is the reloaded IsLockedOut negated,
			// so a row that is still locked in the database yields false.
			if (BXUserManager.UnlockUser(UserId))
			{
				UpdateSelf(null);
				return !IsLockedOut;
			}
			return false;
		}

		public BXRoleCollection GetRoles()
		{
			// Selects the roles linked to this user by "User.ID", sorted by RoleName ascending.
			var filter = new BXFormFilter(new BXFormFilterItem("User.ID", UserId, BXSqlFilterOperators.Equal));
			return BXRoleManager.GetList(filter, new BXOrderBy_old("RoleName", "Asc"));
		}

		public static bool IsCanModify(int userId)
		{
			var principal = BXPrincipal.Current;
			// Returns false when there is no current principal. Since && binds tighter than ||, it
			// returns true when the principal's own id equals userId and it holds UserModifySelf,
			// or when it holds UserModify in "main" for that userId. The cast throws if the
			// identity is not a BXIdentity.
			return principal != null && (((BXIdentity)principal.Identity).Id == userId && principal.IsCanOperate("UserModifySelf") || principal.IsCanOperate("UserModify", "main", userId));
		}

		#endregion

		#region Internal Methods

		internal void Read(BXSqlDataReader data)
		{
			// Fills this instance from one reader row through the base class; BXUser uses it when
			// building lists.
			InitializeFromReader(data);
		}

		#endregion

		#region Private Methods

		private void SendCommand(string name)
		{
			// Broadcasts the named command with UserId as a parameter. It lets every handler run
			// first, then gathers the Result text of each one that reported Error. All of these
			// are thrown together in a single BXEventException, so one failing handler does not
			// stop the others.
			var exceptions = new List<string>();
			var command = new BXCommand(name);
			command.Parameters.Add("UserId", UserId);
			command.Send();

			foreach (var pair in command.CommandResultDictionary)
			{
				if (pair.Value.CommandResult == BXCommandResultType.Error)
				{
					exceptions.Add(pair.Value.Result.ToString());
				}
			}
			if (exceptions.Count > 0)
			{
				throw new BXEventException(exceptions);
			}
		}

		private void UpdateSelf(BXSqlTransaction tran)
		{
			// A BXQueryParams is built only when a transaction is given, so the reload can see
			// uncommitted rows in that transaction.
			BXQueryParams qp = null;
			if (tran != null)
			{
				qp = new BXQueryParams();
				qp.Transaction = tran;
			}
			// Queries this user again by UserId, using the same text encoder.
			var me = BXUser.GetList(
				new BXFilter(new BXFilterItem(Fields.UserId, BXSqlFilterOperators.Equal, UserId)),
				null,
				null,
				qp,
				TextEncoder);
			if (me.Count != 0)
			{
				// Replaces the whole value dictionary with the freshly loaded one, so any unsaved
				// changes on this instance are lost. If no row matches, the current values are
				// kept.
				values = (me[0]).values;
			}
		}

		private MembershipCreateStatus CreateInProvider(string providerName)
		{
			// For the built-in provider, the row written by DoCreate is the only account, so
			// nothing is done here.
			if (BXUserManager.IsSelfProvider(providerName))
			{
				return MembershipCreateStatus.Success;
			}

			try
			{
				// A provider name that is not registered is treated as success, and only the local
				// row is created.
				if (Membership.Providers[providerName] == null)
				{
					return MembershipCreateStatus.Success;
				}

				// If the provider already accepts this user name and password, its account is
				// assumed to exist and creation there is skipped.
				if (Membership.Providers[providerName].ValidateUser(UserName, Password))
				{
					return MembershipCreateStatus.Success;
				}

				MembershipCreateStatus result;
				// Creates the external account with a null provider key. A failure status from the
				// provider is returned unchanged to DoCreate, which then stops before writing any
				// local row.
				var user = Membership.Providers[providerName].CreateUser(
					UserName,
					Password,
					Email,
					PasswordQuestion,
					PasswordAnswer,
					IsApproved,
					null,
					out result);

				if (result != MembershipCreateStatus.Success)
				{
					return result;
				}

				// A provider that reports Success but returns no user is mapped to ProviderError.
				if (user == null)
				{
					return MembershipCreateStatus.ProviderError;
				}
			}
			catch (NotSupportedException e)
			{
				// Rethrown with a clearer message; the provider's exception is kept as the inner
				// exception.
				throw new NotSupportedException("User creation is not supported by provider", e);
			}

			return MembershipCreateStatus.Success;
		}

		private bool ValidateParameter(string name, bool checkForNull, bool checkIfEmpty, bool checkForCommas, int maxSize)
		{
			object objValue;
			// A missing or null value passes unless checkForNull is set.
			if (!Values.TryGetValue(name, out objValue) || objValue == null)
			{
				return !checkForNull;
			}

			var val = (string)objValue;
			// The trimmed value is written back into Values, so what is stored afterwards is the
			// trimmed text. The checks then run in order: empty (if checkIfEmpty), longer than
			// maxSize (only when maxSize > 0), and containing a comma (if checkForCommas).
			// Example: "  bob,x " is stored as "bob,x" and fails the comma check.
			Values[name] = val = val.Trim();
			if (checkIfEmpty && val.Length < 1)
			{
				return false;
			}
			if (maxSize > 0 && val.Length > maxSize)
			{
				return false;
			}
			if (checkForCommas && val.Contains(","))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Applies the same trimming and rules as ValidateParameter, but throws instead of
		/// returning false: ArgumentNullException for a missing value, ArgumentException for the
		/// other failures.
		/// </summary>
		private void CheckParameter(string name, bool checkForNull, bool checkIfEmpty, bool checkForCommas, int maxSize)
		{
			object objValue;
			if (!Values.TryGetValue(name, out objValue) || objValue == null)
			{
				if (checkForNull)
				{
					throw new ArgumentNullException(name);
				}
			}
			else
			{
				var val = (string)objValue;
				Values[name] = val = val.Trim();
				if (checkIfEmpty && val.Length < 1)
				{
					throw new ArgumentException("Parameter can not be empty: " + name, "name");
				}
				if (maxSize > 0 && val.Length > maxSize)
				{
					throw new ArgumentException("Parameter too long: " + name, "name");
				}
				if (checkForCommas && val.Contains(","))
				{
					throw new ArgumentException("Parameter can not contain comma: " + name, "name");
				}
			}
		}

		private int? DoCreate(bool skipProviderCreate, out MembershipCreateStatus status, BXSqlTransactionHelper sql)
		{
			int returnValue = 0;
			// ProviderName is required, must not be empty, may not contain commas, and is limited
			// to 128 characters to match its column. A failure here throws rather than setting
			// status.
			CheckParameter("ProviderName", true, true, true, 128);
			var providerName = ProviderName;
			// The external account is created before any local validation or insert; a failure
			// stops everything and its status is returned.
			if (!skipProviderCreate)
			{
				MembershipCreateStatus result;
				if ((result = CreateInProvider(providerName)) != MembershipCreateStatus.Success)
				{
					status = result;
					return null;
				}
			}

			string hexPassword;
			string generatedSalt = null;
			// generatedSalt starts as null and is passed by ref. The salt produced here is then
			// given to ValidatePasswordAnswer and stored as @PasswordSalt, so the password and the
			// answer share one salt per user.
			if (!BXUserManager.ValidatePassword(Password, BXUserManager.Provider.PasswordFormat, ref generatedSalt, out hexPassword))
			{
				status = MembershipCreateStatus.InvalidPassword;
				return null;
			}

			string hexPasswordAnswer;
			if (
				!BXUserManager.ValidatePasswordAnswer(
					PasswordAnswer,
					BXUserManager.Provider.PasswordFormat,
					generatedSalt,
					providerName,
					out hexPasswordAnswer))
			{
				status = MembershipCreateStatus.InvalidAnswer;
				return null;
			}
			// The user name is required, must not be empty, may not contain commas, and is limited
			// to 256 characters; failure maps to InvalidUserName.
			if (!ValidateParameter("UserName", true, true, true, 256))
			{
				status = MembershipCreateStatus.InvalidUserName;
				return null;
			}
			// Email is required and must not be empty only when the configured provider requires
			// unique emails and this user belongs to the built-in provider. For external providers
			// it is optional, but still limited to 256 characters.
			if (
				!ValidateParameter(
					"Email",
					BXUserManager.Provider.RequiresUniqueEmail && BXUserManager.IsSelfProvider(providerName),
					BXUserManager.Provider.RequiresUniqueEmail && BXUserManager.IsSelfProvider(providerName),
					false,
					256)
				)
			{
				status = MembershipCreateStatus.InvalidEmail;
				return null;
			}
			// Same rule for the password question, driven by RequiresQuestionAndAnswer.
			if (!ValidateParameter(
				"PasswordQuestion",
				BXUserManager.Provider.RequiresQuestionAndAnswer && BXUserManager.IsSelfProvider(providerName),
				BXUserManager.Provider.RequiresQuestionAndAnswer && BXUserManager.IsSelfProvider(providerName),
				false,
				256))
			{
				status = MembershipCreateStatus.InvalidQuestion;
				return null;
			}

			// The check word is an 8-character string from Membership.GeneratePassword, with at
			// least MinRequiredNonAlphanumericCharacters non-alphanumeric characters. It is stored
			// with the new user.
			var checkWord = Membership.GeneratePassword(8, BXUserManager.Provider.MinRequiredNonAlphanumericCharacters);
			int returnValueCommand = -1;

			// The on-action command is sent after validation has passed and before the stored
			// procedure runs.
			SendOnActionCommand("Create", null);
			using (var sqlCommand = sql.CreateCommand("Users_CreateUser"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;
				// Raw stored values are read through GetValue, not the encoding getters, so the
				// database receives the text exactly as it was set.
				sqlCommand.AddParameter("@UserName", SqlDbType.NVarChar, GetValue("UserName"));
				sqlCommand.AddParameter("@Password", SqlDbType.NVarChar, hexPassword);
				sqlCommand.AddParameter("@PasswordSalt", SqlDbType.NVarChar, generatedSalt);
				sqlCommand.AddParameter("@Email", SqlDbType.NVarChar, GetValue("Email"));
				sqlCommand.AddParameter("@PasswordQuestion", SqlDbType.NVarChar, GetValue("PasswordQuestion"));
				sqlCommand.AddParameter("@PasswordAnswer", SqlDbType.NVarChar, hexPasswordAnswer);
				sqlCommand.AddParameter("@IsApproved", SqlDbType.Bit, IsApproved);
				sqlCommand.AddParameter("@UniqueEmail", SqlDbType.Int, BXUserManager.Provider.RequiresUniqueEmail ? 1 : 0);
				sqlCommand.AddParameter("@PasswordFormat", SqlDbType.Int, (int)BXUserManager.Provider.PasswordFormat);
				var utcTime = BXUserManager.RoundToSeconds(DateTime.UtcNow);
				sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, utcTime);
				sqlCommand.AddParameter("@ProviderName", SqlDbType.NVarChar, BXUserManager.GetProviderName(providerName));
				sqlCommand.AddParameter("@CheckWord", SqlDbType.NVarChar, checkWord);

				sqlCommand.AddParameter("@FirstName", SqlDbType.NVarChar, GetValue("FirstName"));
				sqlCommand.AddParameter("@SecondName", SqlDbType.NVarChar, GetValue("SecondName"));
				sqlCommand.AddParameter("@LastName", SqlDbType.NVarChar, GetValue("LastName"));
				sqlCommand.AddParameter("@SiteId", SqlDbType.NVarChar, GetValue("SiteId"));
				// A BirthdayDate equal to DateTime.MinValue is sent as SQL NULL. That value also
				// lies outside the range of SQL Server's datetime type, which starts in 1753.
				if (GetValue<DateTime>("BirthdayDate") == DateTime.MinValue)
				{
					sqlCommand.AddParameter("@BirthdayDate", SqlDbType.DateTime, null);
				}
				else
				{
					sqlCommand.AddParameter(
						"@BirthdayDate", SqlDbType.DateTime, GetValue<DateTime>("BirthdayDate"));
				}
				sqlCommand.AddParameter("@Comment", SqlDbType.NVarChar, GetValue("Comment"));
				sqlCommand.AddParameter("@DisplayName", SqlDbType.NVarChar, GetValue("DisplayName"));
				sqlCommand.AddParameter("@ImageId", SqlDbType.Int, GetValue("ImageId"));
				sqlCommand.AddParameter("@Gender", SqlDbType.Char, GetValue("Gender"));

				// @UserId is an output parameter that receives the new row's id, while
				// @ReturnValue captures the procedure's RETURN code, which is read as a
				// MembershipCreateStatus.
				var returnUserIdParameter = new SqlParameter("@UserId", SqlDbType.Int);
				returnUserIdParameter.Direction = ParameterDirection.Output;
				sqlCommand.Parameters.Add(returnUserIdParameter);

				var returnValueParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnValueParameter.Direction = ParameterDirection.ReturnValue;
				sqlCommand.Parameters.Add(returnValueParameter);
				sqlCommand.ExecuteNonQuery();
				returnValueCommand = returnValueParameter.Value != null && !Convert.IsDBNull(returnValueParameter.Value)
									 ? (int)returnValueParameter.Value
									 : -1;
				returnValue = returnUserIdParameter.Value != null && !Convert.IsDBNull(returnUserIdParameter.Value)
						 ? (int)returnUserIdParameter.Value
						 : 0;
			}

			// Codes outside 0..11 are clamped to 11, which is ProviderError in
			// MembershipCreateStatus. For example, a missing return value (-1) or a code of 42
			// both become ProviderError.
			if (returnValueCommand < 0 || returnValueCommand > 11)
			{
				returnValueCommand = 11;
			}

			status = (MembershipCreateStatus)returnValueCommand;
			if (returnValueCommand != 0)
			{
				return null;
			}
			// A success code with no positive id is still treated as a failure, so callers never
			// receive an id of 0 or less.
			if (returnValue <= 0)
			{
				status = MembershipCreateStatus.ProviderError;
				return null;
			}
			return returnValue;
		}

		private void DoUpdate(BXSqlTransactionHelper sql)
		{
			var providerName = ProviderName;
			// Only external providers are updated here. The account must already exist there,
			// otherwise a ProviderException is thrown and that exception is not caught below.
			if (!BXUserManager.IsSelfProvider(providerName))
			{
				try
				{
					if (Membership.Providers[providerName] != null)
					{
						var user = Membership.Providers[providerName].GetUser(UserName, false);

						if (user == null)
						{
							throw new ProviderException("User is not found");
						}

						Membership.Providers[providerName].UpdateUser(MembershipUser);
					}
				}
				catch (NotSupportedException)
				{
				}
			}

			var param = UserName;
			// The values are checked on local copies with the same limits as creation; GetValue
			// below still sends the values held in the dictionary.
			BXParamUtility.CheckParameter(ref param, true, true, true, 256, "UserName");

			param = Email;
			BXParamUtility.CheckParameter(
				ref param,
				BXUserManager.Provider.RequiresUniqueEmail && BXUserManager.IsSelfProvider(providerName),
				BXUserManager.Provider.RequiresUniqueEmail && BXUserManager.IsSelfProvider(providerName),
				false,
				256,
				"Email");

			param = providerName;
			BXParamUtility.CheckParameter(ref param, false, true, false, 128, "ProviderName");

			int returnValue = -1;

			SendOnActionCommand("Update", null);

			using (var sqlCommand = sql.CreateCommand("Users_UpdateUser"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.AddParameter("@UserId", SqlDbType.Int, UserId);
				sqlCommand.AddParameter("@UserName", SqlDbType.NVarChar, GetValue("UserName"));
				sqlCommand.AddParameter("@Email", SqlDbType.NVarChar, GetValue("Email"));
				// Comment is sent as NText, matching its column type in Scheme.
				sqlCommand.AddParameter("@Comment", SqlDbType.NText, GetValue("Comment"));
				sqlCommand.AddParameter("@IsApproved", SqlDbType.Bit, IsApproved ? 1 : 0);
				sqlCommand.AddParameter("@LastLoginDate", SqlDbType.DateTime, GetValue<DateTime>("LastLoginDate"));
				sqlCommand.AddParameter("@LastActivityDate", SqlDbType.DateTime, GetValue<DateTime>("LastActivityDate"));
				sqlCommand.AddParameter("@UniqueEmail", SqlDbType.Int, BXUserManager.Provider.RequiresUniqueEmail ? 1 : 0);
				sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);
				sqlCommand.AddParameter("@ProviderName", SqlDbType.NVarChar, BXUserManager.GetProviderName(providerName));

				sqlCommand.AddParameter("@FirstName", SqlDbType.NVarChar, GetValue("FirstName"));
				sqlCommand.AddParameter("@SecondName", SqlDbType.NVarChar, GetValue("SecondName"));
				sqlCommand.AddParameter("@LastName", SqlDbType.NVarChar, GetValue("LastName"));
				sqlCommand.AddParameter("@SiteId", SqlDbType.NVarChar, GetValue("SiteId"));
				if (GetValue<DateTime>("BirthdayDate") == DateTime.MinValue)
				{
					sqlCommand.AddParameter("@BirthdayDate", SqlDbType.DateTime, null);
				}
				else
				{
					sqlCommand.AddParameter("@BirthdayDate", SqlDbType.DateTime, GetValue<DateTime>("BirthdayDate"));
				}
				sqlCommand.AddParameter("@DisplayName", SqlDbType.NVarChar, GetValue("DisplayName"));
				sqlCommand.AddParameter("@ImageId", SqlDbType.Int, GetValue("ImageId"));
				sqlCommand.AddParameter("@Gender", SqlDbType.Char, GetValue("Gender"));

				var returnValueParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnValueParameter.Direction = ParameterDirection.ReturnValue;
				sqlCommand.Parameters.Add(returnValueParameter);

				sqlCommand.ExecuteNonQuery();

				returnValue = returnValueParameter.Value != null && !Convert.IsDBNull(returnValueParameter.Value)
							  ? (int)returnValueParameter.Value
							  : -1;
			}
			// Any nonzero return code is turned into a ProviderException with text from
			// BXUserManager.GetExceptionText. On success, the dependency keyed by user name and
			// provider is reset.
			if (returnValue != 0)
			{
				throw new ProviderException(BXUserManager.GetExceptionText(returnValue));
			}

			BXUserDependency.Reset(UserName, providerName);
		}

		private bool DoDelete(bool deleteProviderUser, BXSqlTransactionHelper sql)
		{
			bool retValue = false;
			var providerName = ProviderName;
			int returnValue = -1;
			using (var sqlCommand = sql.CreateCommand("Users_DeleteUser"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.AddParameter("@UserId", SqlDbType.Int, UserId);
				// Related data is always removed together with the user row.
				sqlCommand.AddParameter("@DeleteAllRelatedData", SqlDbType.Bit, true);

				var numTablesParameter = new SqlParameter("@NumTablesDeletedFrom", SqlDbType.Int);
				numTablesParameter.Direction = ParameterDirection.Output;
				sqlCommand.Parameters.Add(numTablesParameter);

				sqlCommand.ExecuteNonQuery();

				returnValue = numTablesParameter.Value != null && !Convert.IsDBNull(numTablesParameter.Value)
							  ? (int)numTablesParameter.Value
							  : -1;
			}
			// Success means the procedure reported deleting from at least one table; a missing
			// output value becomes -1, which gives false.
			retValue = returnValue > 0;
			// The external account is deleted only on request, and only for external providers.
			// This runs before the caller commits, and a provider without delete support is
			// ignored.
			if (deleteProviderUser && !BXUserManager.IsSelfProvider(providerName))
			{
				try
				{
					if (Membership.Providers[providerName] != null)
					{
						Membership.Providers[providerName].DeleteUser(UserName, true);
					}
				}
				catch (NotSupportedException)
				{
				}
			}
			return retValue;
		}

		#endregion

		#region Overrides

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			// The id is ignored; every user maps to the single "User" custom field key.
			return "User";
		}

		protected override void OnInit()
		{
			string providerName = ProviderName;

			// Runs only for the built-in provider or for a name equal, case-insensitively, to the
			// configured provider's name.
			if (BXUserManager.IsSelfProvider(providerName) || string.Equals(
				providerName,
				BXUserManager.Provider.Name,
				StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if (Membership.Providers[providerName] != null)
					{
						// Passing false as userIsOnline reads the account without updating its
						// activity time. The values below overwrite the dictionary, and dates are
						// converted to UTC to match the storage convention.
						var user = Membership.Providers[providerName].GetUser(UserName, false);
						if (user != null)
						{
							SetValue("LastActivityDate", user.LastActivityDate.ToUniversalTime());
							SetValue("Email", user.Email);
							SetValue("PasswordQuestion", user.PasswordQuestion);
							SetValue("IsApproved", user.IsApproved);
							SetValue("IsLockedOut", user.IsLockedOut);
							SetValue("CreationDate", user.CreationDate.ToUniversalTime());
							SetValue("LastLoginDate", user.LastLoginDate.ToUniversalTime());
							SetValue("LastPasswordChangedDate", user.LastPasswordChangedDate.ToUniversalTime());
							SetValue("LastLockoutDate", user.LastLockoutDate.ToUniversalTime());
							SetValue("Comment", user.Comment);
						}
					}
				}
				catch (NotSupportedException)
				{
				}
			}

			if (BXUserManager.IsSelfProvider(providerName))
			{
				// Replaces the built-in provider's name with the configured provider's Name.
				// SetValue is called directly, which skips the write-once guard on ProviderName.
				SetValue("ProviderName", BXUserManager.Provider.Name);
			}
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Always reports success, so the real input checks for create and update are done in
			// DoCreate and DoUpdate.
			return new BXModifyStatus(BXModifyStatusResult.Success);
		}

		#endregion

		#region Entity CRUD

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			Create(conn, trans, false);
		}

		/// <summary>
		/// Steps in order: read-only check, before-action command, create inside the transaction
		/// helper, then after-create notifications outside it. skipProviderCreate set to true
		/// writes only the local row.
		/// </summary>
		public void Create(BXSqlConnection conn, BXSqlTransaction trans, bool skipProviderCreate)
		{
			if (IsReadOnly)
			{
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));
			}

			SendOnBeforeActionCommand("Create", null);

			var status = VerifyEntry();
			status.TryThrowException();

			using (var sql = new BXSqlTransactionHelper(conn, trans, false))
			{
				MembershipCreateStatus creationStatus;
				var userId = DoCreate(skipProviderCreate, out creationStatus, sql);
				if (userId == null)
				{
					// The creation status from DoCreate or the provider is carried in the
					// exception; the transaction is not committed.
					throw new MembershipCreateUserException(creationStatus);
				}

				// isNew is cleared and UserId assigned before CreateAdditionalEntities runs, so
				// the extra entities can use the new id within the same transaction.
				isNew = false;
				UserId = userId.Value;
				CreateAdditionalEntities(sql.Connection, sql.Transaction);
				sql.Commit();
			}

			// Sent after commit. If a handler fails, the user row already exists, and the reload
			// and CreateAfterSuccess are skipped.
			SendCommand("Nordenex.Security.OnAfterCreateUser");

			SendOnAfterActionCommand("Create", null);

			UpdateSelf(trans);
			CreateAfterSuccess();
		}

		public void Create(bool skipProviderCreate)
		{
			Create(null, null, skipProviderCreate);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (IsReadOnly)
			{
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));
			}

			// Updating needs an existing primary key; a UserId of 0 or less throws
			// NotSupportedException.
			if (UserId <= 0)
			{
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));
			}

			isNew = false;

			SendOnBeforeActionCommand("Update", null);

			var status = VerifyEntry();
			status.TryThrowException();

			using (var sql = new BXSqlTransactionHelper(conn, trans, false))
			{
				DoUpdate(sql);
				sql.Commit();
			}

			SendOnAfterActionCommand("Update", null);

			UpdateSelf(trans);
			UpdateAfterSuccess();
		}

		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
		{
			Delete(conn, trans, false);
		}

		public void Delete(BXSqlConnection conn, BXSqlTransaction trans, bool deleteProviderUser)
		{
			if (IsReadOnly)
			{
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));
			}

			if (UserId <= 0)
			{
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));
			}

			// The before-action command and the OnBeforeDeleteUser broadcast run outside the
			// transaction, so a handler error there stops the delete before anything is removed.
			isNew = false;
			SendOnBeforeActionCommand("Delete", null);
			SendCommand("Nordenex.Security.OnBeforeDeleteUser");

			using (var sql = new BXSqlTransactionHelper(conn, trans, false))
			{
				// These handlers run inside the transaction scope and before the row is deleted.
				SendOnActionCommand("Delete", null);
				SendCommand("Nordenex.Security.OnDeleteUser");
				DoDelete(deleteProviderUser, sql);
				sql.Commit();
			}

			// The dependency reset and after-delete notifications run only after the commit has
			// succeeded.
			BXUserDependency.Reset(UserName, ProviderName);
			SendCommand("Nordenex.Security.OnAfterDeleteUser");

			SendOnAfterActionCommand("Delete", null);
			DeleteAfterSuccess();
		}

		public void Delete(bool deleteProviderUser)
		{
			Delete(null, null, deleteProviderUser);
		}

		#endregion

		#region Helper Methods

		public string GetDisplayName()
		{
			// Uses the encoded getters, so the result is encoded too. The order is: DisplayName,
			// then "First Last" when both are set, then whichever one is set, then UserName.
			// Example: DisplayName "", FirstName "Ann", LastName null gives "Ann". The SQL
			// NameToShowUp field follows the same order, but it also trims whitespace.
			var displayName = DisplayName;

			if (!String.IsNullOrEmpty(displayName))
			{
				return displayName;
			}

			var firstName = FirstName;
			var lastName = LastName;

			if (!String.IsNullOrEmpty(firstName) && !String.IsNullOrEmpty(lastName))
			{
				return firstName + " " + lastName;
			}

			if (!String.IsNullOrEmpty(firstName))
			{
				return firstName;
			}

			if (!String.IsNullOrEmpty(lastName))
			{
				return lastName;
			}

			return UserName;
		}
		#endregion

		#region User Profile

		public static List<BXUserProfileExtensionProvider> GetProfileExtensionProviders()
		{
			var exceptions = new List<string>();
			var command = new BXCommand(GetProfileExtensionProvidersCommand).Send();

			// First pass: errors are collected from every handler. When Result is null, the
			// handler's exception message is used instead, and all errors are thrown together.
			foreach (var value in command.CommandResultDictionary.Values)
			{
				if (value.CommandResult == BXCommandResultType.Error)
				{
					exceptions.Add(value.Result != null ? value.Result.ToString() : value.Exception.Message);
				}
			}

			if (exceptions.Count > 0)
			{
				throw new BXEventException(exceptions);
			}

			var result = new List<BXUserProfileExtensionProvider>();
			// Second pass: only results marked Ok are cast to providers; any other result type is
			// skipped.
			foreach (var value in command.CommandResultDictionary.Values)
			{
				if (value.CommandResult == BXCommandResultType.Ok)
				{
					result.Add((BXUserProfileExtensionProvider)value.Result);
				}
			}

			// Sorted by UniqueKey with culture-sensitive string.Compare, so the order is stable
			// across calls regardless of handler order.
			result.Sort((a, b) => string.Compare(a.UniqueKey, b.UniqueKey));

			return result;
		}

		#endregion

		#region Entity Scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Registers table b_Users under the alias "users". Field keys do not always equal
				// column names; for example, UserId maps to column ID and SiteId to SiteID.
				SetTable("b_Users", "users");

				// The Lowered* fields are exposed only internally, through the properties at the
				// end of Scheme.
				AddField("LoweredUserName", new BXTableField("LoweredUserName", SqlDbType.NVarChar, 256, false));
				AddField("LoweredProviderName", new BXTableField("LoweredProviderName", SqlDbType.NVarChar, 128, false));
				AddField("LoweredEmail", new BXTableField("LoweredEmail", SqlDbType.NVarChar, 256, true));
				AddField("UserId", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("UserName", new BXTableField("UserName", SqlDbType.NVarChar, 256, false));
				AddField("ProviderName", new BXTableField("ProviderName", SqlDbType.NVarChar, 128, false));
				AddField("LastActivityDate", new BXTableField("LastActivityDate", SqlDbType.DateTime, 0, false));
				AddField("LastLoginDate", new BXTableField("LastLoginDate", SqlDbType.DateTime, 0, false));
				AddField("LastPasswordChangedDate", new BXTableField("LastPasswordChangedDate", SqlDbType.DateTime, 0, false));
				AddField("LastLockoutDate", new BXTableField("LastLockoutDate", SqlDbType.DateTime, 0, false));
				AddField("Email", new BXTableField("Email", SqlDbType.NVarChar, 256, true));
				AddField("PasswordQuestion", new BXTableField("PasswordQuestion", SqlDbType.NVarChar, 256, true));
				AddField("PasswordAnswer", new BXTableField("PasswordAnswer", SqlDbType.NVarChar, 128, true));
				AddField("IsApproved", new BXTableField("IsApproved", SqlDbType.Bit, 0, false));
				AddField("IsLockedOut", new BXTableField("IsLockedOut", SqlDbType.Bit, 0, false));
				AddField("CreationDate", new BXTableField("CreationDate", SqlDbType.DateTime, 0, false));
				AddField("Password", new BXTableField("Password", SqlDbType.NVarChar, 128, false));
				AddField("Comment", new BXTableField("Comment", SqlDbType.NText, 0, true));

				AddField("FirstName", new BXTableField("FirstName", SqlDbType.NVarChar, 50, true));
				AddField("SecondName", new BXTableField("SecondName", SqlDbType.NVarChar, 50, true));
				AddField("LastName", new BXTableField("LastName", SqlDbType.NVarChar, 50, true));
				AddField("SiteId", new BXTableField("SiteID", SqlDbType.VarChar, 50, true));
				AddField("BirthdayDate", new BXTableField("BirthdayDate", SqlDbType.DateTime, 0, true));

				// IsOnline has filter and order-by builders but no select builder, so it can be
				// filtered and sorted on but is not loaded as a value.
				AddField(
					"IsOnline",
					new BXCalculatedField("IsOnline", SqlDbType.Bit, GetIsOnlineFilter, GetIsOnlineOrderBy, null));

				AddField("DisplayName", new BXTableField("DisplayName", SqlDbType.NVarChar, 256, true));
				AddField("ImageId", new BXTableField("ImageId", SqlDbType.Int, true));
				// Joins the file table on ImageId to its ID under the alias "UI" with a left join,
				// so users without an image are still returned.
				AddField(
					"Image",
					new BXSchemeField(
						"Image",
						typeof(BXFile),
						new BXSchemeFieldBase.BXAssignField(SelectField("ImageId"), "ID", "UI", false, BXSchemeJoinType.Left)));

				AddField("Gender", new BXTableField("Gender", SqlDbType.Char, 1, true));

				// The SQL picks the trimmed DisplayName if it is non-empty. Otherwise it uses
				// first and last name joined by a space when both are non-empty, either one alone
				// when only one is, and the trimmed UserName as the last fallback. LEN of NULL is
				// NULL, so NULL columns count as empty. Example: DisplayName NULL, FirstName ' Ann
				// ', LastName NULL gives 'Ann'.
				AddField(
					"NameToShowUp",
					new BXCalculatedField(
						"NameToShowUp",
						SqlDbType.NVarChar,
						(operation, value) =>
						{
							var parameters = new List<SqlParameter>();
							var wql = BXFilterItem.BuildCustomString(
								String.Format(
									"CASE WHEN LEN(LTRIM(RTRIM({0}))) > 0 THEN LTRIM(RTRIM({0})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 OR LEN(LTRIM(RTRIM({2}))) > 0 THEN (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 AND LEN(LTRIM(RTRIM({2}))) > 0 THEN LTRIM(RTRIM({1})) + N' ' + LTRIM(RTRIM({2})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 THEN LTRIM(RTRIM({1})) ELSE LTRIM(RTRIM({2})) END) END) ELSE LTRIM(RTRIM({3})) END) END",
									Fields.DisplayName.QueryName,
									Fields.FirstName.QueryName,
									Fields.LastName.QueryName,
									Fields.UserName.QueryName),
								SqlDbType.NVarChar,
								operation,
								value,
								Fields.NameToShowUp.ParameterName,
								parameters);
							return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
						},
						delegate(BXOrderByDirection direction)
						{
							// The ORDER BY form uses the same expression followed by ASC or DESC
							// and needs no parameters.
							var parameters = new List<SqlParameter>();
							var wql = String.Format("(CASE WHEN LEN(LTRIM(RTRIM({0}))) > 0 THEN LTRIM(RTRIM({0})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 OR LEN(LTRIM(RTRIM({2}))) > 0 THEN (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 AND LEN(LTRIM(RTRIM({2}))) > 0 THEN LTRIM(RTRIM({1})) + N' ' + LTRIM(RTRIM({2})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 THEN LTRIM(RTRIM({1})) ELSE LTRIM(RTRIM({2})) END) END) ELSE LTRIM(RTRIM({3})) END) END) {4}",
								Fields.DisplayName.QueryName,
								Fields.FirstName.QueryName,
								Fields.LastName.QueryName,
								Fields.UserName.QueryName,
								direction == BXOrderByDirection.Asc ? "ASC" : "DESC");
							return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
						},
						delegate()
						{
							// The select form assigns the expression to NameToShowUp's query alias
							// so the value can be read back into the entity.
							return new KeyValuePair<string, SqlParameter[]>(
								String.Format(
									"{4} = (CASE WHEN LEN(LTRIM(RTRIM({0}))) > 0 THEN LTRIM(RTRIM({0})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 OR LEN(LTRIM(RTRIM({2}))) > 0 THEN (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 AND LEN(LTRIM(RTRIM({2}))) > 0 THEN LTRIM(RTRIM({1})) + N' ' + LTRIM(RTRIM({2})) ELSE (CASE WHEN LEN(LTRIM(RTRIM({1}))) > 0 THEN LTRIM(RTRIM({1})) ELSE LTRIM(RTRIM({2})) END) END) ELSE LTRIM(RTRIM({3})) END) END)",
									Fields.DisplayName.QueryName,
									Fields.FirstName.QueryName,
									Fields.LastName.QueryName,
									Fields.UserName.QueryName,
									Fields.NameToShowUp.QueryAlias),
								null);
						}));
				AddField(
					"DayOfBirth",
					new BXCalculatedField(
						"DayOfBirth",
						SqlDbType.Int,
						delegate(BXSqlFilterOperators operation, object value)
						{
							// DayOfBirth and MonthOfBirth are filter-only and apply DAY() or
							// MONTH() to BirthdayDate; for example, MonthOfBirth equal to 3 finds
							// March birthdays in any year.
							var parameters = new List<SqlParameter>();
							var wql = BXFilterItem.BuildCustomString(
								"DAY(" + Fields.BirthdayDate.QueryName + ")",
								SqlDbType.Int,
								operation,
								value,
								Fields.BirthdayDate.ParameterName,
								parameters);
							return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
						},
						null,
						null));
				AddField(
					"MonthOfBirth",
					new BXCalculatedField(
						"MonthOfBirth",
						SqlDbType.Int,
						delegate(BXSqlFilterOperators operation, object value)
						{
							var parameters = new List<SqlParameter>();
							var wql = BXFilterItem.BuildCustomString(
								"MONTH(" + Fields.BirthdayDate.QueryName + ")",
								SqlDbType.Int,
								operation,
								value,
								Fields.BirthdayDate.ParameterName,
								parameters);
							return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
						},
						null,
						null));
			}

			private static KeyValuePair<string, SqlParameter[]> GetIsOnlineFilter(BXSqlFilterOperators operation, object value)
			{
				// Builds the inner predicate "LastActivityDate > cutoff", with the cutoff computed
				// when the query is built, and wraps it as CASE 1/0. The operator and value are
				// then applied to that bit; for example, IsOnline Equal true keeps only users
				// active within the window.
				var parameters = new List<SqlParameter>();
				var subWql = BXFilterItem.BuildCustomString(
					Fields.LastActivityDate.QueryName,
					SqlDbType.DateTime,
					BXSqlFilterOperators.Greater,
					DateTime.UtcNow.AddMinutes(-Membership.UserIsOnlineTimeWindow),
					Fields.LastActivityDate.ParameterName,
					parameters);
				var wql = BXFilterItem.BuildCustomString(
					String.Format("CASE WHEN {0} THEN 1 ELSE 0 END", subWql),
					SqlDbType.Bit,
					operation,
					value,
					Fields.IsOnline.ParameterName,
					parameters);
				return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
			}

			private static KeyValuePair<string, SqlParameter[]> GetIsOnlineOrderBy(BXOrderByDirection direction)
			{
				// Same predicate used for ordering. Sorting DESC puts users who are online first.
				var parameters = new List<SqlParameter>();
				var subWql = BXFilterItem.BuildCustomString(
					Fields.LastActivityDate.QueryName,
					SqlDbType.DateTime,
					BXSqlFilterOperators.Greater,
					DateTime.UtcNow.AddMinutes(-Membership.UserIsOnlineTimeWindow),
					Fields.LastActivityDate.ParameterName,
					parameters);
				var wql = String.Format("(CASE WHEN {0} THEN 1 ELSE 0 END) {1}", subWql, direction == BXOrderByDirection.Asc ? "ASC" : "DESC");
				return new KeyValuePair<string, SqlParameter[]>(wql, parameters.ToArray());
			}

			public BXSchemeFieldBase UserId { get { return GetField("UserId"); } }
			public BXSchemeFieldBase FirstName { get { return GetField("FirstName"); } }
			public BXSchemeFieldBase SecondName { get { return GetField("SecondName"); } }
			public BXSchemeFieldBase LastName { get { return GetField("LastName"); } }
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			public BXSchemeFieldBase BirthdayDate { get { return GetField("BirthdayDate"); } }
			public BXSchemeFieldBase Comment { get { return GetField("Comment"); } }
			public BXSchemeFieldBase CreationDate { get { return GetField("CreationDate"); } }
			public BXSchemeFieldBase Email { get { return GetField("Email"); } }
			public BXSchemeFieldBase IsApproved { get { return GetField("IsApproved"); } }
			public BXSchemeFieldBase IsLockedOut { get { return GetField("IsLockedOut"); } }
			public BXSchemeFieldBase IsOnline { get { return GetField("IsOnline"); } }
			public BXSchemeFieldBase LastActivityDate { get { return GetField("LastActivityDate"); } }
			public BXSchemeFieldBase LastLockoutDate { get { return GetField("LastLockoutDate"); } }
			public BXSchemeFieldBase LastLoginDate { get { return GetField("LastLoginDate"); } }
			public BXSchemeFieldBase LastPasswordChangedDate { get { return GetField("LastPasswordChangedDate"); } }
			public BXSchemeFieldBase PasswordQuestion { get { return GetField("PasswordQuestion"); } }
			public BXSchemeFieldBase ProviderName { get { return GetField("ProviderName"); } }
			public BXSchemeFieldBase UserName { get { return GetField("UserName"); } }
			public BXSchemeFieldBase DisplayName { get { return GetField("DisplayName"); } }
			public BXFile.Scheme Image { get { return (BXFile.Scheme)((BXSchemeField)GetField("Image")).Scheme; } }
			public BXSchemeFieldBase Gender { get { return GetField("Gender"); } }
			public BXSchemeFieldBase NameToShowUp { get { return GetField("NameToShowUp"); } }
			public BXSchemeFieldBase DayOfBirth { get { return GetField("DayOfBirth"); } }
			public BXSchemeFieldBase MonthOfBirth { get { return GetField("MonthOfBirth"); } }

			/// <summary>
			/// Lowered variants of user name, provider name and email, available only inside the
			/// assembly.
			/// </summary>
			internal BXSchemeFieldBase LoweredUserName { get { return GetField("LoweredUserName"); } }
			internal BXSchemeFieldBase LoweredProviderName { get { return GetField("LoweredProviderName"); } }
			internal BXSchemeFieldBase LoweredEmail { get { return GetField("LoweredEmail"); } }

			public BXSchemeCustomField GetCustomField(string fieldName)
			{
				// Returns a custom field under the user key, linked to users through UserId.
				return new BXSchemeCustomField(GetCustomFieldsKey(), fieldName, Fields.UserId);
			}
		}
		#endregion
	}
}
