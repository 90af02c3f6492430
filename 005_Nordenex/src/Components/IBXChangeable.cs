namespace Nordenex.Components
{
	/// <summary>
	/// An object that knows whether it was changed since it was loaded.
	/// </summary>
	public interface IBXChangeable
	{
		bool IsDirty { get; set; }
	}
}
