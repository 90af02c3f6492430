/*
 * Acts as a static gateway to user accounts: it looks up, lists, counts, creates, updates and
 * deletes users through stored procedures and the BXUser entity, and handles password,
 * password-answer and check-word changes. The first read of Provider finds a
 * BXSqlMembershipProvider, and its settings drive validation, hashing and the attempt windows. For
 * users whose stored provider name differs from that provider's name, password and unlock
 * operations go first to the ASP.NET membership provider registered under that name; they fall
 * back to the local procedures when no such provider exists or it throws NotSupportedException.
 * Password checks read the stored hash, salt and format, re-encode the candidate the same way and
 * report the outcome to the database so it can track failed attempts. A nested listener clears the
 * site reference of users whose site is deleted.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Configuration.Provider;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.UI;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using BXDataLayer = Nordenex.DataLayer;
using BXModules = Nordenex.Modules;

namespace Nordenex.Security
{
	// Simplify Data Access
	public class BXUserManager
	{
		#region Const
		/// <summary>
		/// Lower bound on the length of passwords generated in ResetPassword when the provider's
		/// minimum length is shorter.
		/// </summary>
		internal const int passwordSize = 8;
		/// <summary>
		/// Length of the check words generated by ChangeCheckWord.
		/// </summary>
		internal const int checkwordSize = 8;
		#endregion

		#region Fields
		/// <summary>
		/// Maps lower-case logical field names to columns of the table aliased "u", each with its
		/// SQL type; filled once in the static constructor.
		/// </summary>
		static Dictionary<string, BXDataLayer.BXFieldDescription> fields;
		#endregion

		#region Properties
		static BXSqlMembershipProvider _membershipProvider;
		/// <summary>
		/// Each read runs Initialize, so the first access resolves the provider and later accesses
		/// rethrow any failure from that first resolution.
		/// </summary>
		public static BXSqlMembershipProvider Provider
		{
			get
			{
				Initialize();
				return _membershipProvider;
			}
		}

		/// <summary>
		/// Set only after the provider is resolved; until then every Provider read goes through the
		/// lock path in Initialize.
		/// </summary>
		static bool _initialized;
		/// <summary>
		/// Holds the failure from the first resolution attempt so later calls rethrow it instead of
		/// trying the lookup again.
		/// </summary>
		static Exception _initializeException;
		static object _lock = new object();
		#endregion

		/// <summary>
		/// Runs once before first use of the class; a duplicate key here would make Dictionary.Add
		/// throw and the type initializer fail, so keys must stay unique.
		/// </summary>
		static BXUserManager()
		{
			fields = new Dictionary<string, BXDataLayer.BXFieldDescription>();

			fields.Add("id", new BXDataLayer.BXFieldDescription("u.ID", SqlDbType.Int));
			fields.Add("username", new BXDataLayer.BXFieldDescription("u.LoweredUserName", SqlDbType.NVarChar));
			fields.Add("password", new BXDataLayer.BXFieldDescription("u.Password", SqlDbType.NVarChar));
			fields.Add("passwordformat", new BXDataLayer.BXFieldDescription("u.PasswordFormat", SqlDbType.Int));
			fields.Add("passwordsalt", new BXDataLayer.BXFieldDescription("u.PasswordSalt", SqlDbType.NVarChar));
			fields.Add("providername", new BXDataLayer.BXFieldDescription("u.LoweredProviderName", SqlDbType.NVarChar));
			fields.Add("lastactivitydate", new BXDataLayer.BXFieldDescription("u.LastActivityDate", SqlDbType.DateTime));
			fields.Add("email", new BXDataLayer.BXFieldDescription("u.LoweredEmail", SqlDbType.NVarChar));
			fields.Add("passwordquestion", new BXDataLayer.BXFieldDescription("u.PasswordQuestion", SqlDbType.NVarChar));
			fields.Add("passwordanswer", new BXDataLayer.BXFieldDescription("u.PasswordAnswer", SqlDbType.NVarChar));
			fields.Add("checkword", new BXDataLayer.BXFieldDescription("u.CheckWord", SqlDbType.NVarChar));
			fields.Add("checkwordwindowstart", new BXDataLayer.BXFieldDescription("u.CheckWordWindowStart", SqlDbType.DateTime));
			fields.Add("isapproved", new BXDataLayer.BXFieldDescription("u.IsApproved", SqlDbType.Bit));
			fields.Add("islockedout", new BXDataLayer.BXFieldDescription("u.IsLockedOut", SqlDbType.Bit));
			fields.Add("creationdate", new BXDataLayer.BXFieldDescription("u.CreationDate", SqlDbType.DateTime));
			fields.Add("lastlogindate", new BXDataLayer.BXFieldDescription("u.LastLoginDate", SqlDbType.DateTime));
			fields.Add("lastpasswordchangeddate", new BXDataLayer.BXFieldDescription("u.LastPasswordChangedDate", SqlDbType.DateTime));
			fields.Add("lastlockoutdate", new BXDataLayer.BXFieldDescription("u.LastLockoutDate", SqlDbType.DateTime));
			fields.Add("failedpasswordattemptcount", new BXDataLayer.BXFieldDescription("u.FailedPasswordAttemptCount", SqlDbType.Int));
			fields.Add("failedpasswordattemptwindowstart", new BXDataLayer.BXFieldDescription("u.FailedPasswordAttemptWindowStart", SqlDbType.DateTime));
			fields.Add("failedpasswordanswerattemptcount", new BXDataLayer.BXFieldDescription("u.FailedPasswordAnswerAttemptCount", SqlDbType.Int));
			fields.Add("failedpasswordanswerattemptwindowstart", new BXDataLayer.BXFieldDescription("u.FailedPasswordAnswerAttemptWindowStart", SqlDbType.DateTime));
			fields.Add("comment", new BXDataLayer.BXFieldDescription("u.Comment", SqlDbType.NText));
			fields.Add("firstname", new BXDataLayer.BXFieldDescription("u.FirstName", SqlDbType.NVarChar));
			fields.Add("secondname", new BXDataLayer.BXFieldDescription("u.SecondName", SqlDbType.NVarChar));
			fields.Add("lastname", new BXDataLayer.BXFieldDescription("u.LastName", SqlDbType.NVarChar));
			fields.Add("siteid", new BXDataLayer.BXFieldDescription("u.SiteID", SqlDbType.VarChar));
			fields.Add("birthdaydate", new BXDataLayer.BXFieldDescription("u.BirthdayDate", SqlDbType.DateTime));
		}

		#region Public methods
		/// <summary>
		/// Passes 0 as the row count, and because 0 is not negative the three-argument overload
		/// still builds paging options of size 0 for BXUser.GetList.
		/// </summary>
		public static BXUserCollection GetList(BXDataLayer.BXFormFilter filter, BXDataLayer.BXOrderBy_old sortOrder)
		{
			return GetList(filter, sortOrder, 0, null);
		}

		public static BXUserCollection GetList(BXDataLayer.BXFormFilter filter, BXDataLayer.BXOrderBy_old sortOrder, int numberOfRows)
		{
			return GetList(filter, sortOrder, numberOfRows, null);
		}

		/// <summary>
		/// Query params are built only when a non-negative row count or table modifiers are given;
		/// with a count of -1 and null modifiers, null is passed and no paging is applied here. For
		/// example, numberOfRows 10 becomes paging from offset 0 with 10 rows. The legacy form
		/// filter and order-by are converted against BXUser.Fields before the call.
		/// </summary>
		public static BXUserCollection GetList(BXDataLayer.BXFormFilter filter, BXDataLayer.BXOrderBy_old sortOrder, int numberOfRows, string tableModifiers)
		{
			BXDataLayer.BXQueryParams qp = null;
			if (numberOfRows >= 0 || tableModifiers != null)
			{
				qp = new BXDataLayer.BXQueryParams(numberOfRows >= 0 ? new BXDataLayer.BXPagingOptions(0, numberOfRows) : null, tableModifiers);
			}
			return BXUser.GetList(filter != null ? new BXDataLayer.BXFilter(filter, BXUser.Fields) : null, sortOrder != null ? sortOrder.ToBXOrderBy(BXUser.Fields) : null, null, qp, BXTextEncoder.EmptyTextEncoder);
		}

		/// <summary>
		/// A null filter is forwarded as null rather than converted.
		/// </summary>
		public static int Count(BXDataLayer.BXFormFilter filter)
		{
			return BXUser.Count(filter != null ? new BXDataLayer.BXFilter(filter, BXUser.Fields) : null);
		}

		public static int Count(BXDataLayer.BXFormFilter filter, string tableModifiers)
		{
			return BXUser.Count(filter != null ? new BXDataLayer.BXFilter(filter, BXUser.Fields) : null);
		}

		public static BXUser GetById(int userId, bool userIsOnline)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");
			BXUser user = null;
			using (BXDataLayer.BXSqlCommand secureCommand = new BXDataLayer.BXSqlCommand("Users_GetUserByID"))
			{
				secureCommand.CommandType = CommandType.StoredProcedure;

				secureCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				secureCommand.AddParameter("@UpdateLastActivity", SqlDbType.Bit, userIsOnline);
				secureCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);

				SqlParameter returnParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParameter.Direction = ParameterDirection.ReturnValue;
				secureCommand.Parameters.Add(returnParameter);

				using (BXDataLayer.BXSqlDataReader reader = secureCommand.ExecuteReader())
				{
					if (reader.Read())
					{
						user = new BXUser(BXTextEncoder.EmptyTextEncoder);
						user.Read(reader);
					}
				}
			}
			return user;
		}

		/// <summary>
		/// Both names pass through BXParamUtility.CheckParameter, with limits of 256 and 128,
		/// before any database work. The provider name is normalized by GetProviderName, so the
		/// local provider's real name and an empty name are both sent as "self".
		/// </summary>
		public static BXUser GetByName(string username, string providerName, bool userIsOnline)
		{
			BXParamUtility.CheckParameter(ref username, true, false, true, 256, "username");
			BXParamUtility.CheckParameter(ref providerName, false, true, true, 128, "providerName");

			BXUser user = null;
			using (BXDataLayer.BXSqlCommand secureCommand = new BXDataLayer.BXSqlCommand("Users_GetUserByName"))
			{
				secureCommand.CommandType = CommandType.StoredProcedure;

				secureCommand.AddParameter("@UserName", SqlDbType.NVarChar, username);
				secureCommand.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				secureCommand.AddParameter("@UpdateLastActivity", SqlDbType.Bit, userIsOnline);
				secureCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);

				SqlParameter returnParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParameter.Direction = ParameterDirection.ReturnValue;
				secureCommand.Parameters.Add(returnParameter);

				using (BXDataLayer.BXSqlDataReader reader = secureCommand.ExecuteReader())
				{
					if (reader.Read())
					{
						user = new BXUser(BXTextEncoder.EmptyTextEncoder);
						user.Read(reader);
					}
				}
			}
			return user;
		}

		/// <summary>
		/// Fills 16 bytes from the cryptographic random generator and returns them as Base64, a
		/// 24-character string.
		/// </summary>
		private static string GenerateSalt()
		{
			byte[] buffer = new byte[16];
			new RNGCryptoServiceProvider().GetBytes(buffer);
			return Convert.ToBase64String(buffer);
		}

		/// <summary>
		/// Clear format returns the input unchanged. Otherwise the buffer is the decoded salt bytes
		/// followed by the UTF-16 bytes of the password, and the SHA-256 of that buffer is returned
		/// as Base64. Example: a 16-byte salt and "abc" (6 bytes) give a 22-byte buffer and a
		/// 32-byte hash, which is 44 Base64 characters. The salt must be valid Base64, or
		/// Convert.FromBase64String throws. Encrypted format is rejected with
		/// NotSupportedException.
		/// </summary>
		private static string EncodePassword(string pass, MembershipPasswordFormat pwdFormat, string salt)
		{
			if (pwdFormat == MembershipPasswordFormat.Clear)
				return pass;

			byte[] bytes = Encoding.Unicode.GetBytes(pass);
			byte[] saltBytes = Convert.FromBase64String(salt);
			byte[] buffer = new byte[saltBytes.Length + bytes.Length];
			byte[] hashedPassword = null;
			Buffer.BlockCopy(saltBytes, 0, buffer, 0, saltBytes.Length);
			Buffer.BlockCopy(bytes, 0, buffer, saltBytes.Length, bytes.Length);

			if (pwdFormat == MembershipPasswordFormat.Hashed)
			{
				using (HashAlgorithm hash = new SHA256Managed())
				{
					hashedPassword = hash.ComputeHash(buffer);
				}
			}
			else
			{
				throw new NotSupportedException("MembershipPasswordFormat.Encrypted password format is not supported");
			}
			return Convert.ToBase64String(hashedPassword);
		}

		/// <summary>
		/// Reports failure by returning false rather than throwing. An empty salt is replaced by a
		/// fresh one and handed back through the ref parameter, so the caller can store the salt
		/// that matches passwordEncoded. The encoding runs before the policy checks, so
		/// passwordEncoded can already be set even when false is returned.
		/// </summary>
		internal static bool ValidatePassword(string password, MembershipPasswordFormat passwordFormat, ref string salt, out string passwordEncoded)
		{
			passwordEncoded = null;

			// The raw password goes through BXParamUtility with the same 128 limit that is later
			// applied to its encoded form.
			if (!BXParamUtility.ValidateParameter(ref password, true, true, false, 128))
				return false;

			// Generate salt if it is not set
			if (string.IsNullOrEmpty(salt))
				salt = GenerateSalt();
			passwordEncoded = EncodePassword(password, passwordFormat, salt);

			// Hashed output is 44 characters, so this cap matters for Clear format, where the
			// stored value is the password itself.
			if (passwordEncoded.Length > 128)
				return false;

			if (password.Length < Provider.MinRequiredPasswordLength)
				return false;

			// Counts each character that is neither a letter nor a digit; for example, "pa$$w0rd"
			// counts 2.
			int punctuationCount = 0;
			for (int i = 0; i < password.Length; i++)
			{
				if (!Char.IsLetterOrDigit(password, i))
				{
					punctuationCount++;
				}
			}
			
			if (punctuationCount < Provider.MinRequiredNonAlphanumericCharacters)
				return false;

			if (Provider.PasswordStrengthRegularExpression.Length > 0 && !Regex.IsMatch(password, Provider.PasswordStrengthRegularExpression))
				return false;

			return true;
		}

		/// <summary>
		/// Treats null or empty, the configured provider's name (any case) and the literal "self"
		/// (any case) as the local provider.
		/// </summary>
		internal static bool IsSelfProvider(string providerName)
		{
			return string.IsNullOrEmpty(providerName) ||
				   providerName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase) ||
				   providerName.Equals("self", StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// The answer is trimmed and lower-cased with the invariant culture before encoding, so "
		/// Blue " and "blue" produce the same stored value. Encoding uses the same format and salt
		/// as the password. A whitespace-only answer trims to an empty string and passes on
		/// unencoded. The final parameter check requires a value only when the provider needs
		/// question and answer and the provider name counts as local.
		/// </summary>
		internal static bool ValidatePasswordAnswer(string passwordAnswer, MembershipPasswordFormat passwordFormat, string salt, string providerName, out string passwordAnswerEncoded)
		{
			passwordAnswerEncoded = null;
			if (passwordAnswer != null)
				passwordAnswer = passwordAnswer.Trim();

			if (!string.IsNullOrEmpty(passwordAnswer))
			{
				// The 128-character limit applies to the trimmed plain answer; the encoded value
				// is checked again below.
				if (passwordAnswer.Length > 128)
					return false;
				passwordAnswerEncoded = EncodePassword(passwordAnswer.ToLower(CultureInfo.InvariantCulture), passwordFormat, salt);
			}
			else
				passwordAnswerEncoded = passwordAnswer;

			if (!BXParamUtility.ValidateParameter(ref passwordAnswerEncoded, Provider.RequiresQuestionAndAnswer && IsSelfProvider(providerName), true, false, 128))
				return false;

			return true;
		}

		/// <summary>
		/// Drops the sub-second part; for example 12:30:45.678 becomes 12:30:45. The constructor
		/// used leaves Kind as Unspecified.
		/// </summary>
		internal static DateTime RoundToSeconds(DateTime dt)
		{
			return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
		}

		/// <summary>
		/// Creates an approved user with a random password of the provider's minimum length and
		/// required count of non-alphanumerics, no profile data, a birthday of DateTime.MinValue
		/// and skipProviderCreate set to true. SelectCachedOrCreate uses it to add a local record
		/// for a user of another provider.
		/// </summary>
		public static BXUser Create(string username, string providerName, out MembershipCreateStatus status)
		{
			string password = Membership.GeneratePassword(Provider.MinRequiredPasswordLength, Provider.MinRequiredNonAlphanumericCharacters);
			return Create(username, providerName, password, null, null, null, true, null, null, null, null, DateTime.MinValue, null, true, out status);
		}

		public static BXUser Create(string username, string providerName, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, string firstName, string secondName, string lastName, string siteId, DateTime birthdayDate, string comment, out MembershipCreateStatus status)
		{
			return Create(username, providerName, password, email, passwordQuestion, passwordAnswer, isApproved, firstName, secondName, lastName, siteId, birthdayDate, comment, false, out status);
		}

		public static BXUser Create(string username, string providerName, string password, string email, string passwordQuestion,
			string passwordAnswer, bool isApproved, string firstName, string secondName, string lastName, string siteId, DateTime birthdayDate,
			string comment, bool skipProviderCreate, out MembershipCreateStatus status)
		{

			return Create(username, providerName, password, email, passwordQuestion,
			passwordAnswer, isApproved, firstName, secondName, lastName, siteId, birthdayDate,
			comment, skipProviderCreate, out status, BXTextEncoder.EmptyTextEncoder);
		}

		/// <summary>
		/// Failures that BXUser.Create reports as MembershipCreateUserException become a null
		/// result plus that exception's status code; any other exception propagates to the caller.
		/// </summary>
		public static BXUser Create(string username, string providerName, string password, string email, string passwordQuestion,
			string passwordAnswer, bool isApproved, string firstName, string secondName, string lastName, string siteId, DateTime birthdayDate,
			string comment, bool skipProviderCreate, out MembershipCreateStatus status, IBXTextEncoder textEncoder)
		{
			BXUser u = new BXUser(textEncoder);
			u.UserName = username;
			u.ProviderName = providerName;
			u.Password = password;
			u.Email = email;
			u.PasswordQuestion = passwordQuestion;
			u.PasswordAnswer = passwordAnswer;
			u.IsApproved = isApproved;
			u.FirstName = firstName;
			u.SecondName = secondName;
			u.LastName = lastName;
			u.SiteId = siteId;
			u.BirthdayDate = birthdayDate;
			u.Comment = comment;

			try
			{
				u.Create(skipProviderCreate);
				status = MembershipCreateStatus.Success;
			}
			catch (MembershipCreateUserException ex)
			{
				u = null;
				status = ex.StatusCode;
			}

			return u;
		}

		/// <summary>
		/// Normalizes the name stored with users: null, empty or the local provider's name (any
		/// case) become "self", and any other value is returned unchanged. Example: the configured
		/// local name gives "self", while "ExternalDirectory" stays as it is.
		/// </summary>
		internal static string GetProviderName(string providerName)
		{
			if (string.IsNullOrEmpty(providerName))
				return "self";
			if (providerName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
				return "self";
			return providerName;
		}

		/// <summary>
		/// Turns a stored-procedure return code into the key used as the exception message. 0 gives
		/// an empty string and any code not listed gives "Provider Error", which is what callers
		/// get when the return value was missing and they substituted -1.
		/// </summary>
		internal static string GetExceptionText(int status)
		{
			string key;
			switch (status)
			{
				case 0:
					return string.Empty;
				case 1:
					key = "UserNotFound";
					break;
				case 2:
					key = "WrongPassword";
					break;
				case 3:
					key = "WrongAnswer";
					break;
				case 4:
					key = "InvalidPassword";
					break;
				case 5:
					key = "InvalidQuestion";
					break;
				case 6:
					key = "InvalidAnswer";
					break;
				case 7:
					key = "InvalidEmail";
					break;
				case 99:
					key = "AccountLockOut";
					break;
				case 50:
					key = "CannotDeleteSuperUser";
					break;
				default:
					key = "Provider Error";
					break;
			}
			return key;
		}

		public static void Update(BXUser user)
		{
			if (user == null)
				throw new ArgumentNullException("user");

			user.Update();
		}

		public static bool Delete(int userId)
		{
			return Delete(userId, false);
		}

		/// <summary>
		/// Returns false when no user has this id; exceptions thrown by BXUser.Delete propagate.
		/// </summary>
		public static bool Delete(int userId, bool deleteProviderUser)
		{
			if (userId <= 0)
				throw new ArgumentOutOfRangeException("userId");

			BXUser user = BXUser.GetById(userId);
			if (user == null)
				return false;

			user.Delete(deleteProviderUser);

			return true;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// The lookup order is the default Membership.Provider if it is a BXSqlMembershipProvider,
		/// then the first BXSqlMembershipProvider among the configured providers, then a new
		/// instance created through ProvidersHelper. The check is repeated inside the lock so that
		/// only one thread runs the lookup.
		/// </summary>
		private static void Initialize()
		{
			if (!_initialized)
			{
				// Fast path: a failure recorded by an earlier call is rethrown without taking the
				// lock.
				if (_initializeException != null)
					throw _initializeException;

				lock (_lock)
				{
					if (!_initialized)
					{
						try
						{
							_membershipProvider = Membership.Provider as BXSqlMembershipProvider;
							if (_membershipProvider == null)
							{
								foreach (MembershipProvider provider in Membership.Providers)
								{
									BXSqlMembershipProvider p = provider as BXSqlMembershipProvider;
									if (p != null)
									{
										_membershipProvider = p;
										break;
									}
								}
							}
							if (_membershipProvider == null)
								_membershipProvider = (BXSqlMembershipProvider)ProvidersHelper.InstantiateProvider(new ProviderSettings("BXSqlMembershipProvider", typeof(BXSqlMembershipProvider).FullName), typeof(BXSqlMembershipProvider));
							if (_membershipProvider == null)
								throw new ProviderException("BXSqlMembershipProvider is not found");
						}
						catch (Exception e)
						{
							// The failure is kept for later callers; this first caller rethrows
							// with the original stack trace, while later callers get the same
							// instance rethrown from a new throw site.
							_initializeException = e;
							throw;
						}
						_initialized = true;
					}
					else
					{
						// Covers a thread that waited on the lock while another thread's
						// resolution failed.
						if (_initializeException != null)
							throw _initializeException;
					}
				}
			}
			else
			{
				if (_initializeException != null)
					throw _initializeException;
			}
		}

		/// <summary>
		/// Generates an 8-character check word with the provider's required number of
		/// non-alphanumerics and stores it with the current UTC time. Membership.GeneratePassword
		/// throws if that required number exceeds 8. Returns the plain check word for the caller to
		/// deliver; any non-zero return code, including a missing one read as -1, becomes a
		/// ProviderException.
		/// </summary>
		public static string ChangeCheckWord(int userId)
		{
			if (userId <= 0)
				throw new ArgumentOutOfRangeException("userId");

			string newCheckWord = Membership.GeneratePassword(BXUserManager.checkwordSize, Provider.MinRequiredNonAlphanumericCharacters);
			
			int status = -1;
			using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_ChangeCheckWord"))
			{
				DateTime dtNow = DateTime.UtcNow;
				sqlCommand.CommandType = CommandType.StoredProcedure;

				sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				sqlCommand.AddParameter("@NewCheckWord", SqlDbType.NVarChar, newCheckWord);
				sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, dtNow);

				SqlParameter returnParameter = sqlCommand.Parameters.Add(new SqlParameter("@ReturnValue", SqlDbType.Int));
				returnParameter.Direction = ParameterDirection.ReturnValue;

				sqlCommand.ExecuteNonQuery();
				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}

			if (status != 0)
				throw new ProviderException(BXUserManager.GetExceptionText(status));

			return newCheckWord;
		}

		/// <summary>
		/// Counts users whose last activity is later than now minus
		/// Membership.UserIsOnlineTimeWindow minutes, in UTC; with a 15-minute window at 10:00 UTC,
		/// activity after 09:45 counts.
		/// </summary>
		public static int GetNumberOfUsersOnline()
		{
			int count = BXUser.Count(new BXDataLayer.BXFilter(
				new BXDataLayer.BXFilterItem(
					BXUser.Fields.LastActivityDate,
						BXDataLayer.BXSqlFilterOperators.Greater, DateTime.UtcNow.AddMinutes(-(Membership.UserIsOnlineTimeWindow)))));

			return count;
		}

		/// <summary>
		/// Returns every user whose Email field equals the given value, which can be more than one
		/// user; a value that fails the parameter check throws ArgumentNullException.
		/// </summary>
		public static BXUserCollection GetUserNameByEmail(string email)
		{
			if (!BXParamUtility.ValidateParameter(ref email, true, true, true, 128))
				throw new ArgumentNullException("email");

			return BXUser.GetList(new BXDataLayer.BXFilter(new BXDataLayer.BXFilterItem(BXUser.Fields.Email, BXDataLayer.BXSqlFilterOperators.Equal, email)), null, null, null, BXTextEncoder.EmptyTextEncoder);
		}

		//Users_GetPasswordWithFormat
		private static void GetPasswordWithFormat(int userId, string username, string providerName, bool updateLastLoginActivityDate,
			out int status, out string password, out MembershipPasswordFormat pwdFormat, out string passwordSalt,
			out int failedPasswordAttemptCount, out int failedPasswordAnswerAttemptCount, out bool isApproved,
			out DateTime lastLoginDate, out DateTime lastActivityDate)
		{
			// Callers identify the user by id (with a null name) or by name and provider (with id
			// 0). All out values are assigned whether or not a row comes back: when there is no
			// row, the password and salt are null, the format is Clear, the counters are zero and
			// both dates are the current UTC time.
			using (BXDataLayer.BXSqlCommand secureCommand = new BXDataLayer.BXSqlCommand("Users_GetPasswordWithFormat"))
			{
				secureCommand.CommandType = CommandType.StoredProcedure;
				secureCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				secureCommand.AddParameter("@UserName", SqlDbType.NVarChar, username);
				secureCommand.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				secureCommand.AddParameter("@UpdateLastLoginActivityDate", SqlDbType.Bit, updateLastLoginActivityDate);
				secureCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);

				SqlParameter returnParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParameter.Direction = ParameterDirection.ReturnValue;
				secureCommand.Parameters.Add(returnParameter);

				using (BXDataLayer.BXSqlDataReader reader = secureCommand.ExecuteReader(CommandBehavior.SingleRow))
				{
					status = -1;
					if (reader.Read())
					{
						// Columns are read by position, so this order must match the procedure's
						// select list.
						password = reader.GetString(0);
						pwdFormat = (MembershipPasswordFormat)reader.GetInt32(1);
						passwordSalt = reader.GetString(2);
						failedPasswordAttemptCount = reader.GetInt32(3);
						failedPasswordAnswerAttemptCount = reader.GetInt32(4);
						isApproved = reader.GetBoolean(5);
						lastLoginDate = reader.GetDateTime(6);
						lastActivityDate = reader.GetDateTime(7);
					}
					else
					{
						password = null;
						pwdFormat = MembershipPasswordFormat.Clear;
						passwordSalt = null;
						failedPasswordAttemptCount = 0;
						failedPasswordAnswerAttemptCount = 0;
						isApproved = false;
						lastLoginDate = DateTime.UtcNow;
						lastActivityDate = DateTime.UtcNow;
					}
				}
				// Read after the reader is disposed because SqlCommand fills return-value
				// parameters only once the reader is closed; a missing value is turned into -1.
				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}
		}

		/*
		format     pwdFromDB        password   result
		----------------------------------------------
		0          password         password    true
		0          password         password1   false
		*/

		private static bool CheckPassword(string username, string providerName, string password, bool updateLastLoginActivityDate, bool failIfNotApproved)
		{
			string salt;
			MembershipPasswordFormat pwdFormat;
			// Passes id 0 so that the lookup goes by name and provider.
			return CheckPassword(0, username, providerName, password, updateLastLoginActivityDate, failIfNotApproved, out salt, out pwdFormat);

		}

		/// <summary>
		/// A non-zero lookup status returns false without recording an attempt. An unapproved user
		/// fails only when failIfNotApproved is set. When the password matches and both failure
		/// counters are zero, it returns without writing. In every other case Users_UpdateUserInfo
		/// receives the result together with the attempt limit and window, so the procedure can
		/// count or reset failures. The login and activity dates move to now only on success. The
		/// result is the password comparison alone, whatever status the update returns.
		/// </summary>
		private static bool CheckPassword(int userId, string username, string providerName, string password, bool updateLastLoginActivityDate, bool failIfNotApproved, out string salt, out MembershipPasswordFormat pwdFormat)
		{
			string pwdFromDB;
			int status;
			int failedPasswordAttemptCount;
			int failedPasswordAnswerAttemptCount;
			bool isApproved;
			DateTime lastLoginDate;
			DateTime lastActivityDate;
			GetPasswordWithFormat(userId, username, providerName, updateLastLoginActivityDate, 
				out status, out pwdFromDB, out pwdFormat, out salt, out failedPasswordAttemptCount, 
				out failedPasswordAnswerAttemptCount, out isApproved, out lastLoginDate, out lastActivityDate);
			if (status != 0)
				return false;

			if (!isApproved)
			{
				if (failIfNotApproved)
					return false;
			}

			string encodedPassword = EncodePassword(password, pwdFormat, salt);

			// Ordinal comparison; for Clear format this compares plain text, as in the table
			// above.
			bool isPasswordCorrect = pwdFromDB.Equals(encodedPassword);

			if (isPasswordCorrect && failedPasswordAttemptCount == 0 && failedPasswordAnswerAttemptCount == 0)
				return true;

			using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_UpdateUserInfo"))
			{
				DateTime dtNow = DateTime.UtcNow;
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				sqlCommand.AddParameter("@UserName", SqlDbType.NVarChar, username);
				sqlCommand.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				sqlCommand.AddParameter("@IsPasswordCorrect", SqlDbType.Bit, isPasswordCorrect);
				sqlCommand.AddParameter("@UpdateLastLoginActivityDate", SqlDbType.Bit, updateLastLoginActivityDate);
				sqlCommand.AddParameter("@MaxInvalidPasswordAttempts", SqlDbType.Int, Provider.MaxInvalidPasswordAttempts);
				sqlCommand.AddParameter("@PasswordAttemptWindow", SqlDbType.Int, Provider.PasswordAttemptWindow);
				sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, dtNow);
				sqlCommand.AddParameter("@LastLoginDate", SqlDbType.DateTime, isPasswordCorrect ? dtNow : lastLoginDate);
				sqlCommand.AddParameter("@LastActivityDate", SqlDbType.DateTime, isPasswordCorrect ? dtNow : lastActivityDate);

				SqlParameter returnParameter = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParameter.Direction = ParameterDirection.ReturnValue;
				sqlCommand.Parameters.Add(returnParameter);
				sqlCommand.ExecuteNonQuery();

				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}
			return isPasswordCorrect;
		}

		/// <summary>
		/// Codes 2 through 6 and 99 (wrong password or answer, invalid values, lockout) count as
		/// password problems. Codes 1, 7 and 50 do not, nor do unknown codes; for example 4 gives
		/// true and 7 gives false.
		/// </summary>
		private static bool IsStatusDueToBadPassword(int status)
		{
			return (status >= 2 && status <= 6 || status == 99);
		}

		/// <summary>
		/// User names and provider names stored as "self" also differ from Provider.Name, so such
		/// users reach the routing branch. They continue locally unless a provider is registered
		/// under that name.
		/// </summary>
		public static bool ChangePassword(int userId, string oldPassword, string newPassword)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");
			BXParamUtility.CheckParameter(ref oldPassword, true, true, false, 128, "oldPassword");
			BXParamUtility.CheckParameter(ref newPassword, true, true, false, 128, "newPassword");

			BXUser user = GetById(userId, false);
			if (user == null)
				throw new ArgumentException("User is not found");
			
			// If external provider is used route request
			if (!user.ProviderName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if(Membership.Providers[user.ProviderName] != null)
						return Membership.Providers[user.ProviderName].ChangePassword(user.UserName, oldPassword, newPassword);
				}
				catch (NotSupportedException)
				{
				}
			}

			// The old password is verified by id, and its stored salt and format are reused. The
			// new hash therefore keeps the existing salt unless that salt is empty. A wrong old
			// password returns false after CheckPassword has recorded the failed attempt.
			string salt = null;
			MembershipPasswordFormat pwdFormat;
			if (!CheckPassword(userId, null, null, oldPassword, false, false, out salt, out pwdFormat))
				return false;

			string passwordEncoded;
			// A new password that fails the policy throws instead of returning false.
			if (!ValidatePassword(newPassword, pwdFormat, ref salt, out passwordEncoded))
				throw new ArgumentException("Invalid password");

			int status = -1;
			using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_SetPassword"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;

				sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				sqlCommand.AddParameter("@NewPassword", SqlDbType.NVarChar, passwordEncoded);
				sqlCommand.AddParameter("@PasswordSalt", SqlDbType.NVarChar, salt);
				sqlCommand.AddParameter("@PasswordFormat", SqlDbType.Int, (int)pwdFormat);
				sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);

				SqlParameter returnParameter = sqlCommand.Parameters.Add(new SqlParameter("@ReturnValue", SqlDbType.Int));
				returnParameter.Direction = ParameterDirection.ReturnValue;

				sqlCommand.ExecuteNonQuery();
				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}

			// Bad-password codes surface as MembershipPasswordException and all other non-zero
			// codes as ProviderException.
			if (status != 0)
			{
				string errorText = GetExceptionText(status);
				if (IsStatusDueToBadPassword(status))
					throw new MembershipPasswordException(errorText);
				throw new ProviderException(errorText);
			}
			return true;
		}

		/// <summary>
		/// Follows the same routing and verification as ChangePassword. The question is checked
		/// only after the password has been verified, and the new answer is hashed with the
		/// password's salt and format.
		/// </summary>
		public static bool ChangePasswordQuestionAndAnswer(int userId, string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");
			BXParamUtility.CheckParameter(ref password, true, true, false, 128, "password");

			BXUser user = GetById(userId, false);
			if (user == null)
				throw new ArgumentException("User is not found");
			
			// If external provider is used route request
			if (!user.ProviderName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if (Membership.Providers[user.ProviderName] != null)
						return Membership.Providers[user.ProviderName].ChangePasswordQuestionAndAnswer(user.UserName, password, newPasswordQuestion, newPasswordAnswer);
				}
				catch (NotSupportedException)
				{
				}
			}

			string salt = null;
			MembershipPasswordFormat pwdFormat;
			if (!CheckPassword(userId, null, null, password, false, false, out salt, out pwdFormat))
				return false;

			// The question is required only when the provider demands question and answer, and is
			// limited to 256 characters.
			BXParamUtility.CheckParameter(ref newPasswordQuestion, Provider.RequiresQuestionAndAnswer, Provider.RequiresQuestionAndAnswer, true, 256, "newPasswordQuestion");
			string passwordAnswerEncoded;
			// A null provider name counts as local, so the answer is required whenever the
			// provider demands question and answer.
			if (!ValidatePasswordAnswer(newPasswordAnswer, pwdFormat, salt, null, out passwordAnswerEncoded))
				throw new ArgumentNullException("newPasswordAnswer");

			int status = -1;
			using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_ChangePasswordQuestionAndAnswer"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);
				sqlCommand.AddParameter("@NewPasswordQuestion", SqlDbType.NVarChar, newPasswordQuestion);
				sqlCommand.AddParameter("@NewPasswordAnswer", SqlDbType.NVarChar, passwordAnswerEncoded);

				SqlParameter returnParameter = sqlCommand.Parameters.Add(new SqlParameter("@ReturnValue", SqlDbType.Int));
				returnParameter.Direction = ParameterDirection.ReturnValue;

				sqlCommand.ExecuteNonQuery();
				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}

			if (status != 0)
				throw new ProviderException(GetExceptionText(status));

			return true;
		}

		/// <summary>
		/// The user's stored format and salt are read first so that both the answer and the new
		/// password are encoded the same way as the stored values. The plain new password is
		/// returned so that the caller can deliver it.
		/// </summary>
		public static string ResetPassword(int userId, string passwordAnswer, string checkWord, string newPassword)
		{
			if (!Provider.EnablePasswordReset)
				throw new NotSupportedException("Password reset is not enabled");

			if (userId <= 0)
				throw new ArgumentNullException("userId");

			BXUser user = GetById(userId, false);
			if (user == null)
				throw new ArgumentException("User is not found");

			// If external provider is used route request
			if (!user.ProviderName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if (Membership.Providers[user.ProviderName] != null)
						return Membership.Providers[user.ProviderName].ResetPassword(user.UserName, passwordAnswer);
				}
				catch (NotSupportedException)
				{
				}
			}

			string salt;
			MembershipPasswordFormat pwdFormat;
			string answerFromDB;
			int status;
			int failedPasswordAttemptCount;
			int failedPasswordAnswerAttemptCount;
			bool isApproved;
			DateTime lastLoginDate;
			DateTime lastActivityDate;
			GetPasswordWithFormat(userId, null, null, false, 
				out status, out answerFromDB, out pwdFormat, out salt, out failedPasswordAttemptCount, 
				out failedPasswordAnswerAttemptCount, out isApproved, out lastLoginDate, out lastActivityDate);
			
			if (status == 0)
			{
				string passwordAnswerEncoded;
				if (!ValidatePasswordAnswer(passwordAnswer, pwdFormat, salt, null, out passwordAnswerEncoded))
					throw new ArgumentNullException("newPasswordAnswer");

				// The check word is trimmed before the check and is required only when the
				// provider demands it.
				if(checkWord != null)
					checkWord = checkWord.Trim();
				BXParamUtility.CheckParameter(ref checkWord, Provider.RequiresCheckWord, Provider.RequiresCheckWord, false, 50, "checkWord");

				// An empty new password is replaced by a generated one at least passwordSize long:
				// a minimum length of 6 gives 8 characters, and a minimum of 12 gives 12.
				if (string.IsNullOrEmpty(newPassword))
					newPassword = Membership.GeneratePassword(Provider.MinRequiredPasswordLength < BXUserManager.passwordSize ? BXUserManager.passwordSize : Provider.MinRequiredPasswordLength, Provider.MinRequiredNonAlphanumericCharacters);

				string newPasswordEncoded;
				if (!ValidatePassword(newPassword, pwdFormat, ref salt, out newPasswordEncoded))
					throw new MembershipPasswordException("Invalid password");

				using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_ResetPassword"))
				{
					sqlCommand.CommandType = CommandType.StoredProcedure;

					sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);
					sqlCommand.AddParameter("@NewPassword", SqlDbType.NVarChar, newPasswordEncoded);
					sqlCommand.AddParameter("@MaxInvalidPasswordAttempts", SqlDbType.Int, Provider.MaxInvalidPasswordAttempts);
					sqlCommand.AddParameter("@PasswordAttemptWindow", SqlDbType.Int, Provider.PasswordAttemptWindow);
					sqlCommand.AddParameter("@PasswordSalt", SqlDbType.NVarChar, salt);
					sqlCommand.AddParameter("@PasswordFormat", SqlDbType.Int, pwdFormat);
					sqlCommand.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow);
					// The answer and check word are sent only when the provider requires them,
					// leaving their comparison to the procedure.
					if(Provider.RequiresQuestionAndAnswer)
						sqlCommand.AddParameter("@PasswordAnswer", SqlDbType.NVarChar, passwordAnswerEncoded);
					if (Provider.RequiresCheckWord)
						sqlCommand.AddParameter("@CheckWord", SqlDbType.NVarChar, checkWord);
					// A positive check-word timeout in the user's security policy overrides the
					// provider's window: a policy value of 30 sends 30, and 0 sends
					// Provider.CheckWordAttemptWindow.
					BXSecurityPolicy securityPolicy = BXAuthorizationManager.GetCachedSecurityPolicy(userId);
					sqlCommand.AddParameter("@CheckWordAttemptWindow", SqlDbType.Int, securityPolicy.CheckwordTimeout > 0 ? securityPolicy.CheckwordTimeout : Provider.CheckWordAttemptWindow);

					SqlParameter returnParameter = sqlCommand.Parameters.Add(new SqlParameter("@ReturnValue", SqlDbType.Int));
					returnParameter.Direction = ParameterDirection.ReturnValue;

					sqlCommand.ExecuteNonQuery();
					status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
				}
				if (status != 0)
				{
					string errorText = GetExceptionText(status);
					if (IsStatusDueToBadPassword(status))
						throw new MembershipPasswordException(errorText);
					else
						throw new ProviderException(errorText);
				}
				return newPassword;
			}
			else
			{
				// A failed lookup of the stored format is reported with the same two exception
				// types as a failed reset.
				if (IsStatusDueToBadPassword(status))
					throw new MembershipPasswordException(GetExceptionText(status));
				else
					throw new ProviderException(GetExceptionText(status));
			}
		}

		/// <summary>
		/// Unlike the password methods, a non-zero return code yields false rather than an
		/// exception.
		/// </summary>
		public static bool UnlockUser(int userId)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");

			BXUser user = GetById(userId, false);
			if (user == null)
				throw new ArgumentException("User is not found");
			
			// If external provider is used route request
			if (!user.ProviderName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if (Membership.Providers[user.ProviderName] != null)
						return Membership.Providers[user.ProviderName].UnlockUser(user.UserName);
				}
				catch (NotSupportedException)
				{
				}
			}

			int status = -1;
			using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("Users_UnlockUser"))
			{
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.AddParameter("@UserId", SqlDbType.Int, userId);

				SqlParameter returnParameter = sqlCommand.Parameters.Add(new SqlParameter("@ReturnValue", SqlDbType.Int));
				returnParameter.Direction = ParameterDirection.ReturnValue;

				sqlCommand.ExecuteNonQuery();
				status = returnParameter.Value != null && !Convert.IsDBNull(returnParameter.Value) ? (int)returnParameter.Value : -1;
			}
			return (status == 0);
		}

		/// <summary>
		/// The provider name goes through CheckParameter before routing. A name other than the
		/// local one is sent to the membership provider of that name when one is registered. Local
		/// checking rejects invalid parameters with false, updates the login and activity dates on
		/// success, and fails users who are not approved.
		/// </summary>
		public static bool ValidateUser(string username, string providerName, string password)
		{
			BXParamUtility.CheckParameter(ref providerName, true, true, true, 128, "providerName");
			// If external provider is used route request
			if (!providerName.Equals(Provider.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					if (Membership.Providers[providerName] != null)
						return Membership.Providers[providerName].ValidateUser(username, password);
				}
				catch (NotSupportedException)
				{
				}
			}

			if (BXParamUtility.ValidateParameter(ref username, true, true, true, 256) &&
					BXParamUtility.ValidateParameter(ref password, true, true, false, 128) &&
					BXParamUtility.ValidateParameter(ref providerName, false, true, false, 128))
			{
				if (CheckPassword(username, providerName, password, true, true))
					return true;
			}

			return false;
		}

		/// <summary>
		/// The cache key uses the normalized provider name and the user name exactly as given, so
		/// "Bob" and "bob" are stored as separate entries. Entries expire Provider.CacheTimeout
		/// minutes after local now and are tied to a BXUserDependency on the same name and
		/// provider. Null results are not cached, and userIsOnline takes effect only on a cache
		/// miss, because a hit does not touch the database.
		/// </summary>
		public static BXUser GetByNameCached(string username, string providerName, bool userIsOnline)
		{
			providerName = GetProviderName(providerName);
			string cacheKey = "BXUser," + providerName + "," + username;
			BXUser user = (BXUser)BXDataCache.GetCache(cacheKey);
			if (user == null)
			{
				user = GetByName(username, providerName, userIsOnline);
				if (user != null)
				{
					BXDataCache.SetCache(cacheKey, user, new BXUserDependency(username, providerName), DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
				}
			}
			return user;
		}

		/// <summary>
		/// When a user of another provider has no local record, one is created with a random
		/// password, and a failed creation throws UnauthorizedAccessException carrying the status
		/// name. For the local provider a missing user yields null.
		/// </summary>
		internal static BXUser SelectCachedOrCreate(string username, string providerName)
		{
			BXUser user = GetByNameCached(username, providerName, true);
			if (user == null && !IsSelfProvider(providerName))
			{
				MembershipCreateStatus status;
				user = Create(username, providerName, out status);
				if (status != MembershipCreateStatus.Success)
					throw new UnauthorizedAccessException(status.ToString());
			}
			return user;
		}

		//Membership
		public static MembershipProvider GetProvider(int userId)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");

			BXUser user = GetById(userId, false);
			if (user == null)
				throw new ArgumentException("User is not found");

			return GetProvider(user.ProviderName);
		}

		/// <summary>
		/// Only the exact lower-case "self" is mapped to the local provider's name; any other name
		/// is looked up as given, and the collection yields null when nothing is registered under
		/// it.
		/// </summary>
		public static MembershipProvider GetProvider(string providerName)
		{
			BXParamUtility.CheckParameter(ref providerName, true, true, true, 128, "providerName");
			return Membership.Providers[providerName != "self" ? providerName : Provider.Name]; 
		}

		/// <summary>
		/// Checks the password against the named provider's settings and collects every failure as
		/// flags instead of stopping at the first. Example: "abc" with a minimum length of 7 and 1
		/// required non-alphanumeric gives Length | NonAlphanumericsCount. An empty or null
		/// strength expression skips the regex check.
		/// </summary>
		public static BXUserPasswordPolicyError CheckPasswordPolicy(string providerName, string password)
		{
			if (password == null)
				throw new ArgumentNullException("password");

			MembershipProvider provider = GetProvider(providerName);

			BXUserPasswordPolicyError err = BXUserPasswordPolicyError.None;
			if (password.Length < provider.MinRequiredPasswordLength)
				err |= BXUserPasswordPolicyError.Length;

			int punctuationCount = 0;
			for (int i = 0; i < password.Length; i++)
			{
				if (!Char.IsLetterOrDigit(password, i))
				{
					punctuationCount++;
				}
			}

			if (punctuationCount < provider.MinRequiredNonAlphanumericCharacters)
				err |= BXUserPasswordPolicyError.NonAlphanumericsCount;

			if (!string.IsNullOrEmpty(provider.PasswordStrengthRegularExpression) && !Regex.IsMatch(password, provider.PasswordStrengthRegularExpression))
				err |= BXUserPasswordPolicyError.StrengthRegex;

			return err;
		}
		#endregion

		/// <summary>
		/// Handles site deletion by setting SiteId to NULL for every user that referenced the
		/// deleted site, so that no user keeps a reference to it. The action name is compared
		/// again, ignoring case, before any work is done, and the site comes from the command's
		/// "Entity" parameter.
		/// </summary>
		[BXEventListener("Nordenex.Main.Site.OnDelete")]
		public class EventListener : BXModules.IBXMessageReceiver
		{
			#region IBXMessageReceiver Members
			public void ReceiveMessage(BXModules.BXCommand command)
			{
				if (string.Equals(command.Action, "Nordenex.Main.Site.OnDelete", StringComparison.OrdinalIgnoreCase))
				{
					BXSite site = command.Parameters.Get<BXSite>("Entity");
					using (BXDataLayer.BXSqlCommand sqlCommand = new BXDataLayer.BXSqlCommand("UPDATE b_Users SET SiteId = NULL WHERE SiteId = @SiteId"))
					{
						sqlCommand.PushParam("@SiteId", SqlDbType.VarChar, site.Id);
						sqlCommand.ExecuteNonQuery();
					}
				}
			}
			#endregion
		}
	}
}
