/*
 * Plain record pairing a help identifier and name with a version.
 */
namespace SiteUpdater
{
	public class BXUpdaterHelp
	{
		public string helpId;
		public BXUpdaterVersion version;
		public string name;
	}
}
