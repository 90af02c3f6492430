namespace Nordenex.DataLayer
{
	/// <summary>
	/// Computes the default value of a table field when none is stored.
	/// </summary>
	public delegate object BXTableFieldDefaultValueGenerator(BXTableField field);
}
