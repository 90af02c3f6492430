/*
 * Event argument classes for select, select-count, insert, update and delete operations. Inputs
 * such as keys, old and new values, the sort expression and paging options are set by the
 * constructor and exposed read-only. The result members, Data, Count and the affected-row counts,
 * have setters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

using Nordenex;
using Nordenex.UI;
using Nordenex.DataLayer;


namespace Nordenex.UI
{
	public class BXSelectEventArgs : EventArgs
	{
		/// <summary>
		/// Null until Data is set.
		/// </summary>
		private IEnumerable result = null;
		/// <summary>
		/// Empty only until the constructor runs, which stores whatever it is given, null included.
		/// </summary>
		private string sortExpression = string.Empty;
		private Nordenex.DataLayer.BXPagingOptions pagingOptions = null;

		public IEnumerable Data
		{
			get
			{
				return this.result;
			}
			set
			{
				this.result = value;
			}
		}

		public string SortExpression
		{
			get { return this.sortExpression; }
		}

		public Nordenex.DataLayer.BXPagingOptions PagingOptions
		{
			get { return this.pagingOptions; }
		}

		public BXSelectEventArgs(string sortExpression, Nordenex.DataLayer.BXPagingOptions pagingOptions)
		{
			this.pagingOptions = pagingOptions;
			this.sortExpression = sortExpression;
		}
	}

	public class BXDeleteEventArgs : EventArgs
	{
		/// <summary>
		/// Zero until DeletedCount is set.
		/// </summary>
		private int itemsAffected = 0;
		private IDictionary keys = null;
		private IDictionary oldValues = null;

		public int DeletedCount
		{
			get
			{
				return this.itemsAffected;
			}
			set
			{
				this.itemsAffected = value;
			}
		}

		public IDictionary Keys
		{
			get { return this.keys; }
		}

		public IDictionary OldValues
		{
			get { return this.oldValues; }
		}

		public BXDeleteEventArgs(IDictionary keys, IDictionary oldValues)
		{
			this.keys = keys;
			this.oldValues = oldValues;
		}
	}

	public class BXUpdateEventArgs : EventArgs
	{
		/// <summary>
		/// Zero until UpdatedCount is set. The dictionary fields hold whatever the constructor
		/// received, null included.
		/// </summary>
		private int itemsAffected;
		private IDictionary keys;
		private IDictionary oldValues;
		private IDictionary newValues;

		public int UpdatedCount
		{
			get
			{
				return this.itemsAffected;
			}
			set
			{
				this.itemsAffected = value;
			}
		}

		public IDictionary Keys
		{
			get
			{
				return this.keys;
			}
		}

		public IDictionary OldValues
		{
			get
			{
				return this.oldValues;
			}
		}

		public IDictionary NewValues
		{
			get
			{
				return this.newValues;
			}
		}

		public BXUpdateEventArgs(IDictionary keys, IDictionary oldValues, IDictionary newValues)
		{
			this.keys = keys;
			this.oldValues = oldValues;
			this.newValues = newValues;
		}
	}

	public class BXInsertEventArgs : EventArgs
	{
		private int itemsAffected;
		private IDictionary values;

		public int InsertedCount
		{
			get
			{
				return this.itemsAffected;
			}
			set
			{
				this.itemsAffected = value;
			}
		}

		public IDictionary Values
		{
			get
			{
				return this.values;
			}
		}

		public BXInsertEventArgs(IDictionary values)
		{
			this.values = values;
		}
	}

	public class BXSelectCountEventArgs : EventArgs
	{
		/// <summary>
		/// Zero until Count is set, since the parameterless constructor assigns nothing.
		/// </summary>
		private int count = 0;

		public int Count
		{
			get
			{
				return count;
			}
			set
			{
				count = value;
			}
		}
		public BXSelectCountEventArgs()
		{

		}
	}
}
