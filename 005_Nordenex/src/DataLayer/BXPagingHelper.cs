namespace Nordenex.DataLayer
{
	/// <summary>
	/// Base helper treats the whole data set as a single page and leaves page and outer indexes
	/// equal.
	/// </summary>
	public class BXPagingHelper : Nordenex.Services.IBXSerializable
	{
		virtual public int Count { get { return 1; } }
		virtual public int DefaultPageIndex { get { return 1; } }

		public BXPagingHelper()
		{
		}

		public BXPagingHelper(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
		}

		virtual public BXPagingOptions GetPagingOptions(int pageIndex)
		{
			return null;
		}

		virtual public int GetPageIndex(int outerIndex)
		{
			return outerIndex;
		}

		virtual public int GetOuterIndex(int pageIndex)
		{
			return pageIndex;
		}

		/// <summary>
		/// The whole data set is one page, so every item is on page 1.
		/// </summary>
		virtual public int GetPageIndexForItem(int itemIndex)
		{
			return 1;
		}
		#region IBXSerializable
		virtual public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// empty because there is not data to persist in this helper
		}
		#endregion
	}
}
