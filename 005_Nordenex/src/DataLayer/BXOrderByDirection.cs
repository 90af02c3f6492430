namespace Nordenex.DataLayer
{
	/// <summary>
	/// Sort direction.
	/// </summary>
	public enum BXOrderByDirection
	{
		Asc,
		Desc,

		/// <summary>Same as Asc.</summary>
		Ascending = Asc,
		/// <summary>Same as Asc.</summary>
		Asending = Asc,
		/// <summary>Same as Desc.</summary>
		Descending = Desc
	}
}
