/*
 * Supplies the BXConnectionString entry from web configuration, plus a copy of it with Multiple
 * Active Result Sets turned on.
 */
using System;
using System.Data.SqlClient;
using System.Web.Configuration;

namespace Nordenex.Services
{
	[Obsolete("use class BXSqlConnection")]
	public static class BXServices
	{
		public static string OriginalConnectionString
		{
			get
			{
				return WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString;
			}
		}

        public static string ConnectionString
        {
            get
            {
                // The builder re-parses the stored string, so the other settings are kept.
                return new SqlConnectionStringBuilder(OriginalConnectionString) { MultipleActiveResultSets = true }.ToString();
            }
        }

	}
}
