/*
 * Represents a signed-in or anonymous user as an IIdentity made of a name, an authenticated flag
 * and a provider name. For authenticated identities it also looks up the matching BXUser and keeps
 * that user and its id. Every constructor, including the deserializing one, ends in
 * InitializeIdentity, so an authenticated name with no matching user throws at construction.
 * Serialization stores the three fields plus any wrapped identity, except across app domains,
 * where a GenericIdentity is written in its place. Current reads the identity from the principal
 * of the current HTTP request.
 */
using System;
using System.Security.Principal;
using System.Security;
using Nordenex.DataLayer;
using System.Web;
using Nordenex.Configuration;
using Nordenex.Services;
using Nordenex.UI;
using System.Runtime.Serialization;
using System.Reflection;

namespace Nordenex.Security
{
	[Serializable]
	public class BXIdentity : IIdentity, ISerializable
	{
		/// <summary>
		/// Used as the provider when callers pass null; an explicit empty string is rejected
		/// instead.
		/// </summary>
		private const string selfProvider = "self";
        #region private fields

		private string _name;
		private string _providerName;
		private bool _isAuthenticated;
		private IIdentity _savedIdentity;

		private int _id;
		private BXUser _user;

		#endregion

		/// <summary>
		/// The authenticated flag comes from the name: "admin" gives an authenticated identity that
		/// triggers a user lookup, while null or "" gives an anonymous one with no lookup.
		/// </summary>
		public BXIdentity(string name)
			: this(name, !string.IsNullOrEmpty(name), null)
		{

		}

		public BXIdentity(string name, bool isAuthenticated)
			: this(name, isAuthenticated, null)
		{

		}

		public BXIdentity(string name, bool isAuthenticated, string providerName)
		{
			// An empty name is allowed only for anonymous identities, because the user lookup
			// needs a name.
			if (string.IsNullOrEmpty(name))
			{
				if (isAuthenticated)
					throw new ArgumentNullException("name");
			}

			// Only null maps to the default provider, so only an empty string reaches the throw
			// below.
			if (providerName == null)
			{
				providerName = selfProvider;
			}

			if (string.IsNullOrEmpty(providerName))
				throw new ArgumentNullException("providerName");


			_name = name;
			_isAuthenticated = isAuthenticated;
			_providerName = providerName;

			InitializeIdentity();
		}

		public BXIdentity(IIdentity identity)
			: this(identity, null)
		{

		}

		/// <summary>
		/// Copies Name and IsAuthenticated from the wrapped identity and keeps the identity itself
		/// in SavedIdentity.
		/// </summary>
		public BXIdentity(IIdentity identity, string providerName)
		{
			if (identity == null)
				throw new ArgumentNullException("identity");


			if (providerName == null)
			{
				providerName = selfProvider;
			}

			if (string.IsNullOrEmpty(providerName))
				throw new ArgumentNullException("providerName");


			_name = identity.Name;
			_isAuthenticated = identity.IsAuthenticated;
			_providerName = providerName;
			_savedIdentity = identity;

			InitializeIdentity();
		}

		/// <summary>
		/// Reads the keys that GetObjectData writes in its same-domain branch. The user lookup then
		/// runs again, so restoring an authenticated identity whose user no longer exists throws.
		/// </summary>
		protected BXIdentity(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");

			_name = (string)info.GetValue("_name", typeof(string));
			_isAuthenticated = (bool)info.GetValue("_isAuthenticated", typeof(bool));
			_providerName = (string)info.GetValue("_providerName", typeof(string));
			// The saved identity is optional. A missing entry or a failed read is swallowed and
			// leaves the field null.
			try
			{
				_savedIdentity = info.GetValue("_savedIdentity", typeof(IIdentity)) as IIdentity;
				//Извращение, конечно. Но это чтобы сработал InvalidCastException, а не TargetInvocationException.
			}
			catch
			{
			}
			InitializeIdentity();
		}

		/// <summary>
		/// Anonymous identities skip the lookup and keep Id 0 and User null.
		/// </summary>
		private void InitializeIdentity()
		{
			//Валидность пользователя проверяем только для authenticated пользователей
			if (IsAuthenticated)
			{
				BXUser u = BXUserManager.GetByNameCached(_name, _providerName, true);
				if (u == null)
				{
					throw new Exception(string.Format("User '{0}' is not found", _name));
				}
				else
				{
					_id = u.UserId;
					_user = u;
				}
			}
		}

        public string ProviderName
        {
            get { return _providerName; }
        }

        public IIdentity SavedIdentity
        {
            get { return _savedIdentity; }
        }

        #region IIdentity Members

        public string AuthenticationType
		{
			// Always "DB", whatever the provider or the AuthenticationType of a wrapped identity.
			get { return "DB"; }
		}

		public bool IsAuthenticated
		{
			get { return _isAuthenticated; }
		}

		public string Name
		{
			get { return _name; }
		}

		#endregion


		public int Id
		{
			get
			{
				return _id;
			}
		}
		public BXUser User
		{
			get
			{
				return _user;
			}
		}
		public static BXIdentity Current
        {
			get
			{
                // Needs a live HttpContext. The casts throw InvalidCastException if the principal
                // is not a BXPrincipal or its identity is not a BXIdentity.
                return (BXIdentity)((BXPrincipal)HttpContext.Current.User).Identity;
			}
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");

			// Across app domains the receiver gets a GenericIdentity with the same name ("" when
			// anonymous) and the "DB" type. SetType and the copied members make the receiver
			// deserialize that type, so BXIdentity and its user lookup are not needed there.
			if (context.State == StreamingContextStates.CrossAppDomain)
			{
				GenericIdentity a = new GenericIdentity(IsAuthenticated ? Name : "", AuthenticationType);
				info.SetType(a.GetType());
				MemberInfo[] serializableMembers = FormatterServices.GetSerializableMembers(a.GetType());
				object[] objectData = FormatterServices.GetObjectData(a, serializableMembers);
				for (int i = 0; serializableMembers.Length > i; ++i)
					info.AddValue(serializableMembers[i].Name, objectData[i]);
			}
			else
			{
				info.AddValue("_name", _name);
				info.AddValue("_isAuthenticated", _isAuthenticated);
				info.AddValue("_providerName", _providerName);

				// When there is no saved identity, no entry is written, and the deserializing
				// constructor's catch leaves SavedIdentity null.
				if (_savedIdentity != null)
				{
					try
					{
						info.AddValue("_savedIdentity", _savedIdentity);
						//Оно и вправду может не сериализоваться
					}
					catch
					{
					}
				}
			}
		}
	}
}
