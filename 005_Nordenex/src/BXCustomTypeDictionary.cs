using System.Collections.Generic;

namespace Nordenex
{
	/// <summary>
	/// The custom types by type name. Filled once and not changed, so it enumerates in the order
	/// the types were added.
	/// </summary>
	public class BXCustomTypeDictionary : Dictionary<string, BXCustomType>
	{
	}
}
