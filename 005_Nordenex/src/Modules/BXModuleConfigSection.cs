/*
 * Exposes the module configuration elements written directly inside this section, with no wrapping
 * element, as one default collection.
 */
using System.Configuration;
using System.Security.Permissions;
using System.Web;

namespace Nordenex.Modules
{
	public class BXModuleConfigSection : ConfigurationSection
	{
		#region Constructors

		public BXModuleConfigSection()
		{
		}
		#endregion

		#region Properties

		[ConfigurationProperty("", IsDefaultCollection = true)]
		public BXModuleConfigElementCollection Modules
		{
			get
			{
				// The empty key matches the default-collection property declared above.
				return (BXModuleConfigElementCollection)this[""];
			}
		}
		#endregion
	}
}
