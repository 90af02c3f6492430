/*
 * Declares one update call that takes key, new-value and old-value dictionaries and returns an
 * int.
 */
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.UI
{
	public interface IUpdateProvider
	{
		int Update(IDictionary keys, IDictionary values, IDictionary oldValues);
	}
}
