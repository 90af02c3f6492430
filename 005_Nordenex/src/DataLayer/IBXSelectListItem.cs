namespace Nordenex.DataLayer
{
	/// <summary>
	/// One column of a select list, written as "Expression AS [Alias]".
	/// </summary>
	public interface IBXSelectListItem
	{
		string Alias { get; }

		string Expression { get; }
	}
}
