namespace Nordenex.DataLayer {

	/// <summary>
	/// Options for controlling rows skipping and limiting inside select queries
	/// </summary>
	public class BXPagingOptions {
		/// <summary>
		/// Zero-based index of the first row to return.
		/// </summary>
		public int startRowIndex;
		/// <summary>
		/// Upper limit on how many rows are returned, counted from startRowIndex.
		/// </summary>
		public int maximumRows;
		
		public BXPagingOptions(int startRowIndex, int maximumRows) {
			this.startRowIndex = startRowIndex;
			this.maximumRows = maximumRows;
		}
		
	}

}
