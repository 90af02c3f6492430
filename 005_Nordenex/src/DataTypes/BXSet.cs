using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordenex.DataTypes
{
	public static class BXSet
	{
		/// <summary>
		/// Merges two sets (unique values from each)
		/// </summary>
		public static T[] Union<T>(T[] a, T[] b)
		{
			// A List with Contains makes these methods O(n·m). Duplicates are removed, and
			// first-seen order is kept: a first, then b.
			List<T> sParams = new List<T>();

			if (a == null) { throw new ArgumentNullException("a"); }
			if (b == null) { throw new ArgumentNullException("b"); }

			for (int i = 0; i < a.Length; i++)
			{
				if (!sParams.Contains(a[i]))
				{
					sParams.Add(a[i]);
				}
			}

			for (int i = 0; i < b.Length; i++)
			{
				if (!sParams.Contains(b[i]))
				{
					sParams.Add(b[i]);
				}
			}

			return sParams.ToArray();
		}

		/// <summary>
		/// Returns al lelements of a that are not in b
		/// </summary>
		public static T[] Difference<T>(T[] a, T[] b)
		{
			List<T> sParams = new List<T>();

			if (a == null) { throw new ArgumentNullException("a"); }
			if (b == null) { throw new ArgumentNullException("b"); }

			for (int i = 0; i < a.Length; i++)
			{
				if (!sParams.Contains(a[i]))
				{
					sParams.Add(a[i]);
				}
			}

			for (int i = 0; i < b.Length; i++)
			{
				// List.Remove drops only the first match. That is enough here because sParams has
				// already been made distinct.
				sParams.Remove(b[i]);
			}

			return sParams.ToArray();
		}

		/// <summary>
		/// Returns whether or not one set contains another set. Relies heavily on IEquatable;
		/// requires distinct return types for each alias to work properly
		/// </summary>
		public static bool Contains<T>(T[] a, T[] b)
		{
			List<T> sParams = new List<T>();

			if (a == null) { throw new ArgumentNullException("a"); }
			if (b == null) { throw new ArgumentNullException("b"); }

			for (int i = 0; i < a.Length; i++)
			{
				if (!sParams.Contains(a[i]))
				{
					sParams.Add(a[i]);
				}
			}

			// True when every element of b occurs in a. An empty b always returns true.
			for (int i = 0; i < b.Length; i++)
			{
				if (!sParams.Contains(b[i]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns whether or not the set contains the given element. Relies heavily on IEquatable;
		/// requires distinct return types for each alias to work properly
		/// </summary>
		public static bool Contains<T>(T[] a, T b)
		{
			if (a == null) { throw new ArgumentNullException("a"); }
			// A null element is never contained. A null item inside a, however, throws at Equals.
			if (b == null) { return false; }

			for (int i = 0; i < a.Length; i++)
			{
				if (a[i].Equals(b))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns whether or not set a if equivalent to set b. Relies heavily on IEquatable;
		/// requires distinct return types for each alias to work properly
		/// </summary>
		public static bool Equals<T>(T[] a, T[] b)
		{
			if (a == null) { throw new ArgumentNullException("a"); }
			if (b == null) { throw new ArgumentNullException("b"); }

			// This is set equality, ignoring order and duplicates: {1,1,2} equals {2,1}.
			return Contains(a, b) && Contains(b, a);
		}
	}
}
