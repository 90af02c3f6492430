/*
 * A serializable, mutable pair with public fields; the copy constructor assigns both of the
 * source's fields.
 */
using System;

namespace Nordenex.DataTypes
{
	[Serializable]
	public class BXPair<T1, T2>
	{
		public T1 A;
		public T2 B;

		public BXPair()
		{
		}

		public BXPair(T1 a, T2 b)
		{
			this.A = a;
			this.B = b;
		}

		public BXPair(BXPair<T1, T2> source) : this(source.A, source.B)
		{
		}
	}
}
