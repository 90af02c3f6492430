using System.Collections.Generic;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>A column of a result: its name and the SQL Server type the client gets.</summary>
	public sealed class ResultColumn
	{
		public string Name;
		public SqlType Type;

		public ResultColumn(string name, SqlType type)
		{
			Name = name ?? "";
			Type = type ?? SqlType.Unknown;
		}
	}

	/// <summary>A whole result set, rows already converted to the CLR values of the column types.</summary>
	public sealed class ResultSet
	{
		public readonly List<ResultColumn> Columns = new List<ResultColumn>();
		public readonly List<object[]> Rows = new List<object[]>();
	}
}
