/*
 * Pages records so that the partial page comes first and every later page is full. Outer indices
 * run in reverse: GetPageIndex and GetOuterIndex both map i to pageCount + 1 - i, which makes
 * outer index 1 the last page. The constructor fixes onFirstPage and pageCount once. Only its
 * three inputs are serialized, and the constructor rebuilds the rest.
 */
using System;
using Nordenex;
using System.Runtime.Serialization;

namespace Nordenex.DataLayer
{
	public class BXInversePagingHelper : BXPagingHelper
	{
		private int pageCount;
		private int recordsPerPage;
		private int totalRecCount;
		private int minOnFirstPage;
		private int onFirstPage;

		public override int Count { get { return pageCount; } }
		public override int DefaultPageIndex { get { return 1; } }

		public BXInversePagingHelper(int totalRecCount, int recordsPerPage, int minOnFirstPage)
		{
			recordsPerPage = Math.Max(recordsPerPage, 1);
			this.recordsPerPage = recordsPerPage;
			this.totalRecCount = totalRecCount;

			// Clamped into 1..recordsPerPage-1, or exactly 1 when recordsPerPage is 1.
			minOnFirstPage = Math.Max(Math.Min(minOnFirstPage, recordsPerPage - 1), 1);
			this.minOnFirstPage = minOnFirstPage;

			// onFirstPage = totalRecCount -  (pageCount - 1) * recordsPerPage
			onFirstPage = totalRecCount > 0 ? totalRecCount % recordsPerPage : 0;
			// The first page holds the remainder, topped up by one full page if it is below the
			// minimum. Example with 10 per page and a minimum of 3: 25 records give 5 on page 1
			// and 3 pages; 22 records give 2, which is raised to 12, and 2 pages. With zero
			// records, onFirstPage becomes recordsPerPage.
			if (onFirstPage < minOnFirstPage)
				onFirstPage += recordsPerPage;

			int notOnFirstPage = Math.Max(totalRecCount - onFirstPage, 0);
			int otherPages = (notOnFirstPage > 0) ? (notOnFirstPage - 1) / recordsPerPage + 1 : 0;

			this.pageCount = 1 + otherPages;
		}
		public BXInversePagingHelper(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
			this(info.GetInt32("totalRecCount"), info.GetInt32("recordsPerPage"), info.GetInt32("minOnFirstPage"))
		{ }

		public override BXPagingOptions GetPagingOptions(int pageIndex)
		{
			BXPagingOptions options = new BXPagingOptions(0, 0);
			pageIndex = Math.Max(Math.Min(pageIndex, this.pageCount), 1);
			pageIndex--;
			if (pageIndex == 0)
			{
				options.startRowIndex = 0;
				options.maximumRows = onFirstPage;
				return options;
			}
			pageIndex--;
			// Later pages follow the first page: page 3 with 5 rows on page 1 starts at row 5 + 10
			// = 15.
			options.startRowIndex = this.onFirstPage + pageIndex * this.recordsPerPage;
			options.maximumRows = this.recordsPerPage;
			return options;
		}

		public override int GetPageIndex(int outerIndex)
		{
			// With 3 pages, outer index 1 maps to page 3.
			return this.pageCount + 1 - outerIndex;
		}

		public override int GetOuterIndex(int pageIndex)
		{
			return this.pageCount + 1 - pageIndex;
		}

		public override int GetPageIndexForItem(int itemIndex)
		{
			if ( itemIndex < this.onFirstPage)
				return 1;
			// Item 17 with 5 rows on page 1 lands on page (17 - 5) / 10 + 2 = 3.
			return (itemIndex - this.onFirstPage) / this.recordsPerPage + 2;
		}
		#region IBXSerializable
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("totalRecCount", totalRecCount);
			info.AddValue("recordsPerPage", recordsPerPage);
			info.AddValue("minOnFirstPage", minOnFirstPage);
		}
		#endregion
	}
}
