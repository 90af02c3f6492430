/*
 * Builds AND-combined attribute conditions that can be saved to a string, restored, tested against
 * one value, or turned into a System.Data DataView RowFilter expression. BXFormFilter is a list of
 * BXFormFilterItem objects. Its Serialize, Deserialize, BuildDataViewFilter and Clone each walk
 * the list and hand every entry to the matching item method. Each item holds a column name, a
 * value and an operator, and picks its filter text by the runtime type of the value: null, string,
 * number, DateTime or anything else.
 */
using System;
using System.Collections.Generic;
using Nordenex.Services;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Набор условий фильтрации: условия объединяются как И
	/// </summary>
	[Serializable]
	public class BXFormFilter : List<BXFormFilterItem>, ICloneable
	{
		public BXFormFilter(params BXFormFilterItem[] items)
		{
			foreach (BXFormFilterItem item in items)
				Add(item);
		}

		public BXFormFilter(IEnumerable<BXFormFilterItem> items)
		{
			foreach (BXFormFilterItem item in items)
				Add(item);
		}

		public BXFormFilter()
		{
		}

		/// <summary>
		/// Each item is first turned into its own three-part text, and the resulting string array
		/// is serialized as one value; Deserialize expects exactly that shape back.
		/// </summary>
		public static string Serialize(BXFormFilter item)
		{
			List<string> list = new List<string>();
			foreach (BXFormFilterItem itemInList in item)
				list.Add(BXFormFilterItem.Serialize(itemInList));
			return BXSerializer.Serialize(list.ToArray());
		}

		public static BXFormFilter Deserialize(string data)
		{
			if (string.IsNullOrEmpty(data))
				throw new ArgumentNullException();
			BXFormFilter result = new BXFormFilter();
			foreach (string item in (string[])BXSerializer.Deserialize(data))
			{
				result.Add(BXFormFilterItem.Deserialize(item));
			}
			return result;
		}

		/// <summary>
		/// Items whose DataViewFilter returns null are dropped, and the rest are parenthesized and
		/// joined with AND, so [A] = 1 plus a Like on B with "x" gives "([A] = 1) AND ([B] LIKE
		/// '*x*')". An empty filter yields an empty string.
		/// </summary>
		public string BuildDataViewFilter()
		{
			List<string> list = new List<string>();
			foreach (BXFormFilterItem item in this)
			{
				string filter = item.DataViewFilter();
				if (filter != null)
					list.Add("(" + filter + ")");
			}
			return string.Join(" AND ", list.ToArray());
		}

		/// <summary>
		/// Each item is cloned into a new list, but the cloned items share the same filter value
		/// objects as the source.
		/// </summary>
		public BXFormFilter Clone()
		{
			return new BXFormFilter(this.ConvertAll<BXFormFilterItem>(delegate(BXFormFilterItem input)
				{
					return input.Clone();
				}).ToArray());
		}

		public void Add(string filterName, object filterValue, Nordenex.DataLayer.BXSqlFilterOperators filterOperator)
		{
			this.Add(new BXFormFilterItem(filterName, filterValue, filterOperator));
		}
		#region ICloneable Members

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}

	/// <summary>
	/// Условие фильтрации атрибута формы
	/// </summary>
	[Serializable]
	public class BXFormFilterItem : ICloneable
	{
		public string filterName;
		public object filterValue;
		public Nordenex.DataLayer.BXSqlFilterOperators filterOperator;

		public BXFormFilterItem(string filterName, object filterValue, Nordenex.DataLayer.BXSqlFilterOperators filterOperator)
		{
			this.filterName = filterName;
			this.filterValue = filterValue;
			this.filterOperator = filterOperator;
		}

		/// <summary>
		/// Condition "filterName = filterValue".
		/// </summary>
		public BXFormFilterItem(string filterName, object filterValue)
			: this(filterName, filterValue, BXSqlFilterOperators.Equal)
		{
		}

		/// <summary>
		/// The operator is stored as its integer value and is read back through Enum.Parse on that
		/// number's text.
		/// </summary>
		public static string Serialize(BXFormFilterItem item)
		{
			return string.Format("{0}|{1}|{2}",
				BXSerializer.Serialize(item.filterName),
				BXSerializer.Serialize(item.filterValue),
				BXSerializer.Serialize((int)item.filterOperator));
		}

		public static BXFormFilterItem Deserialize(string data)
		{
			if (string.IsNullOrEmpty(data))
				throw new ArgumentNullException();
			// Empty pieces are removed before the count check, so the text must split into exactly
			// three non-empty parts or ArgumentException is thrown.
			string[] parts = data.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 3)
				throw new System.ArgumentException();
			return new BXFormFilterItem(
				(string)BXSerializer.Deserialize(parts[0]),
				BXSerializer.Deserialize(parts[1]),
				(Nordenex.DataLayer.BXSqlFilterOperators)Enum.Parse(typeof(Nordenex.DataLayer.BXSqlFilterOperators), BXSerializer.Deserialize(parts[2]).ToString()));
		}

		/// <summary>
		/// Tests one value against the condition, and the LIKE-style operators always give false
		/// here. For Equal, a null item matches only a null filter value. Ordered comparisons give
		/// false when the item does not implement IComparable.
		/// </summary>
		public bool IsTrue(object item)
		{
			switch (this.filterOperator)
			{
				case BXSqlFilterOperators.Equal:
					if (item == null)
						return filterValue == null;
					return item.Equals(filterValue);
				case BXSqlFilterOperators.NotEqual:
					if (item == null)
						return filterValue != null;
					return !item.Equals(filterValue);
				case BXSqlFilterOperators.Greater:
					if (!(item is IComparable))
						return false;
					return ((IComparable)item).CompareTo(this.filterValue) > 0;
				case BXSqlFilterOperators.GreaterOrEqual:
					if (!(item is IComparable))
						return false;
					return ((IComparable)item).CompareTo(this.filterValue) >= 0;
				case BXSqlFilterOperators.Less:
					if (!(item is IComparable))
						return false;
					return ((IComparable)item).CompareTo(this.filterValue) < 0;
				case BXSqlFilterOperators.LessOrEqual:
					if (!(item is IComparable))
						return false;
					return ((IComparable)item).CompareTo(this.filterValue) <= 0;
			}
			return false;
		}

		/// <summary>
		/// Returns null for any operator that is not one of the six comparisons, which sends
		/// callers to the LIKE path or makes them skip the item.
		/// </summary>
		private string StandardOperator(BXSqlFilterOperators op)
		{
			switch (op)
			{
				case BXSqlFilterOperators.Equal:
					return "=";
				case BXSqlFilterOperators.NotEqual:
					return "<>";
				case BXSqlFilterOperators.Greater:
					return ">";
				case BXSqlFilterOperators.GreaterOrEqual:
					return ">=";
				case BXSqlFilterOperators.Less:
					return "<";
				case BXSqlFilterOperators.LessOrEqual:
					return "<=";
			}
			return null;
		}
				
		private static System.Text.RegularExpressions.Regex escapeString = 
			new System.Text.RegularExpressions.Regex(@"([\~\(\)\#\\\/\=\>\<\+\-\*\%\&\|\^\'\""\[\]])");
		private string DataViewStringFilter(string column)
		{
			// Comparison operators quote the value as it is and only double single quotes; only
			// the LIKE branches below escape wildcards.
			string op = StandardOperator(this.filterOperator);
			if (op != null)
				return column + " " + op + " '" + ((string)filterValue).Replace("'", "''") + "'";
			// Wraps [, ], * and % in brackets so they match literally, then doubles quotes, so
			// "50%" with Like becomes "[Name] LIKE '*50[%]*'". Operators with no case below return
			// null.
			string value = System.Text.RegularExpressions.Regex.Replace(
				(string)filterValue, 
				@"([\[\]\*\%])",
				"[$1]").Replace("'", "''");
			switch (this.filterOperator)
			{
				case BXSqlFilterOperators.StartsLike:
					return column + " LIKE '" + value + "*'";
				case BXSqlFilterOperators.EndsLike:
					return column + " LIKE '*" + value + "'";
				case BXSqlFilterOperators.Like:
					return column + " LIKE '*" + value + "*'";
				case BXSqlFilterOperators.NotLike:
					return "NOT (" + column + " LIKE '*" + value + "*')";
			}
			return null;
		}

		/// <summary>
		/// The column's null is replaced by a fixed marker string and compared with the same
		/// marker. Equal therefore matches rows where the column is null, and every other operator
		/// becomes "&lt;&gt;", matching rows where it is not null.
		/// </summary>
		private string DataViewNullFilter(string column)
		{
			bool isEqual = this.filterOperator == BXSqlFilterOperators.Equal;
			return string.Format(@"ISNULL({0}, '{{FD7CEBD7-685A-4400-B65B-6AE547B3BA05}}') {1} '{{FD7CEBD7-685A-4400-B65B-6AE547B3BA05}}'", column, isEqual ? "=" : "<>");
		}
		
		public string DataViewFilter()
		{
			// The name is put in brackets, with "]" and control characters escaped by a backslash,
			// so "a]b" becomes "[a\]b]".
			string column = "[" + this.filterName.Replace("]", "\\]").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "]" ;

			if (filterValue == null)
			{
				return DataViewNullFilter(column);
			}
			if (filterValue is string)
			{
				return DataViewStringFilter(column);
			}

			// Non-string values with a LIKE-style operator have no symbol and return null.
			string op = StandardOperator(this.filterOperator);
			if (op == null)
				return null;
			op = " " + op + " ";
			if (filterValue is Int32
				|| filterValue is Single
				|| filterValue is Double
				|| filterValue is Byte)
			{
				// Numbers are written in invariant culture, so the decimal separator is always a
				// point.
				return column + op + Convert.ToString(this.filterValue, System.Globalization.CultureInfo.InvariantCulture);
			}
			// Dates go between # signs in the invariant culture format.
			if (filterValue is DateTime)
			{
				return column + op + "#" + ((DateTime)filterValue).ToString(System.Globalization.CultureInfo.InvariantCulture) + "#";
			}
			return column + op + "'" + this.filterValue.ToString().Replace("'", "''") + "'";
		}

		#region ICloneable Members

		public BXFormFilterItem Clone()
		{
			return new BXFormFilterItem(
				this.filterName,
				this.filterValue,
				this.filterOperator);
		}

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
