using System.Collections.Generic;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// The catalog view the project's scripts read (sysobjects: user tables and procedures), computed from SQLite's
	/// own schema.
	/// </summary>
	public static class SystemViews
	{
		/// <summary>Name, id and type of each user table ('U') and procedure ('P').</summary>
		public const string Objects =
			"SELECT name, rowid AS id, 'U' AS xtype FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_tsql%' ESCAPE '\\' " +
			"UNION ALL SELECT name, rowid + 2000000, 'P' FROM __tsql_procs";

		/// <summary>The SQLite query standing for a system view, or null when the name is a user table.</summary>
		public static string Translate(string schema, string name)
		{
			switch (((schema ?? "dbo") + "." + name).ToLowerInvariant())
			{
				case "dbo.sysobjects": case "sys.sysobjects":
					return "SELECT name, id, xtype, xtype AS type, 0 AS uid FROM (" + Objects + ")";
				default:
					return null;
			}
		}

		public static List<ResultColumn> Columns(string schema, string name)
		{
			SqlType c2 = new SqlType(SqlKind.Char, 2);
			return new List<ResultColumn> { new ResultColumn("name", new SqlType(SqlKind.NVarChar, 128)), new ResultColumn("id", SqlType.Int), new ResultColumn("xtype", c2), new ResultColumn("type", c2), new ResultColumn("uid", SqlType.SmallInt) };
		}
	}
}
