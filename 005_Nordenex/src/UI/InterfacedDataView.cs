/*
 * Adapts any object that implements ISelectProvider to an ASP.NET DataSourceView. Delete, update,
 * insert and row-count support come from whichever of the other provider interfaces the same
 * object implements, and the Can* properties report them. Sorting and paging are enabled only when
 * the object also implements ISortingCapable or IPagingCapable. ExecuteSelect passes the page
 * window and sort expression on to the selector and fills in the total row count when asked.
 */
using System;
using System.Collections;
using System.Web.UI;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	public class InterfacedDataView: DataSourceView
	{
		private ISelectProvider selector;
		private IDeleteProvider deleter;
		private IUpdateProvider updater;
		private IInsertProvider inserter;
		private ISelectCountProvider counter;

		private bool sortable;
		private bool pageable;

		private int CountEnumerable(IEnumerable e)
		{
			int res = 0;
			IEnumerator en = e.GetEnumerator();
			while(en.MoveNext())
			{
				res++;
			}
			return res;
		}
		
		public InterfacedDataView(IDataSource owner, string viewName, object source): base(owner, viewName)
		{
			if(source == null)
				throw new ArgumentNullException("source");
			// The selector is required. The other four providers are optional and stay null when
			// the source does not implement their interfaces.
			if((selector=(source as ISelectProvider)) == null)
				throw new InvalidCastException("Can't convert source object to ISelectProvider");
			deleter = source as IDeleteProvider;
			updater = source as IUpdateProvider;
			inserter = source as IInsertProvider;
			counter = source as ISelectCountProvider;

			sortable = source as ISortingCapable != null;
			pageable = source as IPagingCapable != null;
		}

		public override bool CanDelete
		{
			get
			{
				return deleter != null;
			}
		}
		public override bool CanUpdate
		{
			get
			{
				return updater != null;
			}
		}
		public override bool CanInsert
		{
			get
			{
				return inserter != null;
			}
		}
		public override bool CanRetrieveTotalRowCount
		{
			get
			{
				return counter != null;	
			}
		}
		public override bool CanSort
		{
			get
			{
				return sortable;
			}
		}
		public override bool CanPage
		{
			get
			{
				return pageable;
			}
		}
		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{
			// Empty arguments call Select with no paging and no sort.
			if(arguments.Equals(DataSourceSelectArguments.Empty))
			{
				return selector.Select(null, null);
			}
			else
			{
				if(sortable)
					arguments.AddSupportedCapabilities(DataSourceCapabilities.Sort);
				if(pageable)
					arguments.AddSupportedCapabilities(DataSourceCapabilities.Page);
				// This throws when the arguments ask for sorting or paging that the source did not
				// declare.
				arguments.RaiseUnsupportedCapabilitiesError(this);
				bool calculated = true;
				// Without a counter, the total comes from enumerating a full unpaged Select. For
				// example, 250 rows give a TotalRowCount of 250 even when the page shows only 10.
				if(arguments.RetrieveTotalRowCount)
				{
					if(counter != null)
					{
						arguments.TotalRowCount = counter.SelectCount();
					}
					else
					{
						if(!arguments.Equals(DataSourceSelectArguments.Empty))
							arguments.TotalRowCount = CountEnumerable(selector.Select(null, null));
						else
							calculated = false;
					}
				}
				BXPagingOptions paging = null;
				if(pageable)
				{
					// Only a pageable source gets a window, for example StartRowIndex 20 and
					// MaximumRows 10 for the third page of ten. Otherwise paging stays null.
					paging = new BXPagingOptions(arguments.StartRowIndex, arguments.MaximumRows);
				}

				IEnumerable res = selector.Select(paging, arguments.SortExpression);
				
				if(arguments.RetrieveTotalRowCount && !calculated)
				{
					arguments.TotalRowCount = CountEnumerable(res);
				}
				return res;
			}
		}
		
		protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
		{
			return deleter.Delete(keys, oldValues);
		}
		
		protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
		{
			return updater.Update(keys, values, oldValues);
		}
		
		protected override int ExecuteInsert(IDictionary values)
		{
			return inserter.Insert(values);
		}
	}
}
