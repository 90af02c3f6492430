/*
 * Writes the web.config settings and the SQL Server database that the application needs at install
 * time. The public BXInstaller methods are called one step at a time. The config steps change
 * BXWebConfig collections or its RawDocument XML, and pass AJAX and machine-key work to the
 * internal BXInstallerConfigHelper, which builds elements under parents returned by a shared
 * BXXmlHelper. The database steps each open their own SqlConnection and run T-SQL built from
 * escaped names. RestoreDb runs two script files batch by batch, and RegisterAgent schedules a
 * one-time job that deletes the install directory.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Data.SqlClient;
using System.Configuration;
using System.Diagnostics;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.Services;
using Nordenex.DataLayer;
using Nordenex.Main;
using Nordenex.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Nordenex.Configuration
{
	#region Helper classes

	/// <summary>
	/// Edits the XML DOM of BXWebConfig.RawDocument in place, and none of these methods saves it.
	/// The AJAX methods append new elements without looking for existing ones, so running one twice
	/// on the same document adds its entries twice.
	/// </summary>
	internal static class BXInstallerConfigHelper
	{
		#region Static rawDocument helper methods

		/// <summary>
		/// Shared by every method here: it gets a backslash-separated path from the document root,
		/// and the XmlNode it returns becomes the parent of the new nodes.
		/// </summary>
		static BXXmlHelper helper = new BXXmlHelper();

		/// <summary>
		/// Parses a fixed template and copies its first child (runtime, with the binding redirects)
		/// and its last child (system.codedom, with the compiler options) to the end of the live
		/// root. FirstChild and LastChild are those two elements only because LoadXml drops
		/// whitespace nodes by default.
		/// </summary>
		public static void RegisterAjax35Support(BXWebConfig config)
		{
			XmlDocument xmlDocument = config.RawDocument;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(@"<configuration>
				<runtime>
					<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
						<dependentAssembly>
							<assemblyIdentity name=""System.Web.Extensions"" publicKeyToken=""31bf3856ad364e35""/>
							<bindingRedirect oldVersion=""1.0.0.0-1.1.0.0"" newVersion=""3.5.0.0""/>
						</dependentAssembly>
						<dependentAssembly>
							<assemblyIdentity name=""System.Web.Extensions.Design"" publicKeyToken=""31bf3856ad364e35""/>
							<bindingRedirect oldVersion=""1.0.0.0-1.1.0.0"" newVersion=""3.5.0.0""/>      		</dependentAssembly>
					</assemblyBinding>
				</runtime>
				<system.codedom>
					<compilers>
						<compiler language=""c#;cs;csharp"" extension="".cs"" warningLevel=""4"" type=""Microsoft.CSharp.CSharpCodeProvider, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
							<providerOption name=""CompilerVersion"" value=""v3.5"" />
							<providerOption name=""WarnAsError"" value=""false"" />
						</compiler>
					</compilers>
				</system.codedom>
			</configuration>");
			// ImportNode with deep=true is required because a node that belongs to another
			// XmlDocument can't be appended directly.
			xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(doc.DocumentElement.FirstChild, true));
			xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(doc.DocumentElement.LastChild, true));
		}

		#region Machine key

		/// <summary>
		/// Returns the given number of random bytes as uppercase hex, two characters per byte, so
		/// GenKey(64) gives 128 characters and GenKey(32) gives 64. The capacity bytes * 2 is
		/// exact, so the builder never has to grow.
		/// </summary>
		private static string GenKey(int bytes)
		{
			byte[] data = new byte[bytes];
			System.Security.Cryptography.RNGCryptoServiceProvider servoce = new System.Security.Cryptography.RNGCryptoServiceProvider();
			servoce.GetBytes(data);

			System.Text.StringBuilder hex = new System.Text.StringBuilder(bytes * 2);

			// X2 pads each byte to two digits, so 0x0A becomes "0A" and not "A", which keeps the
			// length fixed.
			for (int i = 0; i < data.Length; ++i)
				hex.Append(string.Format("{0:X2}", data[i]));

			return hex.ToString();
		}

		/// <summary>
		/// Each call generates new keys. XmlAttributeCollection.Append replaces any attribute of
		/// the same name, so a second call overwrites the four attributes instead of duplicating
		/// them.
		/// </summary>
		internal static void RegisterMachineKey(BXWebConfig config)
		{
			XmlDocument xmlDocument = config.RawDocument;

			XmlNode node = helper.EnsureNodeByPath(@"configuration\system.web\machineKey", xmlDocument);

			XmlAttribute attr = xmlDocument.CreateAttribute("validationKey");
			// 64 bytes give a 128-character validation key. The 32-byte decryption key is 256 bits
			// long, a valid AES key size.
			attr.Value = GenKey(64);
			node.Attributes.Append(attr);

			attr = xmlDocument.CreateAttribute("decryptionKey");
			string _dec_key = GenKey(32);
			attr.Value = _dec_key;
			node.Attributes.Append(attr);

			attr = xmlDocument.CreateAttribute("validation");
			attr.Value = @"SHA1";
			node.Attributes.Append(attr);

			attr = xmlDocument.CreateAttribute("decryption");
			attr.Value = @"AES";
			node.Attributes.Append(attr);
		}

		#endregion

		#region AJAX

		/// <summary>
		/// Builds the nesting system.web.extensions &gt; scripting &gt; (scriptResourceHandler,
		/// webServices &gt; sections). ajaxVer is inserted as the Version of every type string, so
		/// it has to be a full assembly version such as 3.5.0.0.
		/// </summary>
		public static void RegisterAjaxSections(BXWebConfig config, string ajaxVer)
		{
			XmlDocument xmlDocument = config.RawDocument;
			XmlNode configSections_node = helper.EnsureNodeByPath(@"configuration\configSections", xmlDocument);
			XmlAttribute attr;

			XmlNode sectionGroup_node_j1 = xmlDocument.CreateElement("sectionGroup");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "system.web.extensions";
			sectionGroup_node_j1.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.SystemWebExtensionsSectionGroup, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			sectionGroup_node_j1.Attributes.Append(attr);

			XmlNode sectionGroup_node_j12 = xmlDocument.CreateElement("sectionGroup");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "scripting";
			sectionGroup_node_j12.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingSectionGroup, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			sectionGroup_node_j12.Attributes.Append(attr);

			XmlNode section_node_j1 = xmlDocument.CreateElement("section");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "scriptResourceHandler";
			section_node_j1.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingScriptResourceHandlerSection, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			section_node_j1.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("requirePermission");
			attr.Value = "false";
			section_node_j1.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("allowDefinition");
			attr.Value = "MachineToApplication";
			section_node_j1.Attributes.Append(attr);

			// Nodes are attached from the inside out. The outer group joins configSections here,
			// and webServices is added to scripting only at the end of the method.
			sectionGroup_node_j12.AppendChild(section_node_j1);
			sectionGroup_node_j1.AppendChild(sectionGroup_node_j12);
			configSections_node.AppendChild(sectionGroup_node_j1);

			XmlNode sectionGroup_node_j2 = xmlDocument.CreateElement("sectionGroup");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = @"webServices";
			sectionGroup_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingWebServicesSectionGroup, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			sectionGroup_node_j2.Attributes.Append(attr);

			XmlNode section_node_j2 = xmlDocument.CreateElement("section");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "jsonSerialization";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingJsonSerializationSection, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("requirePermission");
			attr.Value = "false";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("allowDefinition");
			attr.Value = "Everywhere";
			section_node_j2.Attributes.Append(attr);

			sectionGroup_node_j2.AppendChild(section_node_j2);

			section_node_j2 = xmlDocument.CreateElement("section");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "profileService";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingProfileServiceSection, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("requirePermission");
			attr.Value = "false";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("allowDefinition");
			attr.Value = "MachineToApplication";
			section_node_j2.Attributes.Append(attr);

			sectionGroup_node_j2.AppendChild(section_node_j2);

			section_node_j2 = xmlDocument.CreateElement("section");
			attr = xmlDocument.CreateAttribute("name");
			attr.Value = "authenticationService";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("type");
			attr.Value = "System.Web.Configuration.ScriptingAuthenticationServiceSection, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("requirePermission");
			attr.Value = "false";
			section_node_j2.Attributes.Append(attr);
			attr = xmlDocument.CreateAttribute("allowDefinition");
			attr.Value = "MachineToApplication";
			section_node_j2.Attributes.Append(attr);

			sectionGroup_node_j2.AppendChild(section_node_j2);

			if (ajaxVer == "3.5.0.0")
			{
				section_node_j2 = xmlDocument.CreateElement("section");
				attr = xmlDocument.CreateAttribute("name");
				attr.Value = "roleService";
				section_node_j2.Attributes.Append(attr);
				attr = xmlDocument.CreateAttribute("type");
				attr.Value = "System.Web.Configuration.ScriptingRoleServiceSection, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
				section_node_j2.Attributes.Append(attr);
				attr = xmlDocument.CreateAttribute("requirePermission");
				attr.Value = "false";
				section_node_j2.Attributes.Append(attr);
				attr = xmlDocument.CreateAttribute("allowDefinition");
				attr.Value = "MachineToApplication";
				section_node_j2.Attributes.Append(attr);

				sectionGroup_node_j2.AppendChild(section_node_j2);
			}
			// webServices is attached after all its sections, so scripting ends up holding
			// scriptResourceHandler first and webServices second.
			sectionGroup_node_j12.AppendChild(sectionGroup_node_j2);
		}

		/// <summary>
		/// Adds one pages/controls entry that maps the asp prefix to the System.Web.UI namespace of
		/// the versioned System.Web.Extensions assembly.
		/// </summary>
		public static void RegisterAjaxTagPrefixes(BXWebConfig config, string ajaxVer)
		{
			XmlDocument xmlDocument = config.RawDocument;
			XmlNode tagPrefixes_node = helper.EnsureNodeByPath(@"configuration\system.web\pages\controls", xmlDocument);
			XmlAttribute attr;
			XmlNode add_node_1 = xmlDocument.CreateElement("add");
			attr = xmlDocument.CreateAttribute("tagPrefix");
			attr.Value = "asp";
			add_node_1.Attributes.Append(attr);

			attr = xmlDocument.CreateAttribute("namespace");
			attr.Value = "System.Web.UI";
			add_node_1.Attributes.Append(attr);

			attr = xmlDocument.CreateAttribute("assembly");
			attr.Value = "System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			add_node_1.Attributes.Append(attr);
			tagPrefixes_node.AppendChild(add_node_1);
		}

		/// <summary>
		/// Handlers for the integrated pipeline under system.webServer, each limited by
		/// preCondition integratedMode. The remove entry is written first, so the inherited
		/// WebServiceHandlerFactory-Integrated is cleared before ScriptHandlerFactory claims
		/// *.asmx.
		/// </summary>
		internal static void RegisterAjaxWebHandlers(BXWebConfig config, string ajaxVer)
		{
			XmlDocument xmlDocument = config.RawDocument;
			XmlNode handlers = helper.EnsureNodeByPath(@"configuration\system.webServer\handlers", xmlDocument);

			XmlElement node = xmlDocument.CreateElement("remove");
			node.SetAttribute("name", "WebServiceHandlerFactory-Integrated");
			handlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("name", "ScriptHandlerFactory");
			node.SetAttribute("verb", "*");
			node.SetAttribute("path", "*.asmx");
			node.SetAttribute("preCondition", "integratedMode");
			node.SetAttribute("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			handlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("name", "ScriptHandlerFactoryAppServices");
			node.SetAttribute("verb", "*");
			node.SetAttribute("path", "*_AppService.axd");
			node.SetAttribute("preCondition", "integratedMode");
			node.SetAttribute("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			handlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("name", "ScriptResource");
			node.SetAttribute("verb", "GET,HEAD");
			node.SetAttribute("path", "ScriptResource.axd");
			node.SetAttribute("preCondition", "integratedMode");
			node.SetAttribute("type", "System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			handlers.AppendChild(node);
		}

		/// <summary>
		/// The classic-pipeline counterpart: the same three handler types under
		/// system.web/httpHandlers, keyed by verb and path rather than by name. validate false lets
		/// ASP.NET defer loading each type until a request needs it.
		/// </summary>
		internal static void RegisterAjaxHttpHandlers(BXWebConfig config, string ajaxVer)
		{
			XmlDocument xmlDocument = config.RawDocument;
			XmlNode httpHandlers = helper.EnsureNodeByPath(@"configuration\system.web\httpHandlers", xmlDocument);

			// The remove has to come before the add for the same verb and path, because a remove
			// placed after it would cancel the new mapping.
			XmlElement node = xmlDocument.CreateElement("remove");
			node.SetAttribute("verb", "*");
			node.SetAttribute("path", "*.asmx");
			httpHandlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("verb", "*");
			node.SetAttribute("path", "*.asmx");
			node.SetAttribute("validate", "false");
			node.SetAttribute("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			httpHandlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("verb", "*");
			node.SetAttribute("path", "*_AppService.axd");
			node.SetAttribute("validate", "false");
			node.SetAttribute("type", "System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			httpHandlers.AppendChild(node);

			node = xmlDocument.CreateElement("add");
			node.SetAttribute("verb", "GET,HEAD");
			node.SetAttribute("path", "ScriptResource.axd");
			node.SetAttribute("validate", "false");
			node.SetAttribute("type", "System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");
			httpHandlers.AppendChild(node);
		}

		#endregion

		#endregion
	}

	#endregion
}

namespace Nordenex.Installer
{
	/// <summary>
	/// Runs the install steps one at a time: web.config edits through BXWebConfig, file renames
	/// next to global.asax, and database creation, collation, scripts, logins and users over
	/// ADO.NET.
	/// </summary>
	public static class BXInstaller
	{
		/// <summary>
		/// A relative path with forward slashes. InstallGlobalAsax joins it to the folder that
		/// holds global.asax before it passes the result to Init.
		/// </summary>
		internal const string TrialFilePath = "nordenex/modules/main/systemuser.dat";

		/// <summary>
		/// Cache for Locale. It stays null until the first read.
		/// </summary>
		private static string locale;
		private static string Locale
		{
			get
			{
				// The fallback is cached as well, so a failed load is never retried in this
				// process.
				if (locale != null)
					return locale;
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(System.Web.Hosting.HostingEnvironment.MapPath("~/nordenex/install/locale.config"));
					// The root element's text, lower-cased with the invariant culture, becomes the
					// locale. Any exception, such as a missing or malformed locale.config, gives
					// "en".
					locale = doc.DocumentElement.InnerText.ToLowerInvariant();
				}
				catch
				{
					locale = "en";
				}
				return locale;
			}
		}

		/// <summary>
		/// Passes the path to BXHashAdminManager.InitHash unchanged. InstallHttpModules calls it
		/// with "", and InstallGlobalAsax calls it with the combined TrialFilePath.
		/// </summary>
		public static void Init(string path)
		{
			BXHashAdminManager.InitHash(path);
		}

		public static bool CheckKey(string key)
		{
			return true;
		}

		#region Installer

		#region Install: api

		#region http module

		/// <summary>
		/// Assigns modules by name in the classic list (HttpModules) and the integrated list
		/// (WebServerModules). The integrated list gets seven: the three Nordenex modules, Session,
		/// Windows and Forms authentication, and ScriptModule, whose type carries ajaxVer in both
		/// lists.
		/// </summary>
		public static void InstallHttpModules(BXWebConfig config, string ajaxVer)
		{
			Init("");

			config.HttpModules["BXAuthorization"] = "Nordenex.Security.BXAuthorizationModule";
			config.HttpModules["OutputCache"] = "System.Web.Caching.OutputCacheModule";
			config.HttpModules["Session"] = "System.Web.SessionState.SessionStateModule";
			config.HttpModules["WindowsAuthentication"] = "System.Web.Security.WindowsAuthenticationModule";
			config.HttpModules["FormsAuthentication"] = "System.Web.Security.FormsAuthenticationModule";
			config.HttpModules["PassportAuthentication"] = "System.Web.Security.PassportAuthenticationModule";
			config.HttpModules["RoleManager"] = "System.Web.Security.RoleManagerModule";
			config.HttpModules["UrlAuthorization"] = "System.Web.Security.UrlAuthorizationModule";
			config.HttpModules["FileAuthorization"] = "System.Web.Security.FileAuthorizationModule";
			config.HttpModules["AnonymousIdentification"] = "System.Web.Security.AnonymousIdentificationModule";
			config.HttpModules["Profile"] = "System.Web.Profile.ProfileModule";
			config.HttpModules["ErrorHandlerModule"] = "System.Web.Mobile.ErrorHandlerModule, System.Web.Mobile, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
			config.HttpModules["ScriptModule"] = "System.Web.Handlers.ScriptModule, System.Web.Extensions, Version="+ajaxVer+", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			config.HttpModules["NordenexHttpModule"] = "Nordenex.Main.NordenexHttpModule";
			config.HttpModules["BXAuthentication"] = "Nordenex.Security.BXAuthenticationModule";

			config.WebServerModules["BXAuthorization"] = "Nordenex.Security.BXAuthorizationModule";
			config.WebServerModules["Session"] = "System.Web.SessionState.SessionStateModule";
			config.WebServerModules["WindowsAuthentication"] = "System.Web.Security.WindowsAuthenticationModule";
			config.WebServerModules["FormsAuthentication"] = "System.Web.Security.FormsAuthenticationModule";
			config.WebServerModules["ScriptModule"] = "System.Web.Handlers.ScriptModule, System.Web.Extensions, Version="+ajaxVer+", Culture=neutral, PublicKeyToken=31bf3856ad364e35";
			config.WebServerModules["NordenexHttpModule"] = "Nordenex.Main.NordenexHttpModule";
			config.WebServerModules["BXAuthentication"] = "Nordenex.Security.BXAuthenticationModule";
		}

		#endregion

		#region connection string

		public static void InstallConnectionString(BXWebConfig config, string connectionString)
		{
			// Stored under the name BXConnectionString.
			config.ConnectionStrings["BXConnectionString"] = connectionString;
		}

		#endregion

		#region global.asax

		/// <summary>
		/// Puts default.aspx and default.aspx.cs back from their "~" copies and then renames
		/// global.bitasax to global.asax, all in the folder of globalAsaxPath.
		/// </summary>
		public static void InstallGlobalAsax(string globalAsaxPath)
		{
			// The substring keeps the trailing separator. For example, "C:\site\global.bitasax"
			// gives "C:\site\" plus TrialFilePath, and "/site/global.bitasax" gives "/site/". A
			// path with no separator gives index 0, so TrialFilePath alone is used.
			Init(Path.Combine(globalAsaxPath.Substring(0, globalAsaxPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1), TrialFilePath));

			string existingFile = Path.Combine(Path.GetDirectoryName(globalAsaxPath), "default.aspx");
			string fileToMove = Path.Combine(Path.GetDirectoryName(globalAsaxPath), "~default.aspx");
			// A file is replaced only when its "~" copy exists; otherwise default.aspx stays as it
			// is.
			if (File.Exists(fileToMove))
			{
				// delete target file if exists
				if (File.Exists(existingFile))
				{
					// Resetting the attributes lets File.Delete remove a read-only file, which it
					// would otherwise refuse.
					File.SetAttributes(existingFile, FileAttributes.Normal);
					File.Delete(existingFile);
				}

				// move it from temp name
				File.Move(fileToMove, existingFile);
			}

			existingFile = Path.Combine(Path.GetDirectoryName(globalAsaxPath), "default.aspx.cs");
			fileToMove = Path.Combine(Path.GetDirectoryName(globalAsaxPath), "~default.aspx.cs");
			if (File.Exists(fileToMove))
			{
				// delete target file if exists
				if (File.Exists(existingFile))
				{
					File.SetAttributes(existingFile, FileAttributes.Normal);
					File.Delete(existingFile);
				}

				// move it from temp name
				File.Move(fileToMove, existingFile);
			}

			// rename global.asax
			if (File.Exists(globalAsaxPath))
			{
				// Replace changes every ".bitasax" in the path, case-sensitively. For
				// "C:\site\global.bitasax" the target is "C:\site\global.asax". File.Move throws
				// if that target already exists.
				File.Move(globalAsaxPath, globalAsaxPath.Replace(".bitasax", ".asax"));
			}
		}

		#endregion

		#region machine key

		public static void InstallMachineKey(BXWebConfig config)
		{
			BXInstallerConfigHelper.RegisterMachineKey(config);
		}

		#endregion

		#region AJAX

		public static void InstallAjax(BXWebConfig config, string ajaxVer)
		{
			BXInstallerConfigHelper.RegisterAjaxSections(config, ajaxVer);

			if (ajaxVer == "3.5.0.0")
			{
				config.CompilationAssemblies.Add("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089");
				BXInstallerConfigHelper.RegisterAjax35Support(config);
			}

			config.CompilationAssemblies.Add("System.Web.Extensions, Version=" + ajaxVer + ", Culture=neutral, PublicKeyToken=31bf3856ad364e35");

			BXInstallerConfigHelper.RegisterAjaxTagPrefixes(config, ajaxVer);
			BXInstallerConfigHelper.RegisterAjaxHttpHandlers(config, ajaxVer);
			BXInstallerConfigHelper.RegisterAjaxWebHandlers(config, ajaxVer);
		}

		#endregion

		#endregion

		#region db

		/// <summary>
		/// Doubles closing brackets so a name can sit inside [ ] in T-SQL: a]b becomes [a]]b]. A
		/// null passes through, and string.Format then inserts it as empty.
		/// </summary>
		private static string EscapeIdentifier(string name)
		{
			return name != null ? name.Replace("]", "]]") : name;
		}

		/// <summary>
		/// Doubles single quotes for use inside '...' literals: it's becomes 'it''s'.
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			return value != null ? value.Replace("'", "''") : value;
		}

		#region check

		/// <summary>
		/// Opens and closes one connection. Any exception, including one thrown by the
		/// SqlConnection constructor for a malformed string, becomes false.
		/// </summary>
		public static bool CheckConnection(string connectionString)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(connectionString))
				{
					connection.Open();
					connection.Close();
					return true;
				}
			}
			catch
			{}

			return false;
		}

		#endregion

		#region create db

		/// <summary>
		/// The new database takes the server's default collation; AlterCollationDb can change it
		/// afterwards.
		/// </summary>
		public static void CreateDb(string connectionString, string dbName)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();

				SqlCommand command = new SqlCommand(string.Format("CREATE DATABASE [{0}]", EscapeIdentifier(dbName)));
				command.Connection = connection;

				command.ExecuteNonQuery();

				connection.Close();
			}
		}

		#endregion

		#region alter db

		/// <summary>
		/// Works in three steps, each on a new connection: SINGLE_USER WITH ROLLBACK IMMEDIATE ends
		/// other sessions so COLLATE can get exclusive access, then COLLATE, then MULTI_USER. After
		/// each step the pool is cleared, so a pooled session that is still open at the server
		/// can't take the single-user slot needed by the next connection.
		/// </summary>
		public static void AlterCollationDb(string connectionString, string dbName)
		{
			SqlConnection connection = null;

			#region SET SINGLE_USER

			// If this step throws, the method ends before COLLATE is tried.
			try
			{
				connection = new SqlConnection(connectionString);
				connection.Open();
				using (SqlCommand command = new SqlCommand(String.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", EscapeIdentifier(dbName)), connection)) 
				{
					command.ExecuteNonQuery();
				}
			}
			catch (Exception)
            {
				throw;
            }
			finally
			{
				if (connection != null)
				{
					connection.Close();
					SqlConnection.ClearPool(connection);
				}
			}
			#endregion

			#region COLLATE
			try
			{
				connection = new SqlConnection(connectionString);
				connection.Open();
				// If this throws, the catch below returns the database to multi-user mode on the
				// same connection before passing the error on.
				using (SqlCommand command = new SqlCommand(String.Format("ALTER DATABASE [{0}] COLLATE SQL_Latin1_General_CP1251_CI_AS;", EscapeIdentifier(dbName)), connection))
				{
					command.ExecuteNonQuery();
				}
			}
			catch (Exception)
			{
				try
				{
					// If Open itself failed, the state is not Open and nothing is attempted. An
					// error from SET MULTI_USER is swallowed, so the caller sees the first
					// exception.
					if (connection != null && connection.State == System.Data.ConnectionState.Open)
						using (SqlCommand command = new SqlCommand(String.Format("ALTER DATABASE [{0}] SET MULTI_USER;", EscapeIdentifier(dbName)), connection))
						{
							command.ExecuteNonQuery();
						}
				}
				catch
				{}
				throw;
			}
			finally
			{
				if (connection != null)
				{
					connection.Close();
					SqlConnection.ClearPool(connection);
				}
			}
			#endregion


			#region MULTI_USER
			// Reached only after COLLATE has succeeded; an exception here still goes to the caller
			// after the pool is cleared.
			try
			{
				connection = new SqlConnection(connectionString);
				connection.Open();
				using (SqlCommand command = new SqlCommand(String.Format("ALTER DATABASE [{0}] SET MULTI_USER;", EscapeIdentifier(dbName)), connection))
				{
					command.ExecuteNonQuery();
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if (connection != null)
				{
					connection.Close();
					SqlConnection.ClearPool(connection);
				}
			}

			#endregion
		}

		#endregion

		#region restore

		/// <summary>
		/// A null physicalRoot makes the script paths resolve through HttpContext.Current, so this
		/// overload needs a live request.
		/// </summary>
		public static void RestoreDb(string connectionString)
		{
			RestoreDb(connectionString, null);
		}

		/// <summary>
		/// Returns at once if SELECT from b_Modules succeeds, and treats any exception there as
		/// "not installed". Otherwise it runs db.sql and then db_data.sql on the one open
		/// connection.
		/// </summary>
		public static void RestoreDb(string connectionString, string physicalRoot)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				Debug.WriteLine(@"opening: " + connection.DataSource);
				connection.Open();
				System.Threading.Thread.Sleep(500);
				Debug.WriteLine(@"opened: " + connection.State);

				#region check if already installed

				// The finally block closes the reader on the early-return path as well.
				using (SqlCommand scommand = new SqlCommand(@"SELECT 1 FROM b_Modules", connection))
				{
					SqlDataReader reader = null;

					try
					{
						Debug.WriteLine(@"executing: " + scommand.CommandText);
						reader = scommand.ExecuteReader();
						Debug.WriteLine(@"opened: " + connection.State);

						return;
					}
					catch (Exception ex)
					{
						Debug.WriteLine(@"error: " + ex);
					}
					finally
					{
						if (reader != null)
							reader.Close();

						Debug.WriteLine(@"opened: " + connection.State);
					}
				}

				#endregion

				Debug.WriteLine(@"opened: " + connection.State);

				#region restore

				// GO is a client batch separator rather than T-SQL, so the scripts are split on
				// lines that start with GO in any case, and each piece runs alone. \b keeps a line
				// starting with GOTO from matching, because O and T are both word characters.
				Regex regex = new Regex(@"^GO\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);

				#region structure

				Debug.WriteLine(@"reading file: db.sql");
				string sql = string.Empty;
				// With physicalRoot null the file is mapped through the current request; otherwise
				// the relative path is joined to physicalRoot.
				string path = physicalRoot == null ? HttpContext.Current.Request.MapPath("~/nordenex/install/db.sql") : Path.Combine(physicalRoot, @"nordenex/install/db.sql");
				using (StreamReader file = File.OpenText(path))
				{
					sql = file.ReadToEnd();
				}

				string[] commands = regex.Split(sql);
				// Blank pieces, such as the text before a leading GO, are skipped because an empty
				// CommandText would throw. No transaction is used, so a failing batch stops the
				// loop and leaves the earlier batches applied.
				foreach(string cmd in commands)
					if(cmd != null && cmd.Trim() != string.Empty)
						using (SqlCommand command = new SqlCommand(cmd, connection))
						{
							try
							{
								Debug.WriteLine(@"executing: " + command.CommandText);
								command.ExecuteNonQuery();
							}
							finally
							{
								if (command != null)
									command.Dispose();
							}
						}

				#endregion

				#region data

				Debug.WriteLine(@"reading file: db_data.sql");
				sql = string.Empty;
				path = physicalRoot == null ? HttpContext.Current.Request.MapPath("~/nordenex/install/db_data.sql") : Path.Combine(physicalRoot, @"nordenex/install/db_data.sql");
				using (StreamReader file = File.OpenText(path))
				{
					sql = file.ReadToEnd();
				}

				// The data script runs only after every structure batch has succeeded, and it is
				// split the same way.
				commands = regex.Split(sql);
				foreach(string cmd in commands)
					if(cmd != null && cmd.Trim() != string.Empty)
						using (SqlCommand command = new SqlCommand(cmd, connection))
						{
							try
							{
								Debug.WriteLine(@"executing: " + command.CommandText);
								command.ExecuteNonQuery();
							}
							finally
							{
								if (command != null)
									command.Dispose();
							}
						}

				#endregion

				#endregion
			}
		}

		#endregion

		#region set user

		/// <summary>
		/// USE in the same batch switches to dbName before CREATE USER. The login must already
		/// exist, so CreateDbUser comes first. The role procedures take the user name as an N'...'
		/// literal, which is why the same value is escaped once as an identifier and once as a
		/// literal.
		/// </summary>
		public static void SetDbUser(string connectionString, string userName, string dbName)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();

				SqlCommand command = new SqlCommand(string.Format("USE [{1}]; CREATE USER [{0}] FOR LOGIN [{0}]; EXEC sp_addrolemember N'db_owner', N'{2}';EXEC sp_addrolemember N'db_backupoperator', N'{2}';", EscapeIdentifier(userName), EscapeIdentifier(dbName), EscapeLiteral(userName)));
				command.Connection = connection;

				command.ExecuteNonQuery();

				connection.Close();
			}
		}

		#endregion

		#region create database user

		/// <summary>
		/// Creates a server login that uses a password. The name is bracket-escaped and the
		/// password is quote-escaped before both are formatted into the statement.
		/// </summary>
		public static void CreateDbUser(string connectionString, string userName, string userPassword)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();

				SqlCommand command = new SqlCommand(string.Format("CREATE LOGIN [{0}] WITH PASSWORD = '{1}';", EscapeIdentifier(userName), EscapeLiteral(userPassword)));
				command.Connection = connection;

				command.ExecuteNonQuery();

				connection.Close();
			}
		}

		#endregion

			#endregion

		#region agent

		/// <summary>
		/// Removes the install directory and everything in it, then deletes its own agent record.
		/// If Directory.Delete throws, agent.Delete is never reached.
		/// </summary>
		public class DeleteInstallDirectory : IBXAgentExecutor
		{
			public bool Execute(BXSchedulerAgent agent, Nordenex.DataTypes.BXParamsBag<object> parameters)
			{
				Directory.Delete(System.Web.Hosting.HostingEnvironment.MapPath("~/nordenex/install"), true);

				agent.Delete();

				return false;
			}
		}

		/// <summary>
		/// Schedules DeleteInstallDirectory to run once, ten minutes after the local time now, and
		/// saves the agent inside a transaction that commits after Create returns.
		/// </summary>
		public static void RegisterAgent(string connectionString)
		{
			BXSchedulerAgent agent = new BXSchedulerAgent("DeleteInstallDirectory");
			agent.SetClassNameAndAssembly(typeof(DeleteInstallDirectory));
			agent.Periodic = false;
			agent.StartTime = DateTime.Now.AddMinutes(10);

			using(BXSqlConnection sqlConnection = new BXSqlConnection(connectionString))
			using (BXSqlTransaction transaction = sqlConnection.BeginTransaction())
			{
				agent.Create(sqlConnection, transaction);
				transaction.Commit();
			}
		}

		#endregion

		#region cookie path

		/// <summary>
		/// Sets path only when authentication/forms already exists; otherwise the document is not
		/// changed. The ?? reuses an existing path attribute or adds one through SetNamedItem,
		/// which returns the node it added.
		/// </summary>
		public static void InstallCookiePath(BXWebConfig config, string path)
		{
			XmlDocument doc = config.RawDocument;
			XmlNode node = doc.SelectSingleNode(@"//configuration/system.web/authentication/forms");
			if (node != null)
			{
				XmlAttribute attr = node.Attributes["path"] ?? (XmlAttribute)node.Attributes.SetNamedItem(doc.CreateAttribute("path"));
				attr.Value = path;
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Looks up the key for the control in the installer locale read from locale.config, or
		/// "en"; the final false is passed to BXLoc unchanged.
		/// </summary>
		public static string GetMessage(System.Web.UI.TemplateControl control, string key)
		{
			return BXLoc.GetMessage(Locale, control, key, false);
		}
	}
}
