/*
 * Exercises the installer against SQL Server and a scratch folder, and the trial check against the
 * shared site's stamp file. The database test makes a catalog with a fresh name through master. It
 * adds and maps a login, changes the collation, restores the install data twice and registers the
 * cleanup agent. It then counts rows to show each step left exactly one record. The config test
 * edits a temporary web.config and reads the saved XML back. The trial test moves the stamp back
 * and checks that work stops for every trial flag value. A finally block restores both files so
 * that later tests of the collection get a working site.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using Nordenex.Configuration;
using Nordenex.Installer;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	[Collection("Site")]
	public class InstallerAndTrialTests
	{
		private readonly SiteHost site;

		public InstallerAndTrialTests(SiteHost site)
		{
			this.site = site;
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
		}

		[Fact]
		public void InstallerCreatesAndRestoresADatabaseOnceAndRegistersItsAgent()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(site.ConnectionString);
			// Eight hex characters of a new Guid give each run its own catalog name.
			builder.InitialCatalog = "nordenex_install_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string connectionString = builder.ToString();
			// The builder is switched to master only after the target string is taken, so the
			// server-level calls below connect to master while connectionString still names the
			// new catalog.
			builder.InitialCatalog = "master";

			// The catalog does not exist yet, so the check must fail before CreateDb.
			Assert.False(BXInstaller.CheckConnection(connectionString));
			BXInstaller.CreateDb(builder.ToString(), new SqlConnectionStringBuilder(connectionString).InitialCatalog);
			// Clearing the pools makes the next check open a new connection instead of reusing
			// pooled state from the failed attempt.
			SqlConnection.ClearAllPools();
			Assert.True(BXInstaller.CheckConnection(connectionString));

			string master = builder.ToString();
			string login = "nx" + Guid.NewGuid().ToString("N").Substring(0, 8);
			BXInstaller.CreateDbUser(master, login, "Login!123");
			// A second creation of the same login raises SqlException, so CreateDbUser does not
			// pass over an existing login.
			Assert.Throws<SqlException>(() => BXInstaller.CreateDbUser(master, login, "Login!123"));
			BXInstaller.SetDbUser(master, login, new SqlConnectionStringBuilder(connectionString).InitialCatalog);
			BXInstaller.AlterCollationDb(master, new SqlConnectionStringBuilder(connectionString).InitialCatalog);
			// Single-user mode has ended the pooled sessions in the database.
			SqlConnection.ClearAllPools();

			// RestoreDb runs twice on purpose: the counts below expect one module row and one
			// admin user, so a repeated restore must not add duplicates.
			BXInstaller.RestoreDb(connectionString, site.PhysicalPath);
			BXInstaller.RestoreDb(connectionString, site.PhysicalPath);
			// The new connection string reaches the delegate as its argument. The last count
			// expects RegisterAgent to leave one non-periodic DeleteInstallDirectory job.
			site.Run(cs => { BXInstaller.RegisterAgent(cs); return null; }, connectionString);

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM b_Modules", connection).ExecuteScalar());
				Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM b_Users WHERE UserName = N'admin'", connection).ExecuteScalar());
				Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM b_Scheduler WHERE name = N'DeleteInstallDirectory' AND periodic = 0", connection).ExecuteScalar());
			}
		}

		[Fact]
		public void InstallerWritesTheWebConfigAndSwapsInTheGlobalAsax()
		{
			string folder = Path.Combine(Path.GetTempPath(), "nordenex-install-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string webConfig = Path.Combine(folder, "web.config");
			// A minimal config with forms authentication gives InstallCookiePath a forms element
			// to set the path on.
			File.WriteAllText(webConfig, "<?xml version=\"1.0\"?><configuration><system.web><authentication mode=\"Forms\"><forms loginUrl=\"~/login.aspx\" /></authentication></system.web></configuration>");
			File.WriteAllText(Path.Combine(folder, "global.bitasax"), "<%@ Application Language=\"C#\" %>");
			File.WriteAllText(Path.Combine(folder, "default.aspx"), "old");
			// After InstallGlobalAsax, default.aspx must hold the text of ~default.aspx, so the
			// page is swapped along with the application file.
			File.WriteAllText(Path.Combine(folder, "~default.aspx"), "new");

			site.Run(path =>
			{
				BXWebConfig config = new BXWebConfig();
				config.Load(Path.Combine(path, "web.config"));
				// The Install calls work on the loaded config; the file is read back only after
				// Save.
				BXInstaller.InstallConnectionString(config, "Data Source=127.0.0.1,1;Initial Catalog=x");
				BXInstaller.InstallHttpModules(config, "4.0.0.0");
				BXInstaller.InstallMachineKey(config);
				BXInstaller.InstallCookiePath(config, "/site/");
				config.Save();
				BXInstaller.InstallGlobalAsax(Path.Combine(path, "global.bitasax"));
				return null;
			}, folder);

			XmlDocument saved = new XmlDocument();
			saved.Load(webConfig);
			Assert.Equal("Data Source=127.0.0.1,1;Initial Catalog=x", saved.SelectSingleNode("//connectionStrings/add[@name='BXConnectionString']/@connectionString").Value);
			Assert.Equal("Nordenex.Security.BXAuthorizationModule", saved.SelectSingleNode("//system.web/httpModules/add[@name='BXAuthorization']/@type").Value);
			Assert.Equal("Nordenex.Main.NordenexHttpModule", saved.SelectSingleNode("//system.webServer/modules/add[@name='NordenexHttpModule']/@type").Value);
			// The generated validation key is expected to be 128 characters long.
			Assert.Equal(128, saved.SelectSingleNode("//system.web/machineKey/@validationKey").Value.Length);
			Assert.Equal("/site/", saved.SelectSingleNode("//system.web/authentication/forms/@path").Value);
			Assert.True(File.Exists(Path.Combine(folder, "global.asax")));
			// global.bitasax is renamed and not copied: global.asax appears and the source is
			// gone.
			Assert.False(File.Exists(Path.Combine(folder, "global.bitasax")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "default.aspx")));
		}

		[Fact]
		public void AlteredTrialStampStopsTheWorkWhateverTheTrialFlagSaysUntilItIsRestored()
		{
			string stampFile = Path.Combine(site.PhysicalPath, "nordenex/modules/main/systemuser.dat");
			string configFile = Path.Combine(site.PhysicalPath, "nordenex/modules/main/module.config");
			string stamp = File.ReadAllText(stampFile);
			// Both files are read up front so the finally block can write back their exact text.
			string config = File.ReadAllText(configFile);
			// Before any change, CalcLeft reports a limited install with 30 days left, and Check
			// returns without throwing.
			Assert.Equal("True 30", site.Run(_ =>
			{
				int days;
				bool limited = BXHashAdminManager.CalcLeft(out days);
				BXHashAdminManager.Check();
				return limited + " " + days;
			}));

			// The stamp starts with a tick count that ends at the first colon. Subtracting 31 days
			// of ticks moves that start past the 30 days and keeps the rest of the text, so T:rest
			// becomes (T minus 31 days of ticks):rest.
			long start = long.Parse(stamp.Substring(0, stamp.IndexOf(':')));
			File.WriteAllText(stampFile, (start - TimeSpan.FromDays(31).Ticks) + stamp.Substring(stamp.IndexOf(':')));
			try
			{
				// The trial flag is set to Y, set to N, and removed. Each time the altered stamp
				// must still give True, 0 days and a BXSecurityException, so no flag value
				// overrides the stamp.
				foreach (string flag in new[] { "<trial>Y</trial>", "<trial>N</trial>", "" })
				{
					File.WriteAllText(configFile, config.Replace("<trial>Y</trial>", flag));
					Assert.Equal("True 0 stopped", site.Run(_ =>
					{
						int days;
						bool limited = BXHashAdminManager.CalcLeft(out days);
						try
						{
							BXHashAdminManager.Check();
							return limited + " " + days + " passed";
						}
						catch (Nordenex.Security.BXSecurityException)
						{
							return limited + " " + days + " stopped";
						}
					}));
				}
				// While the stamp is altered, the home page itself fails with 500.
				Assert.Equal(500, site.Request("GET", "/Default.aspx").Status);
			}
			finally
			{
				File.WriteAllText(stampFile, stamp);
				File.WriteAllText(configFile, config);
			}
			// Once both files are back, the site answers 200 again, so the stop lasts only while
			// the stamp is altered.
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
		}
	}
}
