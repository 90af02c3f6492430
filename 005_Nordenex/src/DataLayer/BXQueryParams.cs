namespace Nordenex.DataLayer
{
	/// <summary>
	/// Paging and transaction of a list query.
	/// </summary>
	public class BXQueryParams
	{
		private bool allowPaging;
		private int pagingStartIndex;
		private int pagingRecordCount;
		/// <summary>
		/// Continuous by default, so a page past the first returns that page's rows with or
		/// without a filter.
		/// </summary>
		private BXPagingType pagingType = BXPagingType.Continuous;
		private BXSqlTransaction transaction;
		private string tableModifiers;

		public BXQueryParams()
		{
		}

		/// <summary>
		/// Paging is on when options are given.
		/// </summary>
		public BXQueryParams(BXPagingOptions pagingOptions)
		{
			if (pagingOptions != null)
			{
				allowPaging = true;
				pagingStartIndex = pagingOptions.startRowIndex;
				pagingRecordCount = pagingOptions.maximumRows;
			}
		}

		public BXQueryParams(BXPagingOptions pagingOptions, string tableModifiers)
			: this(pagingOptions)
		{
			this.tableModifiers = tableModifiers;
		}

		public bool AllowPaging
		{
			get { return allowPaging; }
			set { allowPaging = value; }
		}

		/// <summary>
		/// Zero-based index of the first row to return.
		/// </summary>
		public int PagingStartIndex
		{
			get { return pagingStartIndex; }
			set { pagingStartIndex = value; }
		}

		/// <summary>
		/// Number of rows to return.
		/// </summary>
		public int PagingRecordCount
		{
			get { return pagingRecordCount; }
			set { pagingRecordCount = value; }
		}

		public BXPagingType PagingType
		{
			get { return pagingType; }
			set { pagingType = value; }
		}

		/// <summary>
		/// Transaction the read runs in.
		/// </summary>
		public BXSqlTransaction Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}

		/// <summary>
		/// Table hints given by the caller; kept only.
		/// </summary>
		public string TableModifiers
		{
			get { return tableModifiers; }
			set { tableModifiers = value; }
		}
	}
}
