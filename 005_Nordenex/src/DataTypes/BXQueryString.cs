using System;
using System.Collections.Generic;
using System.Web;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// Class represents query string options used in HTML-representations like page URIs.
	/// </summary>
	public class BXQueryString : BXParamsBag<string>
	{
		/// <summary>
		/// Maintains list of keys that should be excluded from encoding.
		/// </summary>
		/// <remarks>
		/// This list is maintained as pre-sorted in order to implement binary search. Required for speed.
		/// </remarks>
		List<string> keysToNotEncode = new List<string>();

		/// <summary>
		/// Constructs new query string instance initializing it with specified initial parameters.
		/// </summary>
		/// <param name="queryString">
		/// Initial parameters string in the following format: 
		/// <c>[?]key=value[&key2=value2]</c>.
		/// Prefixing question mark (<c>?</c>) is allowed but optional.
		/// Leading and trailing whitespaces will be removed automatically.
		/// </param>
		public BXQueryString(string queryString)
		{
			// This runs after the base constructor, so parsing already uses the case-insensitive
			// comparer.
			FillFromString(queryString);
		}

		/// <summary>
		/// Fetches parameters from specified initial parameters string in the following format: 
		/// <c>[?]key=value[&key2=value2]</c>.
		/// </summary>
		/// <param name="s">
		/// Initial parameters string in the following format: 
		/// <c>[?]key=value[&key2=value2]</c>.
		/// Prefixing question mark (<c>?</c>) is allowed but optional.
		/// Leading and trailing whitespaces will be removed automatically.
		/// </param>
		internal void FillFromString(string s)
		{
			// Only leading spaces, tabs and '?' are removed; the end of the string is kept as is.
			if (s != null)
				s = s.TrimStart(' ', '\t', '?');

			// temp variables
			int length = (s != null) ? s.Length : 0;
			int i = 0;

			while (i < length)
			{
				// Find next & while noting first = on the way (and if there are more)
				int si = i;
				// ti holds the first '=' in the pair, so "a=b=c" gives key "a" and value "b=c".
				int ti = -1;

				while (i < length)
				{
					char ch = s[i];
					if (ch == '=')
					{
						if (ti < 0)
							ti = i;
					}
					else if (ch == '&')
					{
						break;
					}
					i++;
				}

				// Extract the name / value pair
				string key = null;
				string value = null;

				// A piece with no '=', such as "flag" in "flag&x=1", has no key and is dropped.
				if (ti >= 0)
				{
					key = s.Substring(si, ti - si);
					value = s.Substring(ti + 1, i - ti - 1);
				}
				else
				{
					value = s.Substring(si, i - si);
				}

				// Empty keys, as in "=v" or from "&&", are skipped.
				if (!String.IsNullOrEmpty(key))
				{
					// A repeated key, matched after decoding and ignoring case, has its values
					// joined with commas: "a=1&A=2" stores "a" as "1,2".
					if (ContainsKey(HttpUtility.UrlDecode(key)))
					{
						this[HttpUtility.UrlDecode(key)] = this[HttpUtility.UrlDecode(key)] + "," + HttpUtility.UrlDecode(value);
					}
					else
					{
						this.Add(HttpUtility.UrlDecode(key), HttpUtility.UrlDecode(value));
					}
				}

				// Skips the '&' that ended this pair.
				i++;
			}
		}

		/// <summary>
		/// Builds "?k1=v1&amp;k2=v2"; keys are written as they are and only values are URL-encoded,
		/// except those marked by SetEncode.
		/// </summary>
		public override string ToString()
		{
			if (this.Count == 0)
				return string.Empty;

            List<string> parameterTexts = new List<string>();
			foreach (KeyValuePair<string, string> pair in this)
				parameterTexts.Add(
					string.Format("{0}={1}", pair.Key,
					              !(keysToNotEncode.BinarySearch(pair.Key) >= 0) ? HttpUtility.UrlEncode(pair.Value) : pair.Value));

			return "?" + string.Join("&", parameterTexts.ToArray());
		}

		/// <summary>
		/// Allow or disallows encoding of parameter value during string generation. By default all values are encoded.
		/// Use of this method with <paramref name="value"/> set to <c>false</c> 
		/// allows to mark parameter value as already encoded to 
		/// prevent double encoding and save CPU cycles.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetEncode(string key, bool value)
		{
			if (key == null) return;

			if (value)
			{
				// The list stays sorted only because every insert goes to the index BinarySearch
				// returns; adding any other way breaks the search.
				int index = keysToNotEncode.BinarySearch(key);
				if (index >= 0)
					keysToNotEncode.RemoveAt(index);
			}
			else
			{
				int index = keysToNotEncode.BinarySearch(key);
				if (index < 0)
					keysToNotEncode.Insert(~index, key);
			}
		}

		/// <summary>
		/// Removes specified parameter from specified query string.
		/// </summary>
		/// <param name="parameterName">Parameter name. Case insensitive.</param>
		/// <param name="queryString">Original query string.</param>
		/// <returns><paramref name="queryString"/> value with removed parameter value.</returns>
		public static string RemoveParameter(string parameterName, string queryString)
		{
			if (String.IsNullOrEmpty(parameterName)) throw new ArgumentException("Is not defined!", "parameterName");
			if (String.IsNullOrEmpty(queryString)) throw new ArgumentException("Is not defined!", "queryString");
			string result = queryString;
			// The search is for "name=" ignoring case, only where a parameter starts (at the beginning,
			// after '?' or after '&'), so a longer name such as "xname=" does not match.
			string parameterString = parameterName + "=";

			int parameterStartIndex = -1;

			// The loop repeats until no match is left, so every occurrence is removed.
			while (!string.IsNullOrEmpty(result) && (parameterStartIndex = FindParameter(result, parameterString)) >= 0)
			{

				// if not parameter is not last
				if (result.Length > parameterStartIndex + parameterString.Length)
				{
					int parameterEndIndex = result.IndexOf("&", (parameterStartIndex + parameterString.Length));
					if (parameterEndIndex >= 0)
					{
						// The +1 also removes the '&' after the value: removing "b" from
						// "a=1&b=2&c=3" gives "a=1&c=3".
						int parameterToRemoveLength = parameterEndIndex - parameterStartIndex + 1;
						result = result.Remove(parameterStartIndex, parameterToRemoveLength);
					}
					else
					{
						// With no '&' after it, the parameter is the last one and is cut up to the
						// end.
						result = result.Remove(parameterStartIndex);
					}
				}
				else
				{
					result = result.Remove(parameterStartIndex);
				}
				// if remaining string starts with & remove it
				if (!string.IsNullOrEmpty(result) && result[0] == '&')
				{
					if (result.Length > 1)
						result = result.Substring(1);
					else result = string.Empty;
				}

				// if ends with & remove it
				if (!string.IsNullOrEmpty(result) && result[result.Length - 1] == '&')
				{
					if (result.Length > 1)
						result = result.Remove(result.Length - 1);
					else result = string.Empty;
				}
			}

			return result;
		}

		private static int FindParameter(string s, string parameterString)
		{
			int index = s.IndexOf(parameterString, 0, StringComparison.InvariantCultureIgnoreCase);
			while (index > 0 && s[index - 1] != '&' && s[index - 1] != '?')
				index = s.IndexOf(parameterString, index + 1, StringComparison.InvariantCultureIgnoreCase);
			return index;
		}
	}
}
