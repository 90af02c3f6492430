using System.Collections.Generic;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// A few catalog views that schema scripts probe (sysobjects, sys.objects/tables/procedures/columns,
	/// INFORMATION_SCHEMA.TABLES/COLUMNS/ROUTINES), computed from SQLite's own schema.
	/// </summary>
	public static class SystemViews
	{
		private const string Objects =
			"SELECT name, rowid AS id, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS xtype FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_tsql%' ESCAPE '\\' " +
			"UNION ALL SELECT name, rowid + 2000000, 'P' FROM __tsql_procs";

		/// <summary>The SQLite query standing for a system view, or null when the name is a user table.</summary>
		public static string Translate(string schema, string name)
		{
			string key = ((schema ?? "dbo") + "." + name).ToLowerInvariant();
			switch (key)
			{
				case "dbo.sysobjects": case "sys.sysobjects":
					return "SELECT name, id, xtype, xtype AS type, 0 AS uid FROM (" + Objects + ")";
				case "sys.objects":
					return "SELECT name, id AS object_id, xtype AS type, 1 AS schema_id FROM (" + Objects + ")";
				case "sys.tables":
					return "SELECT name, id AS object_id, 1 AS schema_id FROM (" + Objects + ") WHERE xtype = 'U'";
				case "sys.procedures":
					return "SELECT name, id AS object_id, 1 AS schema_id FROM (" + Objects + ") WHERE xtype = 'P'";
				case "sys.columns": case "dbo.syscolumns":
					return "SELECT m.rowid AS object_id, m.rowid AS id, p.name AS name, p.cid + 1 AS column_id FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
				case "information_schema.tables":
					return "SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE xtype WHEN 'V' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM (" + Objects + ") WHERE xtype <> 'P'";
				case "information_schema.columns":
					return "SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, CASE WHEN p.type = 'INTEGER' THEN 'int' WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE lower(p.type) END AS DATA_TYPE, "
						+ "CASE p.\"notnull\" WHEN 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE '\\_\\_tsql%' ESCAPE '\\'";
				case "information_schema.routines":
					return "SELECT 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE FROM __tsql_procs";
				default:
					return null;
			}
		}

		public static List<ResultColumn> Columns(string schema, string name)
		{
			SqlType n = new SqlType(SqlKind.NVarChar, 128);
			SqlType c2 = new SqlType(SqlKind.Char, 2);
			switch (((schema ?? "dbo") + "." + name).ToLowerInvariant())
			{
				case "dbo.sysobjects": case "sys.sysobjects":
					return new List<ResultColumn> { new ResultColumn("name", n), new ResultColumn("id", SqlType.Int), new ResultColumn("xtype", c2), new ResultColumn("type", c2), new ResultColumn("uid", SqlType.SmallInt) };
				case "sys.objects":
					return new List<ResultColumn> { new ResultColumn("name", n), new ResultColumn("object_id", SqlType.Int), new ResultColumn("type", c2), new ResultColumn("schema_id", SqlType.Int) };
				case "sys.tables": case "sys.procedures":
					return new List<ResultColumn> { new ResultColumn("name", n), new ResultColumn("object_id", SqlType.Int), new ResultColumn("schema_id", SqlType.Int) };
				case "sys.columns": case "dbo.syscolumns":
					return new List<ResultColumn> { new ResultColumn("object_id", SqlType.Int), new ResultColumn("id", SqlType.Int), new ResultColumn("name", n), new ResultColumn("column_id", SqlType.Int) };
				case "information_schema.tables":
					return new List<ResultColumn> { new ResultColumn("TABLE_SCHEMA", n), new ResultColumn("TABLE_NAME", n), new ResultColumn("TABLE_TYPE", n) };
				case "information_schema.columns":
					return new List<ResultColumn> { new ResultColumn("TABLE_SCHEMA", n), new ResultColumn("TABLE_NAME", n), new ResultColumn("COLUMN_NAME", n), new ResultColumn("ORDINAL_POSITION", SqlType.Int), new ResultColumn("DATA_TYPE", n), new ResultColumn("IS_NULLABLE", n) };
				default:
					return new List<ResultColumn> { new ResultColumn("ROUTINE_SCHEMA", n), new ResultColumn("ROUTINE_NAME", n), new ResultColumn("ROUTINE_TYPE", n) };
			}
		}
	}
}
