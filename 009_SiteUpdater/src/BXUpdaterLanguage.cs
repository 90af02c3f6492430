/*
 * Plain record pairing a language identifier and name with a version.
 */
namespace SiteUpdater
{
	public class BXUpdaterLanguage
	{
		public string languageId;
		public BXUpdaterVersion version;
		public string name;
	}
}
