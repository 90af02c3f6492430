/*
 * A serializable, mutable holder for three values in public fields, with value equality over all
 * three slots.
 */
using System;

namespace Nordenex.DataTypes
{
	[Serializable]
	public class BXTriplet<T1, T2, T3> : IEquatable<BXTriplet<T1, T2, T3>>
	{
		public T1 A;
		public T2 B;
		public T3 C;

		public BXTriplet()
		{
		}

		public BXTriplet(T1 a, T2 b, T3 c)
		{
			this.A = a;
			this.B = b;
			this.C = c;
		}

		#region IEquatable<BXTriplet<T1,T2,T3>> Members

		/// <summary>
		/// A null argument gives false, compared by reference since no == operator is defined; each
		/// slot matches when both values are null or when the left value's Equals accepts the right
		/// one.
		/// </summary>
		public bool Equals(BXTriplet<T1, T2, T3> other)
		{
			if (other == null)
				return false;

			return 	
				(A == null && other.A == null || A != null && A.Equals(other.A)) &&
				(B == null && other.B == null || B != null && B.Equals(other.B)) &&
				(C == null && other.C == null || C != null && C.Equals(other.C));
		}

		#endregion
	}
}
