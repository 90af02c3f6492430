using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web.Security;
using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Security
{
	/// <summary>
	/// ASP.NET membership provider over the site's own users (b_Users), passing calls to
	/// BXUserManager. Besides the standard attributes it reads requiresCheckWord,
	/// checkWordAttemptWindow and cacheTimeout.
	/// </summary>
	public class BXSqlMembershipProvider : MembershipProvider
	{
		#region Fields

		private bool _enablePasswordReset;
		private bool _requiresQuestionAndAnswer;
		private bool _requiresUniqueEmail;
		private int _maxInvalidPasswordAttempts;
		private int _passwordAttemptWindow;
		private int _minRequiredPasswordLength;
		private int _minRequiredNonAlphanumericCharacters;
		private string _passwordStrengthRegularExpression;
		private MembershipPasswordFormat _passwordFormat;
		private bool _requiresCheckWord;
		private int _checkWordAttemptWindow;
		private int _cacheTimeout;

		#endregion

		#region Initialize

		/// <summary>
		/// An attribute left out takes its default; Encrypted passwords are not supported.
		/// </summary>
		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			if (string.IsNullOrEmpty(name))
				name = "BXSqlMembershipProvider";
			if (string.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "Site users membership provider");
			}
			base.Initialize(name, config);

			_enablePasswordReset = BXParamUtility.GetBooleanValue(config, "enablePasswordReset", true);
			_requiresQuestionAndAnswer = BXParamUtility.GetBooleanValue(config, "requiresQuestionAndAnswer", false);
			_requiresUniqueEmail = BXParamUtility.GetBooleanValue(config, "requiresUniqueEmail", false);
			_maxInvalidPasswordAttempts = BXParamUtility.GetIntValue(config, "maxInvalidPasswordAttempts", 5, false, 0);
			_passwordAttemptWindow = BXParamUtility.GetIntValue(config, "passwordAttemptWindow", 10, false, 0);
			_minRequiredPasswordLength = BXParamUtility.GetIntValue(config, "minRequiredPasswordLength", 6, false, 128);
			_minRequiredNonAlphanumericCharacters = BXParamUtility.GetIntValue(config, "minRequiredNonalphanumericCharacters", 0, true, 128);
			_passwordStrengthRegularExpression = config["passwordStrengthRegularExpression"] ?? string.Empty;
			_requiresCheckWord = BXParamUtility.GetBooleanValue(config, "requiresCheckWord", true);
			_checkWordAttemptWindow = BXParamUtility.GetIntValue(config, "checkWordAttemptWindow", 60, false, 0);
			_cacheTimeout = BXParamUtility.GetIntValue(config, "cacheTimeout", 30, false, 0);

			string format = config["passwordFormat"] ?? "Hashed";
			if (string.Equals(format, "Clear", StringComparison.OrdinalIgnoreCase))
				_passwordFormat = MembershipPasswordFormat.Clear;
			else if (string.Equals(format, "Hashed", StringComparison.OrdinalIgnoreCase))
				_passwordFormat = MembershipPasswordFormat.Hashed;
			else
				throw new ProviderException("Password format is not supported: " + format);
		}

		#endregion

		#region Properties

		public override string ApplicationName
		{
			get
			{
				// The name is fixed and setting it is refused, as in BXSqlRoleProvider.
				return "Nordenex";
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Passwords are kept hashed or as entered, never readable back through the provider.
		/// </summary>
		public override bool EnablePasswordRetrieval
		{
			get { return false; }
		}

		public override bool EnablePasswordReset
		{
			get { return _enablePasswordReset; }
		}

		public override bool RequiresQuestionAndAnswer
		{
			get { return _requiresQuestionAndAnswer; }
		}

		public override bool RequiresUniqueEmail
		{
			get { return _requiresUniqueEmail; }
		}

		public override int MaxInvalidPasswordAttempts
		{
			get { return _maxInvalidPasswordAttempts; }
		}

		/// <summary>
		/// Minutes in which failed attempts are counted.
		/// </summary>
		public override int PasswordAttemptWindow
		{
			get { return _passwordAttemptWindow; }
		}

		public override int MinRequiredPasswordLength
		{
			get { return _minRequiredPasswordLength; }
		}

		public override int MinRequiredNonAlphanumericCharacters
		{
			get { return _minRequiredNonAlphanumericCharacters; }
		}

		/// <summary>
		/// Empty when no expression is set.
		/// </summary>
		public override string PasswordStrengthRegularExpression
		{
			get { return _passwordStrengthRegularExpression; }
		}

		public override MembershipPasswordFormat PasswordFormat
		{
			get { return _passwordFormat; }
		}

		/// <summary>
		/// Whether a password reset must present the check word sent to the user.
		/// </summary>
		public bool RequiresCheckWord
		{
			get { return _requiresCheckWord; }
		}

		/// <summary>
		/// Minutes for which a check word stays valid, unless the user's security policy sets it.
		/// </summary>
		public int CheckWordAttemptWindow
		{
			get { return _checkWordAttemptWindow; }
		}

		/// <summary>
		/// Minutes for which users and their rights stay cached.
		/// </summary>
		public int CacheTimeout
		{
			get { return _cacheTimeout; }
		}

		#endregion

		#region Users

		/// <summary>
		/// The local user of this name, or null.
		/// </summary>
		private BXUser GetLocalUser(string username, bool userIsOnline)
		{
			return BXUserManager.GetByName(username, Name, userIsOnline);
		}

		public override bool ValidateUser(string username, string password)
		{
			return BXUserManager.ValidateUser(username, Name, password);
		}

		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
		{
			BXUser user = BXUserManager.Create(username, Name, password, email, passwordQuestion, passwordAnswer, isApproved, null, null, null, null, DateTime.MinValue, null, out status);
			return user != null ? user.MembershipUser : null;
		}

		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			BXUser user = GetLocalUser(username, userIsOnline);
			return user != null ? user.MembershipUser : null;
		}

		/// <summary>
		/// The key is the user id; users of other providers are not returned.
		/// </summary>
		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
		{
			if (providerUserKey == null)
				throw new ArgumentNullException("providerUserKey");

			BXUser user = BXUserManager.GetById(Convert.ToInt32(providerUserKey), userIsOnline);
			return user != null && BXUserManager.IsSelfProvider(user.ProviderName) ? user.MembershipUser : null;
		}

		/// <summary>
		/// The first local user with this e-mail, or null.
		/// </summary>
		public override string GetUserNameByEmail(string email)
		{
			foreach (BXUser user in BXUserManager.GetUserNameByEmail(email))
			{
				if (BXUserManager.IsSelfProvider(user.ProviderName))
					return user.UserName;
			}
			return null;
		}

		/// <summary>
		/// Writes the e-mail, comment, approval and activity dates of the user.
		/// </summary>
		public override void UpdateUser(MembershipUser user)
		{
			if (user == null)
				throw new ArgumentNullException("user");

			BXUser u = GetLocalUser(user.UserName, false);
			if (u == null)
				throw new ProviderException("User is not found");

			u.Email = user.Email;
			u.Comment = user.Comment;
			u.IsApproved = user.IsApproved;
			u.LastActivityDate = user.LastActivityDate;
			u.LastLoginDate = user.LastLoginDate;
			u.Update();
		}

		/// <summary>
		/// Deletes the local user; false when there is none.
		/// </summary>
		public override bool DeleteUser(string username, bool deleteAllRelatedData)
		{
			BXUser user = GetLocalUser(username, false);
			return user != null && BXUserManager.Delete(user.UserId, false);
		}

		public override int GetNumberOfUsersOnline()
		{
			return BXUserManager.GetNumberOfUsersOnline();
		}

		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
		{
			return FindUsers(null, pageIndex, pageSize, out totalRecords);
		}

		/// <summary>
		/// Users whose name contains usernameToMatch.
		/// </summary>
		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			return FindUsers(new BXFilterItem(BXUser.Fields.UserName, BXSqlFilterOperators.Like, usernameToMatch), pageIndex, pageSize, out totalRecords);
		}

		/// <summary>
		/// Users whose e-mail contains emailToMatch.
		/// </summary>
		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
		{
			return FindUsers(new BXFilterItem(BXUser.Fields.Email, BXSqlFilterOperators.Like, emailToMatch), pageIndex, pageSize, out totalRecords);
		}

		/// <summary>
		/// One page of the local users that meet the condition (null for all), ordered by name.
		/// </summary>
		private MembershipUserCollection FindUsers(BXFilterItem condition, int pageIndex, int pageSize, out int totalRecords)
		{
			if (pageIndex < 0)
				throw new ArgumentOutOfRangeException("pageIndex");
			if (pageSize < 1)
				throw new ArgumentOutOfRangeException("pageSize");

			BXFilterItem local = new BXFilterItem(BXUser.Fields.ProviderName, BXSqlFilterOperators.Equal, BXUserManager.GetProviderName(Name));
			BXFilter filter = condition != null ? new BXFilter(local, condition) : new BXFilter(local);

			totalRecords = BXUser.Count(filter);

			MembershipUserCollection result = new MembershipUserCollection();
			BXUserCollection users = BXUser.GetList(
				filter,
				new BXOrderBy(new BXOrderByPair(BXUser.Fields.UserName, BXOrderByDirection.Asc)),
				null,
				new BXQueryParams(new BXPagingOptions(pageIndex * pageSize, pageSize)),
				BXTextEncoder.EmptyTextEncoder);
			foreach (BXUser user in users)
				result.Add(user.MembershipUser);

			return result;
		}

		#endregion

		#region Passwords

		public override bool ChangePassword(string username, string oldPassword, string newPassword)
		{
			BXUser user = GetLocalUser(username, false);
			return user != null && BXUserManager.ChangePassword(user.UserId, oldPassword, newPassword);
		}

		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
		{
			BXUser user = GetLocalUser(username, false);
			return user != null && BXUserManager.ChangePasswordQuestionAndAnswer(user.UserId, password, newPasswordQuestion, newPasswordAnswer);
		}

		/// <summary>
		/// Passwords cannot be read back (see EnablePasswordRetrieval).
		/// </summary>
		public override string GetPassword(string username, string answer)
		{
			throw new NotSupportedException("Password retrieval is not supported");
		}

		/// <summary>
		/// Sets a generated password and returns it; where RequiresCheckWord is set, use
		/// BXUserManager.ResetPassword with the check word instead.
		/// </summary>
		public override string ResetPassword(string username, string answer)
		{
			BXUser user = GetLocalUser(username, false);
			if (user == null)
				throw new ProviderException("User is not found");

			return BXUserManager.ResetPassword(user.UserId, answer, null, null);
		}

		public override bool UnlockUser(string userName)
		{
			BXUser user = GetLocalUser(userName, false);
			return user != null && BXUserManager.UnlockUser(user.UserId);
		}

		#endregion
	}
}
