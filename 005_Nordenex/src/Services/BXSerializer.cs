/*
 * Converts values to and from a text format in which each item is a type tag, a colon and a
 * payload ending in ';', such as i:5; or b:1;. Serialization maps the runtime type to a tag with
 * GetTypeStr. It writes arrays, lists, dictionaries and params bags recursively, as a count
 * followed by a braced body of items. Deserialization walks the string with one position that each
 * nested call advances past what it read, and uses GetStrType to rebuild typed containers from
 * their tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using Nordenex.DataTypes;

namespace Nordenex.Services
{
	/// <summary>
	/// Provides methods for dealing with BX serialized data.
	/// </summary>
	public class BXSerializer
	{
		private static readonly Type ParamsBagType = typeof(BXParamsBag<>);
		private static readonly Type ListType = typeof(List<>);

		#region Serialization Actions
		/// <summary>
		/// These tag letters are followed by an element type tag. The deserializer steps over them
		/// to find where a composite tag such as a:l:s ends.
		/// </summary>
		private const string Generics = "apl";

		/// <summary>
		/// Builds the tag recursively for element types, so int[] gives a:i and
		/// List&lt;string[]&gt; gives l:a:s. The params bag test comes before the IDictionary test,
		/// so a bag keeps its element tag. Only List&lt;T&gt; counts as a list. Any other type,
		/// including collections that are not dictionaries, becomes o, which SerializeInternal
		/// writes as null.
		/// </summary>
		private static string GetTypeStr(Type t)
		{
			if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(ParamsBagType))
				return "p:" + GetTypeStr(t.GetGenericArguments()[0]);

			if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(ListType))
				return "l:" + GetTypeStr(t.GetGenericArguments()[0]);

			if (t.Equals(typeof(string)))
				return "s";

			if (t.Equals(typeof(int)))
				return "i";

			if (t.Equals(typeof(long)))
				return "i64";

			if (t.Equals(typeof(bool)))
				return "b";

			// float shares the f tag, so it is read back as double.
			if (t.Equals(typeof(double)) || t.Equals(typeof(float)))
				return "f";

			if (t.Equals(typeof(DateTime)))
				return "t";

			if (t.IsArray)
				return "a:" + GetTypeStr(t.GetElementType());

			if (typeof(IDictionary).IsAssignableFrom(t))
				return "d";

			// other are being treated as objects
			return "o";
		}
		#endregion

		#region Deserialization actions

		/// <summary>
		/// Reverses GetTypeStr by the first character and recurses past the two-character prefix,
		/// so a:i becomes int[]. i64 is told apart from i by its prefix, d yields the IDictionary
		/// interface, and unknown tags give object.
		/// </summary>
		private static Type GetStrType(string c)
		{
			switch (c[0])
			{
				case 's':
					return typeof(string);
				case 'i':
					if (c.StartsWith("i64"))
						return typeof(long);
					return typeof(int);
				case 'b':
					return typeof(bool);
				case 'f':
					return typeof(double);
				case 'a':
					return GetStrType(c.Substring(2)).MakeArrayType();
				case 'p':
					return ParamsBagType.MakeGenericType(GetStrType(c.Substring(2)));
				case 'l':
					return ListType.MakeGenericType(GetStrType(c.Substring(2)));
				case 'd':
					return typeof(IDictionary);
				case 't':
					return typeof(DateTime);
			}
			return typeof(object);
		}
		#endregion

		/// <summary>
		/// Serializes given object. Must not be null.
		/// </summary>
		/// <param name="obj">An object to be serialized.</param>
		/// <returns>Serialized data.</returns>
		public static string Serialize(object obj)
		{
			return Serialize(obj, true);
		}

		/// <summary>
		/// Serializes given object. Must not be null.
		/// </summary>
		/// <param name="obj">An object to be serialized.</param>
		/// <param name="xmlSafe">Use <i>\n</i> instead of <i>\r\n</i>.</param>
		/// <returns>Serialized data.</returns>
		public static string Serialize(object obj, bool xmlSafe)
		{
			ArrayList hashes = new ArrayList();
			return SerializeInternal(obj, hashes, xmlSafe).ToString();
		}

		/// <summary>
		/// The hashes list records containers currently being written; a repeated hash code is written
		/// as "n;", which stops cycles but also nulls out a nested container that shares the hash
		/// code.
		/// </summary>
		private static StringBuilder SerializeInternal(object obj, ArrayList hashes, bool xmlSafe)
		{
			StringBuilder result = new StringBuilder();
			string typeStr = obj != null ? GetTypeStr(obj.GetType()) : "n";
			string tmpStr;
			switch (typeStr[0])
			{
				case 'n':

					return result.Append("n;");
				case 's':
					tmpStr = (string)obj;
					if (xmlSafe)
					{
						tmpStr = tmpStr.Replace("\r\n", "\n");
						tmpStr = tmpStr.Replace("\r", "\n");
					}
					// Backslashes are doubled before quotes get their escaping backslash, so the
					// quote escapes are not doubled again. The deserializer undoes both by taking
					// the character after any backslash literally.
					return result.Append("s:" + "\"" + tmpStr.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" + ";");

				case 'b':
					return result.Append("b:" + ((bool)obj ? "1" : "0") + ";");
				case 'i':
					if (typeStr == "i64")
						return result.Append("i64:" + obj.ToString() + ";");
					return result.Append("i:" + obj + ";");
				case 'f':
					// Invariant culture keeps '.' as the decimal separator, which matches the
					// invariant parse in DeserializeInternal.
					return result.Append("f:" + Convert.ToString(obj, CultureInfo.InvariantCulture) + ";");
				case 't':
					tmpStr = ((DateTime)obj).ToString(CultureInfo.InvariantCulture.DateTimeFormat);
					return result.Append("t:\"" + tmpStr + "\";");
				case 'a':
					if (hashes.Contains(obj.GetHashCode()))
						return result.Append("n;");

					hashes.Add(obj.GetHashCode());

					Array a = (Array)obj;
					// Writes the full tag, the element count and an opening brace, so new int[]
					// {1, 2} becomes a:i:2:{i:1;i:2;};.
					result.AppendFormat("{0}:{1}:{{", typeStr, a.Length);
					for (int i = 0; i < a.Length; i++)
					{
						result.Append(SerializeInternal(a.GetValue(i), hashes, xmlSafe));
					}
					hashes.Remove(obj.GetHashCode());
					result.Append("};");
					return result;
				case 'l':
					if (hashes.Contains(obj.GetHashCode()))
						return result.Append("n;");

					hashes.Add(obj.GetHashCode());

					IList l = (IList)obj;
					result.AppendFormat("{0}:{1}:{{", typeStr, l.Count);
					for (int i = 0; i < l.Count; i++)
					{
						result.Append(SerializeInternal(l[i], hashes, xmlSafe));
					}
					hashes.Remove(obj.GetHashCode());
					result.Append("};");
					return result;
				case 'd':
					if (hashes.Contains(obj.GetHashCode()))
						return result.Append("n;");

					hashes.Add(obj.GetHashCode());

					IDictionary dict = (IDictionary)obj;
					result.Append("d:" + dict.Count + ":{");
					foreach (DictionaryEntry en in dict)
					{
						result.Append(SerializeInternal(en.Key, hashes, xmlSafe));
						result.Append(SerializeInternal(en.Value, hashes, xmlSafe));
					}
					hashes.Remove(obj.GetHashCode());
					result.Append("};");
					return result;
				case 'p':
					if (hashes.Contains(obj.GetHashCode()))
						return result.Append("n;");

					hashes.Add(obj.GetHashCode());

					IDictionary p = (IDictionary)obj;
					result.Append(typeStr + ":" + p.Count + ":{");
					foreach (DictionaryEntry en in p)
					{
						result.Append(SerializeInternal(en.Key, hashes, xmlSafe));
						result.Append(SerializeInternal(en.Value, hashes, xmlSafe));
					}
					hashes.Remove(obj.GetHashCode());
					result.Append("};");
					return result;
			}
			// Objects tagged o fall through to here and are written as null.
			return result.Append("n;");
		}

		/// <summary>
		/// Deserializes given string.
		/// </summary>
		/// <param name="str">BX serialized string.</param>
		/// <returns>Deserialized object.</returns>
		public static object Deserialize(string str)
		{
			return Deserialize(str, true);
		}

		/// <summary>
		/// Deserializes given string.
		/// </summary>
		/// <param name="str">BX serialized string.</param>
		/// <param name="xmlSafe">Was xmlSafe option used when serialized.</param>
		/// <returns>Deserialized object</returns>
		public static object Deserialize(string str, bool xmlSafe)
		{
			int i = 0;
			return DeserializeInternal(str, ref i, xmlSafe);
		}

		/// <summary>
		/// Reads one item starting at pos and leaves pos on the first character after that item's
		/// ';', so container cases can call it in a loop. A null string, or a pos at or past the
		/// end, gives null.
		/// </summary>
		private static object DeserializeInternal(string str, ref int pos, bool xmlSafe)
		{
			if (str == null || str.Length <= pos)
				return null;
			int a, b,
				c;
			string i;

			switch (str[pos])
			{
				case 'n':
					pos += 2;
					return null;
				case 'b':
					// The item has a fixed width: b:1; or b:0; spans four characters, with the
					// flag at offset 2.
					char bit = str[pos + 2];
					pos += 4;
					return bit == '1';
				case 'i':
					a = str.IndexOf(":", pos) + 1;
					b = str.IndexOf(";", a);

					bool isint64 = str.Length > pos + 2 && str.Substring(pos, 3) == "i64";

					string value = str.Substring(a, b - a);
					// The tag, colon and ';' take 3 characters, or 5 for i64, plus the digits. So
					// i:42; advances pos by 5 and i64:7; advances it by 6.
					pos += (isint64 ? 5 : 3) + value.Length;
					if (isint64)
						return Int64.Parse(value);
					return Int32.Parse(value);
				case 'f':
					a = str.IndexOf(":", pos) + 1;
					b = str.IndexOf(";", a);

					string value2 = str.Substring(a, b - a);
					pos += 3 + value2.Length;
					return Double.Parse(value2, CultureInfo.InvariantCulture);
				case 's':
					a = str.IndexOf(":", pos) + 1;

					// This is the quoted form that Serialize writes. Each backslash is dropped and
					// the character after it is taken as is. pos then skips the closing quote and
					// the ';'. Newlines are left unchanged here.
					if (str[a] == '"')
					{
						StringBuilder s = new StringBuilder();
						a++;
						while (str[a] != '"')
						{
							if (str[a] == '\\')
							{
								a++;
							}
							s.Append(str[a]);
							a++;
						}
						pos = a + 2;
						return s.ToString();
					}

					// In the length-prefixed form, s:5:"hello"; has count 5. The value starts at
					// b+2, past the colon and the quote, and pos advances by 6 + 1 + 5 = 12. Only
					// this form turns \n back into \r\n when xmlSafe is set.
					b = str.IndexOf(":", a);
					i = str.Substring(a, b - a);
					c = Int32.Parse(i);
					pos += 6 + i.Length + c;
					string value3 = str.Substring(b + 2, c);
					if (xmlSafe)
						value3 = value3.Replace("\n", "\r\n");
					return value3;
				case 't':
					a = str.IndexOf("\"", pos) + 1;
					b = str.IndexOf("\"", a);
					string val = str.Substring(a, b - a);
					pos += 5 + val.Length;
					return DateTime.Parse(val, CultureInfo.InvariantCulture.DateTimeFormat);
				case 'a':
				case 'l':
					bool isList = str[pos] == 'l';
					string typeStr;
					// Typed Generics
					a = b = pos;
					// Each tag letter followed by ':' advances by two; the final step up to the next
					// ':' includes the element tag, e.g. "a:i" for an int array.
					while (Generics.IndexOf(str[b]) != -1)
						b = b + 2;
					b = str.IndexOf(":", b);
					typeStr = str.Substring(a, b - a);

					// The count follows the type tag, so for a:i:3:{ it is 3. Later, pos = b + 2
					// skips the ':{' and lands on the first element.
					a = str.IndexOf(":", b) + 1;
					b = str.IndexOf(":", a);
					i = str.Substring(a, b - a);
					c = Int32.Parse(i);

					Array ar = null;
					IList li = null;
					if (isList)
						li = (IList)Activator.CreateInstance(GetStrType(typeStr));
					else
						ar = (Array)Activator.CreateInstance(GetStrType(typeStr), c);
					pos = b + 2;
					for (int k = 0; k < c; k++)
					{
						object res = DeserializeInternal(str, ref pos, xmlSafe);
						if (isList)
							li.Add(res);
						else
							ar.SetValue(res, k);
					}
					// Steps past the '}' and then past the ';' if one is present, so a container
					// at the very end of the string without a ';' still reads.
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;
					if (!isList)
						return ar;
					return li;
				case 'd':
					a = str.IndexOf(":", pos) + 1;
					b = str.IndexOf(":", a);
					i = str.Substring(a, b - a);
					c = Int32.Parse(i);

					// Every d payload comes back as a Dictionary<object, object>, whatever the
					// original dictionary type was. A later duplicate key overwrites an earlier
					// one, and a null key makes the indexer throw.
					IDictionary hash = new Dictionary<object, object>(c);
					pos += 4 + i.Length;
					for (int k = 0; k < c; k++)
					{
						object key = DeserializeInternal(str, ref pos, xmlSafe);
						object val2 = DeserializeInternal(str, ref pos, xmlSafe);
						hash[key] = val2;
					}
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;

					return hash;
				case 'p':
					// Typed Generics
					a = b = pos;
					while (Generics.IndexOf(str[b]) != -1)
						b = b + 2;
					b = str.IndexOf(":", b);
					string typeStr2 = str.Substring(a, b - a);

					a = str.IndexOf(":", b) + 1;
					b = str.IndexOf(":", a);

					i = str.Substring(a, b - a);
					c = Int32.Parse(i);
					// The element type comes from the p tag, so p:s yields BXParamsBag<string>.
					IDictionary p = (IDictionary)Activator.CreateInstance(GetStrType(typeStr2));
					pos = b + 2;
					for (int k = 0; k < c; k++)
					{
						object keyp = DeserializeInternal(str, ref pos, xmlSafe);
						object valp = DeserializeInternal(str, ref pos, xmlSafe);
						p[keyp] = valp;
					}
					pos++;
					if (pos < str.Length && str[pos] == ';')
						pos++;

					return p;
			}
			// An unrecognised leading character yields an empty string.
			return string.Empty;
		}
	}
}
