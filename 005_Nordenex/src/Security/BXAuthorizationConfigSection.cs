/*
 * Reads an authorization section whose rules sit directly under the section element, and answers
 * whether a principal may perform an operation for a verb. The static constructor builds the
 * property collection once for the type. Properties hands that collection to the configuration
 * system, and Permissions reads the rules back through the same property object. IsUserCanOperate
 * takes the operations the rules allow for the user and verb, and looks for the requested one
 * among them.
 */
using System;
using System.Configuration;
using System.Security.Permissions;
using System.Security.Principal;
using System.Web;

namespace Nordenex.Security
{
	/// <summary>
	/// The root element for system.web/authorization cofiguration section
	/// </summary>
	/// <example><code>
	/// <system.web>
	///   <authorization>
	///       <!-- rules -->
	///   </authorization>
	/// </system.web>
	/// </code></example>
	public class BXAuthorizationConfigSection: ConfigurationSection
	{
		#region Fields
		private static ConfigurationPropertyCollection _properties;
		private readonly static ConfigurationProperty _propPermissions;
		#endregion

		#region Constructors

		static BXAuthorizationConfigSection()
		{
			_properties = new ConfigurationPropertyCollection();

			// A null name with the default-collection option lets rule elements appear unwrapped
			// inside the section.
			_propPermissions = new ConfigurationProperty(
				null,
				typeof(BXAuthorizationConfigElementCollection),
				null,
				ConfigurationPropertyOptions.IsDefaultCollection
			);

			_properties.Add(_propPermissions);
		}

        public BXAuthorizationConfigSection()
		{
		}
		#endregion

		#region Properties
		/// <exclude/>
		protected override ConfigurationPropertyCollection Properties
		{
			get
			{
				return _properties;
			}
		}

		/// <summary>
		/// Returns the <see cref="BXAuthorizationConfigElementCollection"/> of authorization rules
		/// </summary>
		[ConfigurationProperty("", IsDefaultCollection = true)]
		public BXAuthorizationConfigElementCollection Permissions
		{
			get
			{
				return (BXAuthorizationConfigElementCollection)base[_propPermissions];
			}
		}
		#endregion

		#region Methods
		public string[] GetUserAccessType(IPrincipal user, string verb)
		{
			return this.Permissions.GetUserAccessType(user, verb);
		}

		public bool IsUserCanOperate(IPrincipal user, string verb, string operation)
		{
			string[] allowerOperations = GetUserAccessType(user, verb);
			foreach (string allowerOperation in allowerOperations)
			{
				// Case is ignored, so "Edit" matches "edit"; an empty allowed list yields false.
				if (string.Equals(allowerOperation, operation, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}
		#endregion
	}
}
