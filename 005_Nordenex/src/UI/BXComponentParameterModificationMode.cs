namespace Nordenex.UI
{
	/// <summary>
	/// How a parameter is edited: as a plain value or as a dynamic expression. The numbers are
	/// shared with the client script.
	/// </summary>
	public enum BXComponentParameterModificationMode
	{
		Standard = 1,
		Expression = 2
	}
}
