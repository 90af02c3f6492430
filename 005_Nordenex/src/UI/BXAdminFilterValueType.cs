namespace Nordenex.UI
{
	/// <summary>
	/// The type an admin filter parses its value to.
	/// </summary>
	public enum BXAdminFilterValueType
	{
		String,
		Integer,
		Float,
		Boolean,
		DateTime
	}
}
