/*
 * A serializable integer range given by a start and a length, with an intersection operator.
 */
using System;

namespace Nordenex.DataTypes
{
	[Serializable]
	public class BXSegment
	{
		public int Start;
		public int Length;
			
		public BXSegment()
		{
		}

		public BXSegment(int start, int length)
		{
			this.Start = start;
			this.Length = length;
		}

		/// <summary>
		/// Intersects two half-open ranges: (2,5) and (4,10) give start 4 and end min(7,14)=7, so
		/// (4,3); ranges that only touch or do not overlap give null.
		/// </summary>
		public static BXSegment operator * (BXSegment a, BXSegment b)
		{
			int start = Math.Max(a.Start, b.Start);
			int end = Math.Min(a.Start + a.Length, b.Start + b.Length);
			int length = end - start;
			
			if (length > 0)
				return new BXSegment(start, length);
			else
				return null;
		}
	}    		
}
