/*
 * Splits a fixed number of records into equal pages numbered from 1 and turns a page number into a
 * start row and a row count. The constructor works out the page count once. GetPagingOptions
 * clamps any requested page into 1..Count before it computes offsets, and outer and page indices
 * are the same number. Only the record total and the page size are serialized, so the
 * deserializing constructor computes the page count again.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Nordenex.DataLayer
{
	public class BXDirectPagingHelper : BXPagingHelper
	{
		private int pageCount;
		private int recordsPerPage;
		private int totalRecCount;

		public override int Count { get { return pageCount; } }
		public override int DefaultPageIndex { get { return 1; } }


		public BXDirectPagingHelper(int totalRecCount, int recordsPerPage)
		{
			recordsPerPage = Math.Max(recordsPerPage, 1);
			this.recordsPerPage = recordsPerPage;
			this.totalRecCount = totalRecCount;

			// Ceiling division: 25 records at 10 per page gives 24 / 10 + 1 = 3 pages.
			this.pageCount = totalRecCount > 0 ? (totalRecCount - 1) / recordsPerPage + 1 : 0;
			// Even with no records there is one page, so page 1 is always a valid index.
			this.pageCount = Math.Max(pageCount, 1);
		}
		public BXDirectPagingHelper(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
			this(info.GetInt32("totalRecCount"), info.GetInt32("recordsPerPage"))
		{ }

		public override BXPagingOptions GetPagingOptions(int pageIndex)
		{
			BXPagingOptions options = new BXPagingOptions(0, 0);
			pageIndex = Math.Max(Math.Min(pageIndex, this.pageCount), 1);
			pageIndex--;
			options.startRowIndex = pageIndex * recordsPerPage;
			// The last page gets the remainder: page 3 of 25 records starts at row 20 and holds 25
			// - 20 = 5 rows. With zero records, page 1 yields 0 rows.
			options.maximumRows = (pageIndex + 1) * recordsPerPage <= totalRecCount ? recordsPerPage : totalRecCount - pageIndex * recordsPerPage;
			return options;
		}

		public override int GetPageIndex(int outerIndex)
		{
			return outerIndex;
		}

		public override int GetOuterIndex(int pageIndex)
		{
			return pageIndex;
		}
		public override int GetPageIndexForItem(int itemIndex)
		{
			// itemIndex is zero-based, so item 25 at 10 per page is on page 3.
			return 1 + itemIndex / recordsPerPage;
		}
		#region IBXSerializable
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("totalRecCount", totalRecCount);
			info.AddValue("recordsPerPage", recordsPerPage);
		}
		#endregion
	}
}
