using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI.WebControls;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
    /// <summary>
    /// Static helpers shared by the parameter views to turn a component parameter's enumerated
    /// values into list items or JSON, and to compare string arrays.
    /// </summary>
    public static class BXComponentParameterViewHelper
    {
        /// <summary>
        /// Returns null, not an empty array, when the parameter defines no values; callers must
        /// handle null.
        /// </summary>
        public static ListItem[] ParameterValuesToListItemArray(BXComponent component, string parameterKey)
        {
            if (component == null) throw new ArgumentNullException("component");
            if (string.IsNullOrEmpty(parameterKey)) throw new ArgumentException("Is not assigned!", "parameterKey");

            // just in case the component has been reinitialized somewhere else, we want
            // the full values for the items.
            component.EnsureComponentDefinition(true);

            // An unknown key is an error here, not an empty result.
            var param = component.ParamsDefinition.ContainsKey(parameterKey) ? component.ParamsDefinition[parameterKey] : null;
            if (param == null) throw new InvalidOperationException(string.Format("Could not find component parameter with key '{0}'!", parameterKey));

            var count = param.Values != null ? param.Values.Count : 0;
            if (count == 0) return null; // no items
            var items = new ListItem[count];
            for (var i = 0; i < count; i++)
            {
                var bxEnumValue = param.Values[i];
                // A null entry in the value list fails the whole call instead of being skipped.
                if (bxEnumValue == null) throw new InvalidOperationException(string.Format("Could not find parameter value with index '{0}'!", i));
                items[i] = new ListItem(bxEnumValue.Title, bxEnumValue.Value);
            }
            return items;
        }

        /// <summary>
        /// Appends a JSON-like array of objects with text and value fields to sb; with no values it
        /// appends "[]" so the output is always a valid array.
        /// </summary>
        public static void ParameterValuesToJsonArray(BXComponent component, string parameterKey, StringBuilder sb)
        {
            if (component == null) throw new ArgumentNullException("component");
            if (string.IsNullOrEmpty(parameterKey)) throw new ArgumentException("Is not assigned!", "parameterKey");
            if (sb == null) throw new ArgumentNullException("sb");

            // just in case the component has been reinitialized somewhere else, we want
            // the full values for the items.
            component.EnsureComponentDefinition(true);

            var param = component.ParamsDefinition.ContainsKey(parameterKey) ? component.ParamsDefinition[parameterKey] : null;
            if (param == null) throw new InvalidOperationException(string.Format("Could not find component parameter with key '{0}'!", parameterKey));

            var count = param.Values != null ? param.Values.Count : 0;
            if (count == 0)
            {
                sb.Append("[]"); // no items
                return;
            }

            sb.Append('[');
            for (var i = 0; i < count; i++)
            {
                var bxEnumValue = param.Values[i];
                if (bxEnumValue == null) throw new InvalidOperationException(string.Format("Could not find parameter value with index '{0}'!", i));
                // The comma goes before every item except the first, so no trailing comma is
                // written.
                if (i != 0) sb.Append(',');
                sb.AppendFormat("{{ text:\"{0}\", value:\"{1}\" }}", BXJSUtility.Encode(bxEnumValue.Title), BXJSUtility.Encode(bxEnumValue.Value));
            }
            sb.Append(']');
        }

        /// <summary>
        /// A null or empty array yields "[]"; each element is encoded and wrapped in double quotes.
        /// </summary>
        public static void ArrayToJson(string[] array, StringBuilder sb)
        {
            if (sb == null) throw new ArgumentNullException("sb");
            sb.Append('[');
            for (int i = array != null ? array.Length : 0, j = 0; j < i; j++)
            {
                if (j != 0) sb.Append(',');
                sb.Append("\"");// open string
                sb.Append(BXJSUtility.Encode(array[j]));
                sb.Append("\"");// close string
            }
            sb.Append(']');
        }

        /// <summary>
        /// Finds the first occurence of a string 
        /// and returns its index in the array (0-based)
        /// or -1 if not found.
        /// </summary>
        /// <param name="str">String to be found in the array.</param>
        /// <param name="arr">Array to search in.</param>
        public static int FindIndexInArray(string str, string[] arr)
        {
            // Only null is rejected; an empty string is searched like any other value.
            if (str == null) throw new ArgumentException("Is not assingned!", "str");

            int count = arr != null ? arr.Length : 0;
            if (count == 0) return -1;
            for (int i = 0; i < count; i++) if (string.Equals(str, arr[i])) return i;
            return -1;
        }

        /// <summary>
        /// Finds the first occurence of a string 
        /// and returns its index in the array (0-based)
        /// or -1 if not found.
        /// </summary>
        /// <param name="str">String to be found in the array.</param>
        /// <param name="arr">Array to search in.</param>
        public static int FindIndexInArray(string str, ListItem[] arr)
        {
            // Unlike the string overload, an empty string is rejected as well as null.
            if (string.IsNullOrEmpty(str)) throw new ArgumentException("Is not assingned!", "str");

            int count = arr != null ? arr.Length : 0;
            if (count == 0) return -1;
            // Null items are skipped, and matching is ordinal and case-sensitive on the item
            // Value.
            for (int i = 0; i < count; i++) if (arr[i] != null && string.Equals(str, arr[i].Value)) return i; 
            return -1;
        }

        /// <summary>
        /// Returns an array of added values in the current array, which have not been presented in the previous one.
        /// </summary>
        public static string[] ArrayDiffAdded(string[] previous, string[] current)
        {
            // Null arrays count as empty. Example: previous {a,b}, current {b,c,c} gives {c,c};
            // duplicates in current are kept.
            var pCount = previous != null ? previous.Length : 0;
            var cCount = current != null ? current.Length : 0;

            string[] result;

            // An empty current always yields an empty result, whatever previous holds.
            if (cCount == 0) result = new string[0];
            else if (pCount == 0)
            {
                // When previous is empty, current is copied whole, including null or empty
                // entries, which the branch below would drop.
                result = new string[cCount];
                for (var i = 0; i < cCount; i++) result[i] = current[i];
            }
            else
            {
                List<string> list = null;
                for (var i = 0; i < cCount; i++)
                {
                    var cVal = current[i];
                    // Null or empty current values are never reported as added here.
                    if (!string.IsNullOrEmpty(cVal))
                    {
                        var found = false;
                        for (var j = 0; j < pCount; j++)
                        {
                            var pVal = previous[j];
                            if (!string.IsNullOrEmpty(pVal) && string.Equals(pVal, cVal))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            if (list == null) list = new List<string>();
                            list.Add(cVal);
                        }
                    }
                }

                result = list != null ? list.ToArray() : new string[0];
            }
            return result;
        }

        /// <summary>
        /// Returns an array of deleted values in the current array, which have not been presented in the new one.
        /// </summary>
        public static string[] ArrayDiffDeleted(string[] previous, string[] current)
        {
            // just changing the parameter order
            return ArrayDiffAdded(current, previous);
        }

        /// <summary>
        /// Deleted is computed by swapping the arguments, so each result holds values missing from
        /// the other array.
        /// </summary>
        public static void ArrayDiff(string[] previous, string[] current, out string[] added, out string[] deleted)
        {
            added = ArrayDiffAdded(previous, current);
            deleted = ArrayDiffAdded(current, previous);
        }

        /// <summary>
        /// Null items or null values become empty strings, so the result keeps the same length and
        /// positions as arr.
        /// </summary>
        public static string[] ConvertToStringArray(ListItem[] arr)
        {
            var count = arr != null ? arr.Length : 0;
            if (count == 0) return new string[0]; // no items
            var items = new string[count];
            for (var i = 0; i < count; i++)
            {
                var li = arr[i];
                items[i] = li != null && li.Value != null ? li.Value : string.Empty;
            }
            return items;
        }

        /// <summary>
        /// Always returns a new array, never null.
        /// </summary>
        public static string[] RemoveNullOrEmpty(string[] arr)
        {
            var count = arr != null ? arr.Length : 0;
            if (count == 0) return new string[0];
            List<string> list = null;
            foreach (var str in arr)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    if (list == null) list = new List<string>();
                    list.Add(str);
                }
            }
            return list == null ? new string[0] : list.ToArray();
        }
    }
}
