namespace Nordenex.UI
{
	/// <summary>
	/// Marks an ISelectProvider that honours the sort expression passed to Select.
	/// </summary>
	public interface ISortingCapable
	{
	}
}
