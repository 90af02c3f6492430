using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// A condition of an entity query.
	/// </summary>
	public interface IBXEntityQueryCriterion
	{
		/// <summary>
		/// Returns the condition's SQL and adds the parameters it uses to parameterCol.
		/// </summary>
		string GenerateSql(SqlParameterCollection parameterCol);
	}
}
