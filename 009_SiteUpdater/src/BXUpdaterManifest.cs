/*
 * Reads and writes the site updater's manifest XML file. The file holds the update state (type,
 * phase, failure flag and count, download source and destination), a temp folder path, and lists
 * of required module and language ids. Load builds an instance for a path and calls ReadXml, which
 * fills State and the other fields from either of two XML layouts. Update writes the current
 * fields back through WriteXml while holding a static lock, clearing the file's attributes first
 * and restoring them afterwards. WriteXml always emits the flat layout, so a file read in the
 * nested layout is rewritten in the flat one.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SiteUpdater
{
    /// <summary>
    /// BXUpdaterManifest represents the information contained in the update manifest XML file.
    /// </summary>
    public class BXUpdaterManifest
    {
        #region Fields

        /// <summary>
        /// Static, so Update calls from every instance in the process run one at a time, even when
        /// they target different file paths.
        /// </summary>
        private static object syncLock = new object();
        
        private string filePath;
        /// <summary>
        /// Stays null until a caller sets it or ReadXml meets at least one requiredModule element;
        /// while it is null, WriteXml leaves out the whole requiredModules element.
        /// </summary>
        private BXUpdaterList<string> requiredModules;
        private BXUpdaterList<string> requiredLanguages;
        private string tempFolder;
        private BXUpdaterState state;

        #endregion

		#region Properties

        /// <summary>
        /// Path to the update manifest file
        /// </summary>
        public string FilePath
        {
            get { return this.filePath; }
            set { this.filePath = value; }
        }

        /// <summary>
        /// List of required modules for the update site
        /// </summary>
        public BXUpdaterList<string> RequiredModules
        {
            get { return this.requiredModules; }
            set { this.requiredModules = value; }
        }

        /// <summary>
        /// List of required languages for the update site
        /// </summary>
        public BXUpdaterList<string> RequiredLanguages
		{
            get { return this.requiredLanguages; }
			set { this.requiredLanguages = value; }
		}

        /// <summary>
        /// The temporary folder will contain temporary files used during the update process, such as a download cache.
        /// </summary>
        public string TempFolder
        {
            get { return this.tempFolder; }
            set { this.tempFolder = value; }
        }

        /// <summary>
        /// The update state represents the current phase of the update process and the update type.
        /// </summary>
        public BXUpdaterState State
		{
            get { return this.state; }
			set { this.state = value; }
		}

		#endregion

		#region Constructors

        /// <summary>
        /// Default initializer.
        /// </summary>
        public BXUpdaterManifest()
        {
            // State is created up front so that ReadXml and WriteXml can dereference it without
            // null checks; FilePath stays null with this constructor, so ReadXml reads nothing
            // because File.Exists returns false for null.
            this.State = new BXUpdaterState();
        }

        /// <summary>
        /// Initializes manifest at a specific file path.
        /// </summary>
        /// <param name="manifestFilePath">Path to the manifest file</param>
        public BXUpdaterManifest(string manifestFilePath)
		{
            this.FilePath = manifestFilePath;
            this.State = new BXUpdaterState();
		}

		#endregion

		#region Methods

        /// <summary>
        /// Reads and returns a update manifest file, or the default manifest if errors occur.
        /// </summary>
        /// <param name="manifestFilePath">Path to a manifest file</param>
        /// <returns>BXUpdaterManifest instance</returns>
        public static BXUpdaterManifest Load(string manifestFilePath)
        {
            Stream s = null;

            try
            {
                // A missing file is not an error here: ReadXml skips parsing and the manifest
                // keeps its default state.
                BXUpdaterManifest updaterVersionManifest = new BXUpdaterManifest(manifestFilePath);
                // If parsing throws, for example on malformed XML or an unknown enum name, the
                // catch below returns a fresh manifest with default state and drops any values
                // already read.
                updaterVersionManifest.ReadXml();
                return updaterVersionManifest;
            }
            catch
            {
                if (s != null) s.Close();
                // return a blank manifest
                return new BXUpdaterManifest(manifestFilePath);
            }
        }

		#region Update

        /// <summary>
        /// Updates the manifest file based on the current state of this object.
        /// </summary>
		public void Update()
		{
			FileAttributes manifestAttrs;
			// The lock keeps the attribute change, the rewrite and the attribute restore together
			// as one step relative to other Update calls.
			lock(syncLock)
			{
				// Unset readonly, hidden and system attributes
                manifestAttrs = BXUpdaterHelper.FileClearAttributes(this.filePath);

				WriteXml();

				// Reset readonly, hidden and system attributes
                BXUpdaterHelper.FileSetAttributes(this.filePath, manifestAttrs);
			}
		}

        /// <summary>
        /// Parses a manifest file and populates the state of this object.
        /// </summary>
		public void ReadXml()
		{
            // When the file does not exist, every field keeps its current value and no exception
            // is raised.
            if (File.Exists(this.filePath))
			{
				// Parse the existing manifest file
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // With DTDs ignored and no resolver, DTD declarations and external references in
                // the file are not followed while parsing.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;
                XPathDocument versionManifestDom;
                // XPathDocument loads the whole document into memory, so the reader can be
                // disposed as soon as the constructor returns.
                using (XmlReader reader = XmlReader.Create(this.filePath, readerSettings))
                    versionManifestDom = new XPathDocument(reader);

				XPathNavigator navigator = versionManifestDom.CreateNavigator();
                XPathNavigator node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest");

                // The presence of a BXManifest element selects the nested layout, where each value
                // sits under a typed child element such as string, int or boolean; otherwise the
                // flat layout that WriteXml produces is read.
                if (node != null)
                {
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/type/BXUpdaterPhasesType");
                    // Enum.Parse is case-sensitive and throws on a name it does not know; the
                    // value is trimmed first, so a value of " Idle " parses as Idle.
                    if (node != null) this.State.Type = (BXUpdaterPhasesType)Enum.Parse(typeof(BXUpdaterPhasesType), node.Value.Trim());
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/phase/BXUpdaterPhases");
                    if (node != null) this.State.Phase = (BXUpdaterPhases)Enum.Parse(typeof(BXUpdaterPhases), node.Value.Trim());
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/updateFailureEncoutered/boolean");
                    // A value TryParse cannot read, such as "yes", leaves the flag false; it
                    // accepts "True" and "False" in any case, which matches what WriteXml writes
                    // from a bool.
                    if (node != null) { bool updateFailureEncoutered; bool.TryParse(node.Value.Trim(), out updateFailureEncoutered); this.State.UpdateFailureEncoutered = updateFailureEncoutered; }
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/updateFailureCount/int");
                    if (node != null) { int updateFailureCount; Int32.TryParse(node.Value.Trim(), out updateFailureCount); this.State.UpdateFailureCount = updateFailureCount; }
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/downloadSource/string");
                    // Unlike the enum and number values, the download paths are stored untrimmed,
                    // so surrounding whitespace in the element is kept.
                    if (node != null) this.State.DownloadSource = node.Value;
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/state/BXUpdaterState/BXUpdateState/downloadDestination/string");
                    if (node != null) this.State.DownloadDestination = node.Value;
                    // This layout carries no required-module or required-language lists, so those
                    // fields keep whatever values they already had.
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/BXManifest/tempFolder/string");
                    if (node != null) this.tempFolder = node.Value;
                }
                else
                {
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/type");
                    if (node != null) this.State.Type = (BXUpdaterPhasesType)Enum.Parse(typeof(BXUpdaterPhasesType), node.Value.Trim());
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/phase");
                    if (node != null) this.State.Phase = (BXUpdaterPhases)Enum.Parse(typeof(BXUpdaterPhases), node.Value.Trim());
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/updateFailureEncoutered");
                    if (node != null) { bool updateFailureEncoutered; bool.TryParse(node.Value.Trim(), out updateFailureEncoutered); this.State.UpdateFailureEncoutered = updateFailureEncoutered; }
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/updateFailureCount");
                    if (node != null) { int updateFailureCount; Int32.TryParse(node.Value.Trim(), out updateFailureCount); this.State.UpdateFailureCount = updateFailureCount; }
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/downloadSource");
                    if (node != null) this.State.DownloadSource = node.Value;
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/state/downloadDestination");
                    if (node != null) this.State.DownloadDestination = node.Value;
                    node = navigator.SelectSingleNode(@"/BXUpdaterManifest/tempFolder");
                    if (node != null) this.tempFolder = node.Value;

                    // An existing list is cleared rather than replaced, so a file with no
                    // requiredModule elements leaves a null list null but turns a filled list
                    // empty, which WriteXml then writes as an empty requiredModules element.
                    if (this.requiredModules != null) this.requiredModules.Clear();
                    XPathNodeIterator n = navigator.Select(@"/BXUpdaterManifest/requiredModules/requiredModule");
                    while (n.MoveNext())
                    {
                        if (this.requiredModules == null) this.requiredModules = new BXUpdaterList<string>();
                        // GetAttribute returns an empty string when the attribute is missing, so
                        // an element without moduleId adds "" to the list.
                        this.requiredModules.Add(n.Current.GetAttribute("moduleId", ""));
                    }

                    if (this.requiredLanguages != null) this.requiredLanguages.Clear();
                    n = navigator.Select(@"/BXUpdaterManifest/requiredLanguages/requiredLanguage");
                    while (n.MoveNext())
                    {
                        if (this.requiredLanguages == null) this.requiredLanguages = new BXUpdaterList<string>();
                        this.requiredLanguages.Add(n.Current.GetAttribute("languageId", ""));
                    }
                }
            }
		}

        /// <summary>
        /// Creates a manifest file based on the state of this object.
        /// </summary>
		public void WriteXml()
		{
			// The XML is built as plain text, so every string value passes through
			// SecurityElement.Escape, which replaces <, >, &, quotes and apostrophes with
			// entities.
			StringBuilder builder = new StringBuilder();

            builder.AppendLine("<?xml version=\"1.0\"?>");
            builder.AppendLine("<BXUpdaterManifest>");

			builder.AppendLine("\t<state>");
            // Enums are written by name, which is the form Enum.Parse expects in the flat branch
            // of ReadXml.
            builder.AppendFormat("\t\t<type>{0}</type>", this.State.Type);
			builder.AppendLine();
            builder.AppendFormat("\t\t<phase>{0}</phase>", this.State.Phase);
			builder.AppendLine();
            builder.AppendFormat("\t\t<updateFailureEncoutered>{0}</updateFailureEncoutered>", this.State.UpdateFailureEncoutered);
			builder.AppendLine();
			builder.AppendFormat("\t\t<updateFailureCount>{0}</updateFailureCount>", this.State.UpdateFailureCount);
			builder.AppendLine();
            // SecurityElement.Escape returns null for null input, and AppendFormat writes a null
            // argument as nothing, so a null path comes out as an empty element.
            builder.AppendFormat("\t\t<downloadSource>{0}</downloadSource>", System.Security.SecurityElement.Escape(this.State.DownloadSource));
            builder.AppendLine();
            builder.AppendFormat("\t\t<downloadDestination>{0}</downloadDestination>", System.Security.SecurityElement.Escape(this.State.DownloadDestination));
            builder.AppendLine();
            builder.AppendFormat("\t\t<downloadDestination>{0}</downloadDestination>", System.Security.SecurityElement.Escape(this.State.DownloadDestination));
            builder.AppendLine();
			builder.AppendLine("\t</state>");

            builder.AppendFormat("\t<tempFolder>{0}</tempFolder>", System.Security.SecurityElement.Escape(this.tempFolder));
            builder.AppendLine();

            string moduleId;
            if (this.requiredModules != null)
            {
                builder.AppendLine("\t<requiredModules>");
                foreach (string module in this.requiredModules)
                {
                    moduleId = System.Security.SecurityElement.Escape(module);
                    // The id is escaped before it goes inside the double-quoted attribute, so a
                    // quote in an id becomes &quot; and does not end the attribute early.
                    builder.AppendFormat("\t\t<requiredModule moduleId=\"{0}\"/>", moduleId);
                    builder.AppendLine();
                }
                builder.AppendLine("\t</requiredModules>");
            }
            string languageId;
            if (this.requiredLanguages != null)
            {
                builder.AppendLine("\t<requiredLanguages>");
                foreach (string language in requiredLanguages)
                {
                    languageId = System.Security.SecurityElement.Escape(language);
                    builder.AppendFormat("\t\t<requiredLanguage languageId=\"{0}\"/>", languageId);
                    builder.AppendLine();
                }
                builder.AppendLine("\t</requiredLanguages>");
            }

            builder.AppendLine("</BXUpdaterManifest>");

            // File.CreateText creates the file or truncates an existing one and writes UTF-8,
            // which the declaration accepts because it names no encoding.
            StreamWriter manifestFile = File.CreateText(this.FilePath);

			manifestFile.Write(builder.ToString());
			// Close flushes the writer's buffer to disk; without it the text may never reach the
			// file.
			manifestFile.Close();
		}

		#endregion

		#endregion
	}
}
