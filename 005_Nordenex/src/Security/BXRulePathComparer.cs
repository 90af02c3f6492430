/*
 * Orders strings by length first, so a shorter path always sorts before a longer one. Strings of
 * equal length compare case-insensitively through their lowercased forms, and null sorts before
 * any string.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security.Policy;
using Nordenex.Services;

namespace Nordenex.Security 
{
	internal class BXRulePathComparer: IComparer<string>
	{
		public int Compare(string x, string y)
		{
			// Обработка null-ов
			if (Object.ReferenceEquals(x, y))
			{
				return 0;
			}
			if (null == x)
			{
				return -1;
			}
			if (null == y)
			{
				return 1;
			}
			
			// Нормальный случай (инвариантная культура)
			if (x.Length == y.Length)
			{
				if (x.Equals(y, StringComparison.InvariantCultureIgnoreCase))
				{
					return 0;
				}
				return x.ToLowerInvariant().CompareTo(y.ToLowerInvariant());
			}
			// For example, "zz" sorts before "aaa" because only the lengths 2 and 3 are compared.
			if (x.Length > y.Length)
			{
				return 1;
			}
			return -1;
		}
	}
}
