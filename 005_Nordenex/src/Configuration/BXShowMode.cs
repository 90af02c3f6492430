using System;

namespace Nordenex.Configuration
{
	/// <summary>
	/// How the public site is shown to the current user: plain view, edit mode or component configuration.
	/// </summary>
	[Flags]
	public enum BXShowMode
	{
		None = 0,
		View = 1,
		Editor = 2,
		Configurator = 4,
		NonView = Editor | Configurator,
		All = View | Editor | Configurator
	}
}
