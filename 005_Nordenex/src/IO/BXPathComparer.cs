using System;
using System.Collections;

namespace Nordenex.IO
{
	/// <summary>
	/// Обеспечивает сравнение путей, представленных объектами типа <see cref="String"/>, через статичный экземпляр <see cref="Instance"/>.
	/// Любое из сравнений игнорирует регистр символов строк при сравнении.
	/// Сравнение осуществляется по различным частям пути - раскладываем строку на части, используя разделители - \\ и /, и сравниваем
	/// каждую часть строки с соответствующей частью второй строки.
	/// </summary>
	public class BXPathComparer : StringComparer
	{
		/// <summary>
		/// Both '\' and '/' split a path, so "a\b" and "a/b" yield the same parts.
		/// </summary>
		private static readonly char[] separators = new char[] { BXPath.DirectorySeparatorChar, BXPath.AltDirectorySeparatorChar};

		public BXPathComparer()
		{
		}

		/// <summary>
		/// The comparer holds no state, so any instance created by concurrent first calls behaves
		/// the same.
		/// </summary>
		private static BXPathComparer _Instance;
		public static BXPathComparer Instance
		{
			get
			{
				if (_Instance == null)
					_Instance = new BXPathComparer();
				return _Instance;
			}
		}

		#region StringComparer members
		/// <summary>
		/// Performs a case-insensitive comparison of two paths, part by part.
		/// </summary>
		/// <param name="x">The first string to compare.</param>
		/// <param name="y">The second string to compare.</param>
		/// <returns></returns>
		public override int Compare(string x, string y)
		{
			// Also covers two nulls, which compare as equal.
			if (Object.ReferenceEquals(x, y))
				return 0;

			//Строка, представляющая null считается меньшей, чем любая другая строка
			if (x == null)
				return -1;
			if (y == null)
				return 1;

			//Нормализуем пути
			x = BXPath.NormalizePath(x).ToLowerInvariant();
			// Both sides go through the same normalisation and lowercasing before splitting, so
			// only the path parts are compared.
			y = BXPath.NormalizePath(y).ToLowerInvariant();

			//Разбиваем строки, разделяя по разделителям путей
			string[] xTokens = x.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			string[] yTokens = y.Split(separators, StringSplitOptions.RemoveEmptyEntries);

			// Empty parts are dropped, so "/" has no parts at all.
			int limit = Math.Min(xTokens.Length, yTokens.Length);
			//Если длина одной из строк 0, например, из-за короткого пути - "/"
			if (limit == 0)
			{
				int length = xTokens.Length;
				// Example: "/" against "/a" is 0 parts against 1, giving -1.
				return length.CompareTo(yTokens.Length);
			}

			for (int i = 0; i < limit; i++)
			{
				//Части пути сравниваются без учета регистра
				int result = String.Compare(xTokens[i], yTokens[i], true);
				if (result != 0)
					return result;
			}
			// All shared parts match, so the shorter path sorts first: "a/b" comes before "a/b/c".
			return xTokens.Length.CompareTo(yTokens.Length);
		}
		#endregion

		/// <summary>
		/// Returns true for equal paths as well. A parent with no parts, such as "/", contains
		/// every child.
		/// </summary>
		public static bool IsSubDir(string parent, string child)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (child == null)
				throw new ArgumentNullException("child");

			if (Object.ReferenceEquals(parent, child))
				return true;

			//Нормализуем пути для однообразного сравнения
			parent = BXPath.NormalizePath(parent).ToLowerInvariant();
			child = BXPath.NormalizePath(child).ToLowerInvariant();

			string[] parentTokens = parent.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			string[] childTokens = child.Split(separators, StringSplitOptions.RemoveEmptyEntries);

			int limit = Math.Min(parentTokens.Length, childTokens.Length);
			for (int i = 0; i < limit; i++)
			{
				int result = String.Compare(parentTokens[i], childTokens[i], StringComparison.InvariantCultureIgnoreCase);
				if (result != 0)
					return false;
			}
			return parentTokens.Length <= childTokens.Length;
		}

		#region IEqualityComparer<string>, IEqualityComparer members
		/// <summary>
		/// Unlike Compare, null arguments are rejected here.
		/// </summary>
		public override bool Equals(string x, string y)
		{
			if (x == null)
				throw new ArgumentNullException("x");
			if (y == null)
				throw new ArgumentNullException("y");

			return this.Compare(x, y) == 0;
		}

		/// <summary>
		/// Uses the same normalisation and split as Compare, so paths that differ only in
		/// separators or case get the same hash.
		/// </summary>
		public override int GetHashCode(string obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			obj = BXPath.NormalizePath(obj).ToLowerInvariant();
			string[] tokens = obj.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			int hash = 0;
			foreach (string token in tokens)
				hash ^= token.GetHashCode();
			return hash;
		}
		#endregion
	}
}
