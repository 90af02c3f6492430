namespace Nordenex.DataLayer
{
	/// <summary>
	/// One link of a chain that resolves entities from a parent entity.
	/// </summary>
	public interface IBXEntityAdapter
	{
		/// <summary>
		/// The adapter that resolves from each result of this one.
		/// </summary>
		IBXEntityAdapter Next { get; set; }

		/// <summary>
		/// Appends an adapter at the end of the chain.
		/// </summary>
		IBXEntityAdapter AppendNext(IBXEntityAdapter next);

		BXEntity Parent { get; set; }

		/// <summary>
		/// Resolves the entities; false when they cannot be resolved from the parent's loaded data.
		/// </summary>
		bool Execute();

		BXEntity[] Result { get; }

		/// <summary>
		/// Result of the last adapter of the chain.
		/// </summary>
		BXEntity[] GetLastResult();
	}
}
