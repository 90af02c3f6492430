using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Parts of a query a scheme field may be used in.
	/// </summary>
	[Flags]
	public enum BXSchemeFieldUsing
	{
		None = 0,
		UsableInSelect = 1,
		UsableInWhere = 2,
		UsableInOrderBy = 4
	}
}
