namespace Nordenex.UI
{
	public interface ISelectCountProvider
	{
		/// <summary>
		/// Returns the total number of rows Select can return.
		/// </summary>
		int SelectCount();
	}
}
