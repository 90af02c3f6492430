namespace Nordenex.UI
{
	/// <summary>
	/// Marks an ISelectProvider that honours the paging options passed to Select.
	/// </summary>
	public interface IPagingCapable
	{
	}
}
