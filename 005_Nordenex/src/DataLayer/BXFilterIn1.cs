/*
 * Builds a SQL IN condition on one column from a list of integers. The numbers are written into
 * the text rather than passed as parameters, which is why FilterParameter is always empty. The
 * values are copied at construction, and the condition is built on first read and then cached.
 */
namespace Nordenex.DataLayer
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;

	[Serializable]
	public class BXFilterIn1
	{
		private BXTableField filterField;

		private string filterString;

		private List<int> filterValue = new List<int>();

		public BXFilterIn1(BXTableField filterField, List<int> filterValue)
		{
			this.filterField = filterField;
			this.filterValue.AddRange(filterValue);
		}

		public BXFilterIn1(BXTableField filterField, int[] filterValue)
		{
			this.filterField = filterField;
			foreach (int i in filterValue)
			{
				this.filterValue.Add(i);
			}
		}

		public string FilterString
		{
			get
			{
				// The condition is built once and reused. An empty list yields an empty string.
				// Values [3, 7] on a column named X give "X IN (3,7)": the loop adds each value
				// but the last with a trailing comma, then the last value is appended bare.
				if (filterString == null)
				{
					filterString = "";
					if (filterValue.Count > 0)
					{
						for (int i = 0; i < filterValue.Count - 1; i++)
						{
							filterString = filterString + filterValue[i].ToString() + ",";
						}
						filterString = filterString + filterValue[filterValue.Count - 1].ToString();
						filterString = filterField.Name + " IN (" + filterString + ")";
					}
				}
				return filterString;
			}
		}

		public SqlParameter[] FilterParameter
		{
			get { return new SqlParameter[0]; }
		}
	}
}
