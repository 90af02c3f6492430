/*
 * Builds JavaScript source text from .NET values: dictionaries become object literals and
 * enumerables become array literals, with strings single-quoted and escaped by Encode. BuildJSON
 * and BuildJSArray call each other for nested values. The other helpers escape text for JavaScript
 * strings and build small script fragments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Components;
using System.Collections;

namespace Nordenex.Services.Js
{
	public static class BXJSUtility
	{
		/// <summary>
		/// Keys are always quoted strings. The type tests run in order, so Int32 and Boolean values
		/// are written bare, strings are quoted before the IEnumerable test can catch them, and
		/// other types such as double are quoted through ToString. Example: a=1, b=true, c=x gives
		/// {'a':1, 'b':true, 'c':'x'}.
		/// </summary>
		public static string BuildJSON(IDictionary source)
		{
			if (source == null)
				return "{}";
			List<string> parameters = new List<string>();
			System.Collections.IDictionaryEnumerator e = source.GetEnumerator();
			while (e.MoveNext())
			{
				string key = "'" + BXJSUtility.Encode(e.Key.ToString()) + "'";
				string value;
				if (e.Value == null)
					value = "null";
				else if (e.Value is Int32)
				{
					value = e.Value.ToString();
				}
				else if (e.Value is Boolean)
				{
					value = (bool) e.Value ? "true" : "false";
				}
				else if (e.Value is String)
					value = "'" + BXJSUtility.Encode((string)e.Value) + "'";
				else if (e.Value is IDictionary)
				{
					value = BXJSUtility.BuildJSON((IDictionary)e.Value);
				}
				else if (e.Value is Enum)
				{
					// Unboxing to int works only for enums whose underlying type is int.
					value = ((int)e.Value).ToString();
				}
				else if (e.Value is Control)
				{
					// A control becomes a lookup expression rather than data, so the output is
					// meant to run as script, not to be read as strict JSON.
					value = string.Format("document.getElementById('{0}')", BXJSUtility.Encode(((Control)e.Value).ClientID));
				}
				else if (e.Value is IEnumerable)
				{
					value = BXJSUtility.BuildJSArray((IEnumerable) e.Value);
				}
				else value = "'" + BXJSUtility.Encode(e.Value.ToString()) + "'";

					parameters.Add(key + ":" + value);
			}
			return "{" + string.Join(", ", parameters.ToArray()) + "}";
		}

		/// <summary>
		/// Uses the same per-item rules as BuildJSON; a null source gives [] and null items give
		/// null.
		/// </summary>
		public static string BuildJSArray(IEnumerable source)
		{
			if (source == null)
				return "[]";
			List<string> parameters = new List<string>();
			foreach (object o in source)
			{
				if(o == null)
					parameters.Add("null");
				else if(o is Int32)
				{
					parameters.Add(o.ToString());
				}
				else if(o is Boolean)
				{
					parameters.Add((bool) o ? "true" : "false");
				}
				else if(o is String)
					parameters.Add("'" + BXJSUtility.Encode((string)o) + "'");
				else if(o is IDictionary)
				{
					parameters.Add(BXJSUtility.BuildJSON((IDictionary)o));
				}
				else if(o is Enum)
				{
					parameters.Add(((int)o).ToString());
				}
				else if (o is Control)
				{
					parameters.Add(string.Format("document.getElementById('{0}')", BXJSUtility.Encode(((Control) o).ClientID)));
				}
				else if (o is IEnumerable)
				{
					parameters.Add(BuildJSArray((IEnumerable) o));
				}
				else parameters.Add("'" + BXJSUtility.Encode(o.ToString()) + "'");

			}
			return "[" + string.Join(", ", parameters.ToArray()) + "]";
		}


		/// <summary>
		/// Функция shortcut'a кодировки строки в соответствии с правилами APIv1
		/// </summary>
		/// <param name="str">входящая строка</param>
		/// <returns>исходящая строка</returns>
		public static string Encode(string str)
		{
			if (str == null)
			{
				return null;
			}

			// Angle brackets become hex escapes, so the result has no literal < or > inside an
			// inline script. Example: a'b<c becomes a\'b\x3Cc.
			string charsToEscape = "\t\n\r\"'\\<>";
			int num = 0;
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < str.Length; ++i)
			{
				// search for characters that can't be included "as is" into an extended ASCII
				// string literal and replace them with special escape sequences.
				if (charsToEscape.IndexOf(str[i]) != -1)
				{
					string special;
					switch (str[i])
					{ // do that before replacing basic entities with &..;
						case '<':
							special = "\\x3C";		// HTML escape
							break;
						case '>':
							special = "\\x3E";		// HTML escape
							break;
						case '\t':
							special = "\\t";		// Horizontal Tabulation U+0009
							break;
						case '\n':
							special = "\\n";		// Line Feed U+000A
							break;
						case '\r':
							special = "\\r";		// Carriage Return U+000D
							break;
						default:
							special = ("\\" + str[i]);	// escape character behind slash so it's treated as is
							break;
					}
					// num marks the start of the current unescaped run; each escape copies the run
					// before it, and the remaining tail is appended after the loop.
					stringBuilder.Append(str.Substring(num, i - num));
					stringBuilder.Append(special);
					num = i + 1;
				}
			}
			stringBuilder.Append(str.Substring(num));
			return stringBuilder.ToString();
		}

		public static string JSHEncode(string str)
		{
			// HTML-encodes first, for text that a script will write into markup, then escapes the
			// result for a JavaScript string literal.
			return Encode(HttpUtility.HtmlEncode(str));
		}

		/// <summary>
		/// Null and empty values come back unchanged.
		/// </summary>
		public static string EnsureEndWithSemiColon(string value)
		{
			if (value != null)
			{
				int length = value.Length;
				if ((length > 0) && (value[length - 1] != ';'))
				{
					return value + ";";
				}
			}
			return value;
		}

		public static string ValidateVarScript(string var)
		{
			// var is inserted as is and must be a script expression; the fragment returns false
			// from the enclosing function when it is undefined.
			return " if (typeof(" + var + ") == 'undefined') return false;";
		}
	}
}
