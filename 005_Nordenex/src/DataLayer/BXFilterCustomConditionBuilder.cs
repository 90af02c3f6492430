using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Turns the keyed custom conditions of a filter (the key names the joined tables) into one
	/// SQL condition.
	/// </summary>
	public delegate string BXFilterCustomConditionBuilder(IBXFilter filter, IDictionary<string, string> conditionsByKey);
}
