namespace Nordenex.Components
{
	/// <summary>
	/// What a parsed IncludeComponent tag turns into: the component itself or the IncludeComponent control.
	/// </summary>
	public enum ComponentUnserializationMode
	{
		/// <summary>
		/// Stored as ComponentInstance.
		/// </summary>
		Default,
		ComponentInstance,
		IncludeComponentInstance
	}
}
