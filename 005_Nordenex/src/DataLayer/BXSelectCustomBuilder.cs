using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Builds select list entries for some items of a select itself: the result maps an item (or
	/// otherAssignmentTag, for entries of no item) to select expressions and their parameters.
	/// </summary>
	public delegate void BXSelectCustomBuilder(BXSelect select, object[] items, out IDictionary<object, IDictionary<string, SqlParameter[]>> result, object otherAssignmentTag);
}
