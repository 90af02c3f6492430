using System;
using System.Xml;

namespace Nordenex.Configuration
{
	/// <summary>
	/// A web.config file loaded as XML, with its sections as editable collections. A section that
	/// the file lacks is created when it is first asked for; <see cref="Save"/> writes the changes
	/// back.
	/// </summary>
	public class BXWebConfig
	{
		private XmlDocument rawDocument;
		private string path;
		private BXXmlHelper helper = new BXXmlHelper();
		private BXConnectionStrings connectionStrings;
		private BXHttpModules httpModules;
		private BXHttpModules webServerModules;
		private BXCompilationAssemblies compilationAssemblies;

		/// <summary>
		/// Loads the file at the physical path.
		/// </summary>
		public void Load(string physicalPath)
		{
			XmlDocument document = new XmlDocument();
			document.PreserveWhitespace = true;
			document.Load(physicalPath);

			rawDocument = document;
			path = physicalPath;
			connectionStrings = null;
			httpModules = null;
			webServerModules = null;
			compilationAssemblies = null;
		}

		/// <summary>
		/// Writes the document back to the file it was loaded from.
		/// </summary>
		public void Save()
		{
			if (rawDocument == null)
				throw new InvalidOperationException("No web.config has been loaded.");

			rawDocument.Save(path);
		}

		/// <summary>
		/// The loaded XML document; edits of it are saved with the sections.
		/// </summary>
		public XmlDocument RawDocument
		{
			get { return rawDocument; }
		}

		/// <summary>
		/// configuration/connectionStrings
		/// </summary>
		public BXConnectionStrings ConnectionStrings
		{
			get { return connectionStrings ?? (connectionStrings = new BXConnectionStrings(EnsureSection(@"configuration\connectionStrings"))); }
		}

		/// <summary>
		/// configuration/system.web/httpModules (the classic pipeline's modules).
		/// </summary>
		public BXHttpModules HttpModules
		{
			get { return httpModules ?? (httpModules = new BXHttpModules(EnsureSection(@"configuration\system.web\httpModules"))); }
		}

		/// <summary>
		/// configuration/system.webServer/modules (the integrated pipeline's modules).
		/// </summary>
		public BXHttpModules WebServerModules
		{
			get { return webServerModules ?? (webServerModules = new BXHttpModules(EnsureSection(@"configuration\system.webServer\modules"))); }
		}

		/// <summary>
		/// configuration/system.web/compilation/assemblies
		/// </summary>
		public BXCompilationAssemblies CompilationAssemblies
		{
			get { return compilationAssemblies ?? (compilationAssemblies = new BXCompilationAssemblies(EnsureSection(@"configuration\system.web\compilation\assemblies"))); }
		}

		private XmlNode EnsureSection(string sectionPath)
		{
			if (rawDocument == null)
				throw new InvalidOperationException("No web.config has been loaded.");

			return helper.EnsureNodeByPath(sectionPath, rawDocument);
		}
	}
}
