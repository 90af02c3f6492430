using System;

namespace Nordenex.UI
{
	/// <summary>
	/// Options of a parameter view registrator.
	/// </summary>
	[Flags]
	public enum BXComponentParameterViewRegistrationOptionsFlags
	{
		None = 0,
		/// <summary>
		/// The registrator leaves out the parameter's values and the selected ones.
		/// </summary>
		SkipValueHandling = 1
	}
}
