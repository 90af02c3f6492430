using System;
using System.Collections.Generic;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// Compares string keys without case, by the invariant culture.
	/// </summary>
	[Serializable]
	public class BXInvariantComparer : IEqualityComparer<string>
	{
		public bool Equals(string x, string y)
		{
			return StringComparer.InvariantCultureIgnoreCase.Equals(x, y);
		}

		public int GetHashCode(string obj)
		{
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
		}
	}
}
