namespace Nordenex.Components
{
	/// <summary>
	/// How a component caches its output: not at all, when the "ComponentsAutoCache" option allows it, or always.
	/// </summary>
	public enum BXCacheMode
	{
		None,
		Standard,
		Custom
	}
}
