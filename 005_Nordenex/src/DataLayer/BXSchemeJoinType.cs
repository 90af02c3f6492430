namespace Nordenex.DataLayer
{
	/// <summary>
	/// SQL join of a joined table.
	/// </summary>
	public enum BXSchemeJoinType
	{
		Inner,
		Left,
		Right,
		Full,
		Cross,

		/// <summary>Same as Left.</summary>
		LeftOuter = Left
	}
}
