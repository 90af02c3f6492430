using System;

namespace Nordenex
{
	/// <summary>
	/// Implements a string comparison operation that uses <see cref="Nordenex.BXUri.Equals"/> method to compare uri strings.
	/// </summary>
	public class BXUriComparer : StringComparer
	{
		/// <summary>
		/// Null sorts before any non-null string; strings that BXUri.Equals treats as the same
		/// compare as 0, and all others fall back to ordinal order.
		/// </summary>
		public override int Compare(string x, string y)
		{
			if (Object.ReferenceEquals(x, y))
				return 0;
			if (x == null)
				return -1;
			if (y == null)
				return 1;

			if (BXUri.Equals(x, y))
				return 0;
			
			return string.CompareOrdinal(x, y);
		}
		public override bool Equals(object obj)
		{
			if ((obj as BXUriComparer) != null)
				return true;
			return false;
		}
		public override bool Equals(string x, string y)
		{
			if (Object.ReferenceEquals(x, y))
				return true;
			if (x == null || y == null)
				return false;

			return BXUri.Equals(x, y);
		}
		public override int GetHashCode()
		{
			int hash = "BXUriComparer".GetHashCode();
			return ~hash;
		}
		public override int GetHashCode(string obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			// The host and path with Default.aspx appended, ignoring case, as BXUri.GetHashCode
			// hashes them, so uris that BXUri.Equals treats as the same share a bucket.
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(
				BXUri.AppendString(BXUri.TrimEnd(BXUri.GetHostAndPath(obj)), '/' + BXUri.DefaultPage));
		}
	}
}
