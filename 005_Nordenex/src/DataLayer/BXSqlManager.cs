/*
 * Hands out connections built from one process-wide connection string. That string is the
 * configured "BXConnectionString" unless overridden, with MultipleActiveResultSets switched on.
 * The derived string is cached in a static field until the override changes.
 */
namespace Nordenex.DataLayer
{
	using System.Web;
	using System.Web.UI.HtmlControls;
	using System.Web.Configuration;
	using System.Web.UI.WebControls.WebParts;
	using System.Web.UI;
	using System.Web.Security;
	using System.Data.SqlClient;

	public class BXSqlManager
	{
		#region Fields

		private static string originalConnectionString;
		private static string defaultConnectionString;

		#endregion

		#region Properties

		public static string OriginalConnectionString
		{
			// With no override, the configuration entry is read on every access.
			get { return originalConnectionString ?? WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString; }
			set
			{
				originalConnectionString = value;
				// Clears the cached string so the next DefaultConnectionString read rebuilds it
				// from the new value.
				defaultConnectionString = null;
			}
		}

		public static string DefaultConnectionString
		{
			get
			{
				if (defaultConnectionString == null)
				{
					// Parses the original string, sets the MultipleActiveResultSets keyword to
					// true, and renders the result back as a connection string.
					defaultConnectionString = new SqlConnectionStringBuilder(OriginalConnectionString) { MultipleActiveResultSets = true }.ToString();
				}
				return defaultConnectionString;
			}
		}

		#endregion

		#region Methods

		public static BXSqlConnection GetConnection()
		{
			return new BXSqlConnection(DefaultConnectionString);
		}

		#endregion
	}
}
