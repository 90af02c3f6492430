/*
 * Keeps a catalogue of the update archives in the updater's directory and of what each holds
 * (modules, languages, helps, update-system versions), saved as storage.config in that directory.
 * GetStorage builds one shared instance per process and loads it with ReadXml. Later changes go
 * through Update, which rewrites the file with WriteXml while holding the shared lock. ReadXml
 * accepts two layouts: an older one shaped by XmlSerializer with BXUpdaterList wrappers, and the
 * attribute-based one WriteXml produces, so a file loaded in the old form is saved in the new one
 * on the next Update.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;

namespace SiteUpdater
{
	/// <summary>
	/// ÕðàíèëèùÅ ôàéëîâ, ñêà÷àííûõ îáíîâëÿüêîì.
	/// </summary>
	public class BXUpdaterStorage
	{
		/// <summary>
		/// Name of the catalogue file, combined with the updater's UpdateDirectory by GetStorage,
		/// ReadXml and WriteXml.
		/// </summary>
		private const string fileName = "storage.config";

		private string filePath;

		private BXSiteUpdater updater;

		/// <summary>
		/// Process-wide instance returned by GetStorage; stays null until a load succeeds.
		/// </summary>
		private static BXUpdaterStorage storage;

		/// <summary>
		/// Guards creation of the shared instance and each save in Update.
		/// </summary>
		private static object syncLock = new object();

		private BXUpdaterList<BXUpdaterStorageFile> files;

		public BXUpdaterList<BXUpdaterStorageFile> Files
		{
			get { return files; }
		}

		public BXUpdaterStorage()
		{
			files = new BXUpdaterList<BXUpdaterStorageFile>();
		}

		public BXUpdaterStorage(BXSiteUpdater updater, string filePath)
			: this()
		{
			this.updater = updater;
			this.filePath = filePath;
		}

		/// <summary>
		/// Double-checked creation: the outer test avoids taking the lock once the instance exists,
		/// and the inner one stops two threads that both passed it from loading twice. The updater
		/// argument is used only on the first successful call; after that the existing instance is
		/// returned whatever is passed. A failed load logs the message and any inner message,
		/// rethrows, and leaves storage null so the next call tries again.
		/// </summary>
		public static BXUpdaterStorage GetStorage(BXSiteUpdater updater)
		{
			if (storage == null)
			{
				lock (syncLock)
				{
					if (storage == null)
					{
						try
						{
							string filePath = Path.Combine(updater.UpdateDirectory, fileName);
							BXUpdaterStorage newStorage = new BXUpdaterStorage(updater, filePath);
							// Assigned to the static field only after reading finishes, so other
							// callers never get a half-filled catalogue.
							newStorage.ReadXml();
							storage = newStorage;
						}
						catch (Exception e)
						{
							updater.Log.AddError(e.Message);
							if (e.InnerException != null) updater.Log.AddError(e.InnerException.Message);
							throw e;
						}
					}
				}
			}
			return storage;
		}

		/// <summary>
		/// Saves the shared instance through WriteXml while holding syncLock. The attributes
		/// returned by FileClearAttributes are put back after the write, so the file keeps them.
		/// Errors are logged and rethrown as in GetStorage.
		/// </summary>
		public void Update()
		{
			lock (syncLock)
			{
				try
				{
					FileAttributes attrs = BXUpdaterHelper.FileClearAttributes(filePath);
					storage.WriteXml();
					BXUpdaterHelper.FileSetAttributes(filePath, attrs);
				}
				catch (Exception e)
				{
					updater.Log.AddError(e.Message);
					if (e.InnerException != null) updater.Log.AddError(e.InnerException.Message);
					throw e;
				}
			}
		}

		/// <summary>
		/// Empties the catalogue and saves it; the archive files themselves stay on disk.
		/// </summary>
		public void Clear()
		{
			files.Clear();
			Update();
		}

		/// <summary>
		/// Removes from each catalogued archive every entry whose id appears in the matching list;
		/// a null list leaves that category untouched, and updaterUpdated drops the update-system
		/// versions. A category left empty becomes null. For example, an archive with modules main
		/// and forum keeps [forum] when modules = [main]. With [main, forum] its modules become
		/// null, and if its other three categories are null too, the archive is deleted from
		/// UpdateDirectory and its entry removed. The result is saved.
		/// </summary>
		public void RemoveOldData(List<string> modules, List<string> languages, List<string> helps, bool updaterUpdated)
		{
			for (int i = 0; i < files.Count; i++)
			{
				if (modules != null)
				{
					if (files[i].modules != null)
					{
						BXUpdaterList<BXUpdaterModule> tmpModules = new BXUpdaterList<BXUpdaterModule>();
						for (int j = 0; j < files[i].modules.Count; j++)
						{
							if (!modules.Contains(files[i].modules[j].moduleId))
								tmpModules.Add(files[i].modules[j]);
						}
						if (tmpModules.Count > 0) files[i].modules = tmpModules;
						else files[i].modules = null;
					}
				}
				if (languages != null)
				{
					if (files[i].languages != null)
					{
						BXUpdaterList<BXUpdaterLanguage> tmpLanguages = new BXUpdaterList<BXUpdaterLanguage>();
						for (int j = 0; j < files[i].languages.Count; j++)
						{
							if (!languages.Contains(files[i].languages[j].languageId))
								tmpLanguages.Add(files[i].languages[j]);
						}
						if (tmpLanguages.Count > 0) files[i].languages = tmpLanguages;
						else files[i].languages = null;
					}
				}
				if (helps != null)
				{
					if (files[i].helps != null)
					{
						BXUpdaterList<BXUpdaterHelp> tmpHelps = new BXUpdaterList<BXUpdaterHelp>();
						for (int j = 0; j < files[i].helps.Count; j++)
						{
							if (!helps.Contains(files[i].helps[j].helpId))
								tmpHelps.Add(files[i].helps[j]);
						}
						if (tmpHelps.Count > 0) files[i].helps = tmpHelps;
						else files[i].helps = null;
					}
				}
				if (updaterUpdated)
					files[i].updateSystem = null;

				// An archive with nothing left in any of the four categories is no longer needed.
				if (files[i].modules == null && files[i].languages == null && files[i].helps == null && files[i].updateSystem == null)
				{
					File.Delete(Path.Combine(updater.UpdateDirectory, files[i].fileName));
					// The slot is nulled rather than removed so the index i stays valid during
					// this loop; the pass below compacts the list.
					files[i] = null;
				}
			}

			BXUpdaterList<BXUpdaterStorageFile> newFiles = files;
			files = new BXUpdaterList<BXUpdaterStorageFile>();
			for (int i = 0; i < newFiles.Count; i++)
			{
				if(newFiles[i] != null)
					files.Add(newFiles[i]);
			}

			Update();
		}

		/// <summary>
		/// Keeps only entries whose archive still exists in UpdateDirectory, then saves, even when
		/// nothing was removed or the result is empty.
		/// </summary>
		public void CheckStorage()
		{
			BXUpdaterList<BXUpdaterStorageFile> cleanUpdaterStorageFile = new BXUpdaterList<BXUpdaterStorageFile>();

			if (Files != null)
			{
				foreach (BXUpdaterStorageFile file in Files)
				{
					if (File.Exists(Path.Combine(updater.UpdateDirectory, file.fileName)))
						cleanUpdaterStorageFile.Add(file);
				}
			}

			files = cleanUpdaterStorageFile;

			Update();
		}

		public bool IsUpdateSystemUpdated()
		{
			BXUpdaterVersion version;
			string filename;

			return IsUpdateSystemUpdated(out version, out filename);
		}

		/// <summary>
		/// Finds, across all archives, the highest update-system version newer than the configured
		/// updater version, together with the archive that holds it. For example, with config
		/// version 5.0, archive A holding 5.1 and archive B holding 5.3, it returns true with 5.3
		/// and B. If no version exceeds 5.0, both outs stay null and it returns false. When
		/// archives hold equal maxima the first one seen wins, since only a strictly greater
		/// version replaces the current pick.
		/// </summary>
		public bool IsUpdateSystemUpdated(out BXUpdaterVersion version, out string filename)
		{
			// Prunes entries for deleted archives first, and saves, so the returned filename
			// refers to a file that exists at that moment.
			CheckStorage();

			version = null;
			filename = null;

			if (Files != null)
			{
				foreach (BXUpdaterStorageFile file in Files)
				{
					if (file.updateSystem != null)
					{
						foreach (BXUpdaterVersion item in file.updateSystem)
						{
							if (item > updater.Config.Version && (version == null || version < item))
							{
								// A new object is built from the string form rather than keeping
								// the stored item.
								version = new BXUpdaterVersion(item.ToString());
								filename = file.fileName;
							}
						}
					}
				}
			}

			if (version != null)
				return true;
			return false;
		}

		/// <summary>
		/// Reloads files from storage.config, discarding the current contents; a missing file
		/// leaves the catalogue empty.
		/// </summary>
		public void ReadXml()
		{
			files.Clear();

			string path = Path.Combine(updater.UpdateDirectory, fileName);

			if (File.Exists(path))
			{
				XPathDocument doc = new XPathDocument(path);
				XPathNavigator navDoc = doc.CreateNavigator();

				// A nested BXUpdaterStorage element marks the older serializer layout; otherwise
				// the attribute layout written by WriteXml is assumed.
				XPathNavigator nav = navDoc.SelectSingleNode("/BXUpdaterStorage/BXUpdaterStorage");
				if (nav != null)
				{
					// Old layout: each entry sits under the List/Item wrapper that BXUpdaterList
					// writes and uses child elements instead of attributes; modules and
					// updateSystem are read from it.
					XPathNodeIterator nodeStorageFiles = navDoc.Select("/BXUpdaterStorage/BXUpdaterStorage/BXUpdaterListOfBXUpdaterStorageFile/List/Item/BXUpdaterStorageFile");
					while (nodeStorageFiles.MoveNext())
					{
						XPathNavigator nodeStorageFile = nodeStorageFiles.Current.Clone();
						// Entries without a fileName child are skipped.
						if (nodeStorageFile.MoveToChild("fileName", ""))
						{
							BXUpdaterStorageFile storageFile = new BXUpdaterStorageFile();

							storageFile.fileName = nodeStorageFile.Value;
							// Each MoveToChild that succeeds is paired with MoveToParent, so the
							// navigator is back on the entry before the next child lookup.
							nodeStorageFile.MoveToParent();

							if (nodeStorageFile.MoveToChild("modules", ""))
							{
								if (nodeStorageFile.MoveToChild("List", ""))
								{
									storageFile.modules = new BXUpdaterList<BXUpdaterModule>();
									XPathNodeIterator nodeList = nodeStorageFile.SelectChildren("Item", "");
									while (nodeList.MoveNext())
									{
										storageFile.modules.Add(ReadXml_ProcessModule(nodeList.Current.Clone(), false));
									}
									nodeStorageFile.MoveToParent();
								}
								nodeStorageFile.MoveToParent();
							}
							if (nodeStorageFile.MoveToChild("updateSystem", ""))
							{
								if (nodeStorageFile.MoveToChild("List", ""))
								{
									storageFile.updateSystem = new BXUpdaterList<BXUpdaterVersion>();
									XPathNodeIterator nodeList = nodeStorageFile.SelectChildren("Item", "");
									while (nodeList.MoveNext())
									{
										XPathNavigator nodeTmp = nodeList.Current.Clone();
										// An old-layout version nests as
										// BXUpdaterVersion/BXUpdaterVersion/string; only that
										// inner text is used.
										if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
										{
											if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
											{
												if (nodeTmp.MoveToChild("string", ""))
												{
													storageFile.updateSystem.Add(new BXUpdaterVersion(nodeTmp.Value));
													nodeTmp.MoveToParent();
												}
												nodeTmp.MoveToParent();
											}
											nodeTmp.MoveToParent();
										}
									}
									nodeStorageFile.MoveToParent();
								}
								nodeStorageFile.MoveToParent();
							}
							files.Add(storageFile);
						}
					}
				}
				else
				{
					// Attribute layout: fileName is an attribute and each category holds flat
					// child elements. A category list is created only when at least one item is
					// read, so an empty category element still yields null.
					XPathNodeIterator nodeStorageFiles = navDoc.Select("/BXUpdaterStorage/StorageFile");
					while (nodeStorageFiles.MoveNext())
					{
						XPathNavigator nodeStorageFile = nodeStorageFiles.Current.Clone();
						BXUpdaterStorageFile storageFile = new BXUpdaterStorageFile();

						// GetAttribute returns an empty string when the attribute is absent.
						storageFile.fileName = nodeStorageFile.GetAttribute("fileName", "");

						if (nodeStorageFile.MoveToChild("modules", ""))
						{
							XPathNodeIterator nodeList = nodeStorageFile.SelectChildren("module", "");
							while (nodeList.MoveNext())
							{
								BXUpdaterModule module = ReadXml_ProcessModule(nodeList.Current.Clone(), true);
								if (module != null)
								{
									if (storageFile.modules == null)
										storageFile.modules = new BXUpdaterList<BXUpdaterModule>();
									storageFile.modules.Add(module);
								}
							}
							nodeStorageFile.MoveToParent();
						}
						if (nodeStorageFile.MoveToChild("languages", ""))
						{
							XPathNodeIterator nodeList = nodeStorageFile.SelectChildren("language", "");
							while (nodeList.MoveNext())
							{
								BXUpdaterLanguage language = ReadXml_ProcessLanguage(nodeList.Current.Clone());
								if (language != null)
								{
									if (storageFile.languages == null)
										storageFile.languages = new BXUpdaterList<BXUpdaterLanguage>();
									storageFile.languages.Add(language);
								}
							}
							nodeStorageFile.MoveToParent();
						}
						if (nodeStorageFile.MoveToChild("updateSystem", ""))
						{
							XPathNodeIterator nodeList = nodeStorageFile.SelectChildren("item", "");
							while (nodeList.MoveNext())
							{
								if (storageFile.updateSystem == null)
									storageFile.updateSystem = new BXUpdaterList<BXUpdaterVersion>();
								storageFile.updateSystem.Add(new BXUpdaterVersion(nodeList.Current.GetAttribute("version", "")));
							}
							nodeStorageFile.MoveToParent();
						}

						files.Add(storageFile);
					}
				}
			}
		}

		/// <summary>
		/// Reads a language from its attributes; the name goes through XmlDecoder, the counterpart
		/// of the XmlEncode used by WriteXml.
		/// </summary>
		private BXUpdaterLanguage ReadXml_ProcessLanguage(XPathNavigator nodeTmp)
		{
			return new BXUpdaterLanguage
			{
				languageId = nodeTmp.GetAttribute("languageId", ""),
				name = BXUpdaterHelper.XmlDecoder(nodeTmp.GetAttribute("name", "")),
				version = new BXUpdaterVersion(nodeTmp.GetAttribute("version", ""))
			};
		}

		/// <summary>
		/// Builds a module from an old-layout Item (newScheme false) or from a module element
		/// (newScheme true). In the old layout the module is wrapped in a BXUpdaterModule child,
		/// and null is returned when that child is absent. In the new one, moduleId comes from an
		/// attribute, and name and description are decoded.
		/// </summary>
		private BXUpdaterModule ReadXml_ProcessModule(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterModule module = null;
			if (!newScheme)
			{
				if (nodeTmp.MoveToChild("BXUpdaterModule", ""))
				{
					module = new BXUpdaterModule();

					if (nodeTmp.MoveToChild("moduleId", "")) { module.moduleId = nodeTmp.Value; nodeTmp.MoveToParent(); }
					if (nodeTmp.MoveToChild("name", "")) { module.name = nodeTmp.Value; nodeTmp.MoveToParent(); }
					if (nodeTmp.MoveToChild("description", "")) { module.description = nodeTmp.Value; nodeTmp.MoveToParent(); }
					// versions holds a BXUpdaterSortedList written as a List element with Key and
					// Value children.
					if (nodeTmp.MoveToChild("versions", ""))
						if (nodeTmp.MoveToChild("List", ""))
							module.versions = ReadXml_ProcessModuleVersions(nodeTmp, false);
				}
			}
			else
			{
				module = new BXUpdaterModule();

				module.moduleId = nodeTmp.GetAttribute("moduleId", "");

				if (nodeTmp.MoveToChild("name", ""))
					module.name = BXUpdaterHelper.XmlDecoder(nodeTmp.Value);
				nodeTmp.MoveToParent();
				if (nodeTmp.MoveToChild("description", ""))
					module.description = BXUpdaterHelper.XmlDecoder(nodeTmp.Value);
				nodeTmp.MoveToParent();
				if (nodeTmp.MoveToChild("versions", ""))
					module.versions = ReadXml_ProcessModuleVersions(nodeTmp, true);
			}
			return module;
		}

		/// <summary>
		/// Rebuilds a module's version map. The old layout walks the siblings under List as Key and
		/// Value pairs, in the order BXUpdaterSortedList writes them. The new one reads each
		/// version element and uses its version attribute both as the map key and as
		/// BXVersion.version. Returns null when List has no children or there are no version
		/// elements; a repeated version makes SortedList.Add throw.
		/// </summary>
		private BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion> ReadXml_ProcessModuleVersions(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion> list = null;
			if (!newScheme)
			{
				if (nodeTmp.MoveToFirstChild())
				{
					list = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
					do
					{
						// Only Key nodes start a pair. After the Value is read the navigator sits
						// on that Value, so the loop's MoveToNext lands on the next Key.
						if (nodeTmp.LocalName.Equals("Key", StringComparison.InvariantCultureIgnoreCase))
						{
							BXUpdaterVersion version = null;
							BXUpdaterModule.BXVersion bxver = null;
							if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
							{
								if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
								{
									if (nodeTmp.MoveToChild("string", ""))
									{
										version = new BXUpdaterVersion(nodeTmp.Value);
										nodeTmp.MoveToParent();
									}
									nodeTmp.MoveToParent();
								}
								nodeTmp.MoveToParent();
							}
							// The value belonging to this key is expected as the very next
							// sibling.
							if (nodeTmp.MoveToNext())
							{
								if (nodeTmp.LocalName.Equals("Value", StringComparison.InvariantCultureIgnoreCase))
								{
									if (nodeTmp.MoveToChild("BXVersion", ""))
									{
										bxver = new BXUpdaterModule.BXVersion();
										if (nodeTmp.MoveToChild("version", ""))
										{
											if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
											{
												if (nodeTmp.MoveToChild("string", ""))
												{
													bxver.version = new BXUpdaterVersion(nodeTmp.Value);
													nodeTmp.MoveToParent();
												}
												nodeTmp.MoveToParent();
											}
											nodeTmp.MoveToParent();
										}
										if (nodeTmp.MoveToChild("description", ""))
										{
											bxver.description = nodeTmp.Value;
											nodeTmp.MoveToParent();
										}
										if (nodeTmp.MoveToChild("versionControl", ""))
										{
											if (nodeTmp.MoveToChild("List", ""))
											{
												bxver.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();
												XPathNodeIterator nodeList = nodeTmp.SelectChildren("Item", "");
												while (nodeList.MoveNext())
												{
													BXUpdaterModule.BXVersionControl bxvc = ReadXml_ProcessModuleVersionsVersionControl(nodeList.Current.Clone(), false);
													if (bxvc != null) bxver.versionControl.Add(bxvc);
												}
												nodeTmp.MoveToParent();
											}
											nodeTmp.MoveToParent();
										}
										nodeTmp.MoveToParent();
									}
								}
							}
							list.Add(version, bxver);
						}
					} while (nodeTmp.MoveToNext());
				}
			}
			else
			{
				XPathNodeIterator nodeList = nodeTmp.SelectChildren("version", "");
				while (nodeList.MoveNext())
				{
					XPathNavigator nodeTmp2 = nodeList.Current.Clone();

					BXUpdaterVersion version = new BXUpdaterVersion(nodeTmp2.GetAttribute("version", ""));
					BXUpdaterModule.BXVersion bxver = new BXUpdaterModule.BXVersion();
					
					bxver.version = new BXUpdaterVersion(nodeTmp2.GetAttribute("version", ""));
					
					if (nodeTmp2.MoveToChild("description", ""))
					{
						bxver.description = BXUpdaterHelper.XmlDecoder(nodeTmp2.Value);
						nodeTmp2.MoveToParent();
					}
					if (nodeTmp2.MoveToChild("versionControl", ""))
					{
						XPathNodeIterator nodeList2 = nodeTmp2.SelectChildren("item", "");
						while (nodeList2.MoveNext())
						{
							BXUpdaterModule.BXVersionControl bxvc = ReadXml_ProcessModuleVersionsVersionControl(nodeList2.Current.Clone(), true);
							if (bxvc != null)
							{
								if (bxver.versionControl == null) 
									bxver.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();
								bxver.versionControl.Add(bxvc);
							}
						}
						nodeTmp2.MoveToParent();
					}
					if (version != null && bxver != null)
					{
						if (list == null) list = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
						list.Add(version, bxver);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Reads one version-control entry, a module id and a version, from either layout. Returns
		/// null unless both are present and non-empty, and callers skip null results.
		/// </summary>
		private BXUpdaterModule.BXVersionControl ReadXml_ProcessModuleVersionsVersionControl(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterModule.BXVersionControl bxvc = null;
			string moduleId = null;
			string version = null;
			if (!newScheme)
			{
				if (nodeTmp.MoveToChild("BXVersionControl", ""))
				{
					if (nodeTmp.MoveToChild("moduleId", ""))
					{
						moduleId = nodeTmp.Value;
						nodeTmp.MoveToParent();
					}
					if (nodeTmp.MoveToChild("version", ""))
					{
						if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
						{
							if (nodeTmp.MoveToChild("string", ""))
								version = nodeTmp.Value;
						}
					}
				}
			}
			else
			{
				moduleId = nodeTmp.GetAttribute("moduleId", "");
				version = nodeTmp.GetAttribute("version", "");
			}
			if (!String.IsNullOrEmpty(moduleId) && !String.IsNullOrEmpty(version))
			{
				bxvc = new BXUpdaterModule.BXVersionControl();
				bxvc.moduleId = moduleId;
				bxvc.version = new BXUpdaterVersion(version);
			}
			return bxvc;
		}

		/// <summary>
		/// Serializes the catalogue by hand in the attribute layout that ReadXml's second branch
		/// accepts. Ids pass through SecurityElement.Escape, names and descriptions through
		/// XmlEncode, and versions through their string form. Null categories are omitted entirely,
		/// which reads back as null.
		/// </summary>
		public void WriteXml()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<?xml version=\"1.0\"?>");
			sb.AppendLine("<BXUpdaterStorage>");
			foreach (BXUpdaterStorageFile storageFile in files)
			{
				sb.AppendFormat("\t<StorageFile fileName=\"{0}\">", storageFile.fileName);
				sb.AppendLine();

				if (storageFile.modules != null)
				{
					sb.AppendLine("\t\t<modules>");
					foreach (BXUpdaterModule module in storageFile.modules)
					{
						sb.AppendFormat("\t\t\t<module moduleId=\"{0}\">", System.Security.SecurityElement.Escape(module.moduleId));
						sb.AppendLine();

						sb.AppendFormat("\t\t\t\t<name>{0}</name>", BXUpdaterHelper.XmlEncode(module.name));
						sb.AppendLine();
						sb.AppendFormat("\t\t\t\t<description>{0}</description>", BXUpdaterHelper.XmlEncode(module.description));
						sb.AppendLine();

						if (module.versions != null)
						{
							sb.AppendLine("\t\t\t\t<versions>");
							foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> version in module.versions)
							{
								sb.AppendFormat("\t\t\t\t\t<version version=\"{0}\">", version.Key);
								sb.AppendLine();

								sb.AppendFormat("\t\t\t\t\t\t<description>{0}</description>", BXUpdaterHelper.XmlEncode(version.Value.description));
								sb.AppendLine();

								if (version.Value.versionControl != null)
								{
									sb.AppendLine("\t\t\t\t\t\t<versionControl>");
									foreach (BXUpdaterModule.BXVersionControl versionControl in version.Value.versionControl)
									{
										sb.AppendFormat("\t\t\t\t\t\t\t<item moduleId=\"{0}\" version=\"{1}\"/>", System.Security.SecurityElement.Escape(versionControl.moduleId), versionControl.version);
										sb.AppendLine();
									}
									sb.AppendLine("\t\t\t\t\t\t</versionControl>");
								}

								sb.AppendLine("\t\t\t\t\t</version>");
							}
							sb.AppendLine("\t\t\t\t</versions>");
						}

						sb.AppendLine("\t\t\t</module>");
					}
					sb.AppendLine("\t\t</modules>");
				}

				if (storageFile.languages != null)
				{
					sb.AppendLine("\t\t<languages>");
					foreach (BXUpdaterLanguage language in storageFile.languages)
					{
						sb.AppendFormat("\t\t\t<language languageId=\"{0}\" name=\"{1}\" version=\"{2}\"/>", System.Security.SecurityElement.Escape(language.languageId), BXUpdaterHelper.XmlEncode(language.name), language.version);
						sb.AppendLine();
					}
					sb.AppendLine("\t\t</languages>");
				}

				if (storageFile.updateSystem != null)
				{
					sb.AppendLine("\t\t<updateSystem>");
					foreach (BXUpdaterVersion version in storageFile.updateSystem)
					{
						sb.AppendFormat("\t\t\t<item version=\"{0}\"/>", version);
						sb.AppendLine();
					}
					sb.AppendLine("\t\t</updateSystem>");
				}

				sb.AppendLine("\t</StorageFile>");
			}
			sb.AppendLine("</BXUpdaterStorage>");

			string path = Path.Combine(updater.UpdateDirectory, fileName);
			// File.CreateText replaces any existing file with the new text.
			StreamWriter tw = File.CreateText(path);
			tw.Write(sb.ToString());
			tw.Close();
		}
	}

	/// <summary>
	/// One archive in UpdateDirectory and what it contains. A null list means the archive holds
	/// nothing of that kind, and RemoveOldData deletes the archive once all four lists are null.
	/// </summary>
	public class BXUpdaterStorageFile
	{
		public string fileName;
		public BXUpdaterList<BXUpdaterModule> modules;
		public BXUpdaterList<BXUpdaterLanguage> languages;
		public BXUpdaterList<BXUpdaterHelp> helps;
		public BXUpdaterList<BXUpdaterVersion> updateSystem;
	}
}
