using System.Collections;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	public interface ISelectProvider
	{
		/// <summary>
		/// Returns the rows of the page asked for in the given order; a null paging and sort
		/// expression ask for every row.
		/// </summary>
		IEnumerable Select(BXPagingOptions paging, string sortExpression);
	}
}
