/*
 * A serializable, mutable holder for four values in public fields A to D, set by assignment.
 */
using System;

namespace Nordenex.DataTypes
{
	[Serializable]
	public class BXQuad<T1, T2, T3, T4>
	{
		public T1 A;
		public T2 B;
		public T3 C;
		public T4 D;

		public BXQuad()
		{
		}

		public BXQuad(T1 a, T2 b, T3 c, T4 d)
		{
			this.A = a;
			this.B = b;
			this.C = c;
			this.D = d;
		}
	}
}
