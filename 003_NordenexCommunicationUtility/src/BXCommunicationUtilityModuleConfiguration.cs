/*
 * Holds the module's fixed identifier and derived path; the name and description are localized
 * messages read through the module. Id comes from the ConstantId constant, so Path can be computed
 * from it when the class initializes.
 */
namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Предоставляет константные настройки модуля.
	/// </summary>
	public static class BXCommunicationUtilityModuleConfiguration
	{
		/// <summary>
		/// Looked up again on every access rather than cached.
		/// </summary>
		public static string Name {
			get { return BXCommunicationUtilityModule.GetMessage("Module.Name"); }
		}

		public static string Description {
			get { return BXCommunicationUtilityModule.GetMessage("Module.Description"); }
		}


		/// <summary>
		/// Id модуля.
		/// </summary>
		public static readonly string Id = ConstantId;

		/// <summary>
		/// Путь к модулю.
		/// </summary>
		public static readonly string Path = Nordenex.Configuration.BXConfigurationUtility.GetModulePath(Id);


		// internal fields -----------------------------------------------------

		internal const string ConstantId = "CommunicationUtility";

	}
}
