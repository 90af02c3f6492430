namespace Nordenex.DataLayer
{
	/// <summary>
	/// Adapter that resolves joined entities from the data loaded with the parent entity.
	/// </summary>
	public interface IBXJoinedEntityAdapter : IBXEntityAdapter
	{
		/// <summary>
		/// The entities of the result that are of type T.
		/// </summary>
		T[] GetResult<T>() where T : BXEntity;
	}
}
