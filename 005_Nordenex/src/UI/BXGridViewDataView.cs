using System.Collections;
using System.Web.UI;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	/// <summary>
	/// The data view a BXGridView binds to when it is its own data source: every operation is
	/// passed to the grid's Select, SelectCount, Delete, Update and Insert events.
	/// </summary>
	internal sealed class BXGridViewDataView : DataSourceView
	{
		private BXGridView grid;

		public BXGridViewDataView(IDataSource owner, string viewName, BXGridView grid)
			: base(owner, viewName)
		{
			this.grid = grid;
		}

		public override bool CanPage
		{
			get { return true; }
		}

		public override bool CanSort
		{
			get { return true; }
		}

		public override bool CanRetrieveTotalRowCount
		{
			get { return grid.CanSelectCount; }
		}

		public override bool CanDelete
		{
			get { return grid.CanDelete; }
		}

		public override bool CanUpdate
		{
			get { return grid.CanUpdate; }
		}

		public override bool CanInsert
		{
			get { return grid.CanInsert; }
		}

		/// <summary>
		/// Without a row limit the handler gets no paging options and returns every row.
		/// </summary>
		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{
			arguments.AddSupportedCapabilities(DataSourceCapabilities.Sort | DataSourceCapabilities.Page);
			if (CanRetrieveTotalRowCount)
				arguments.AddSupportedCapabilities(DataSourceCapabilities.RetrieveTotalRowCount);
			arguments.RaiseUnsupportedCapabilitiesError(this);

			if (arguments.RetrieveTotalRowCount)
			{
				BXSelectCountEventArgs countArgs = new BXSelectCountEventArgs();
				grid.RaiseSelectCount(countArgs);
				arguments.TotalRowCount = countArgs.Count;
			}

			BXSelectEventArgs selectArgs = new BXSelectEventArgs(
				arguments.SortExpression,
				arguments.MaximumRows > 0 ? new BXPagingOptions(arguments.StartRowIndex, arguments.MaximumRows) : null);
			grid.RaiseSelect(selectArgs);
			return selectArgs.Data;
		}

		/// <summary>
		/// Null keys ask the handler to delete every row.
		/// </summary>
		protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
		{
			BXDeleteEventArgs args = new BXDeleteEventArgs(keys, oldValues);
			grid.RaiseDelete(args);
			return args.DeletedCount;
		}

		protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
		{
			BXUpdateEventArgs args = new BXUpdateEventArgs(keys, oldValues, values);
			grid.RaiseUpdate(args);
			return args.UpdatedCount;
		}

		protected override int ExecuteInsert(IDictionary values)
		{
			BXInsertEventArgs args = new BXInsertEventArgs(values);
			grid.RaiseInsert(args);
			return args.InsertedCount;
		}
	}
}
