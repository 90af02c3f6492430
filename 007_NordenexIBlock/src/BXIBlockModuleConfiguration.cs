namespace Nordenex.IBlock
{
	/// <summary>
	/// Fixed identity and localized name of the information blocks module.
	/// </summary>
	public static class BXIBlockModuleConfiguration
	{
		/// <summary>
		/// Must match the module id the listener attributes use.
		/// </summary>
		public static readonly string ModuleId = "iblock";

		/// <summary>
		/// The localized name of the module.
		/// </summary>
		public static string Name
		{
			get { return BXIBlockModule.GetMessage("Module.Name"); }
		}
	}
}
