using System;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>Condition of the old filter API: its WHERE text and its parameters.</summary>
	[Obsolete("Use interface IBXFilterItem")]
	public interface IBXSqlFilter
	{
		/// <summary>String of this filter used in WHERE statement of SQL SELECT query.</summary>
		string FilterString { get; }

		/// <summary>Parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		SqlParameter[] FilterParameter { get; }
	}
}
