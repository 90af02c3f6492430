namespace Nordenex.UI
{
	/// <summary>
	/// A file manager page; it tells which folder it shows, so that the admin menu selects it.
	/// </summary>
	public interface IBXFileManPage
	{
		string ProvidePath();
	}
}
