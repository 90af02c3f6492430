using System.IO;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The modules of the distribution installed on one site and uninstalled again, each taking
	/// away what its installer made.
	/// </summary>
	[Collection("Site")]
	public class ModuleUninstallTests
	{
		[Fact]
		public void EachModuleUninstallsItsTablesItsRowAndItsAssembly()
		{
			// The module id and a table its install script makes.
			string[][] modules =
			{
				new[] { "search", "b_Search_Content" },
				new[] { "forum", "b_Forum" },
				new[] { "iblock", "b_IBlock" },
				new[] { "Blog", "b_Blog" },
				new[] { "Advertising", "b_AdvBanner" },
			};
			using (SiteHost site = new SiteHost())
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				site.InstallModule("CommunicationUtility");
				foreach (string[] module in modules)
				{
					site.InstallModule(module[0]);
					Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Modules WHERE ID = N'" + module[0] + "'"));
					Assert.NotEqual(System.DBNull.Value, site.Scalar("SELECT OBJECT_ID(N'" + module[1] + "')"));
				}
				for (int i = modules.Length - 1; i >= 0; i--)
				{
					site.InstallModule(modules[i][0], true);
					Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Modules WHERE ID = N'" + modules[i][0] + "'"));
					Assert.Equal(System.DBNull.Value, site.Scalar("SELECT OBJECT_ID(N'" + modules[i][1] + "')"));
					Assert.False(File.Exists(Path.Combine(site.PhysicalPath, "bin", modules[i][0] + ".dll")));
				}
			}
		}
	}
}
