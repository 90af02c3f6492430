/*
 * Loads, caches and saves per-folder settings: a name plus a keyword dictionary kept in an XML
 * file inside a virtual folder. GetSection reads each folder's file once into a static cache
 * guarded by a reader-writer lock and hands out copies. Save writes the file and then replaces the
 * cached entry. GetCumulativeSection walks from the root folder down to the requested one and
 * merges each stored section into a fresh one, so deeper folders override shallower ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml;
using Nordenex.DataTypes;
using Nordenex.Configuration;

using Nordenex.IO;

namespace Nordenex
{
	public sealed class BXSectionInfo : ICloneable
	{
		private const string SectionXmlFilename = "section.config";
		private const string SectionRootElement = "section";
		private const string SectionKeywordsElement = "keywords";
		private const string SectionSetElement = "set";
		private const string NameAttribute = "name";
		private const string ValueAttribute = "value";

		/// <summary>
		/// Both attribute names are accepted on load; only the first is written on save.
		/// </summary>
		private static readonly string[] SectionNameAttributes = { NameAttribute, "sectionName" };

		private bool isCumulative;
		private string path;
		private string name;
		private BXParamsBag<string> keywords;
		/// <summary>
		/// Stays true until a file has been fully read or written, so it tells callers whether the
		/// folder has stored settings.
		/// </summary>
		private bool isNew = true;

		#region Static syncronization and cache

		enum ReaderMode { Root, Keywords };

		private static ReaderWriterLock rwLock = new ReaderWriterLock();

		/// <summary>
		/// Keyed by virtual-relative path under the path comparer; an entry is created on the first
		/// request for a path and replaced by Save.
		/// </summary>
		private static Dictionary<string, BXSectionInfo> sections = new Dictionary<string, BXSectionInfo>(BXPathComparer.Instance);

		#endregion


		#region Static section storage and serialize/deserialize methods

		/// <summary>
		/// The keywords element is written only when the bag was ever created; a keyword with a
		/// null value gets no value attribute, and GetAttribute reads that back as null.
		/// </summary>
		private static void SaveSection(BXSectionInfo section, string physicalPath)
		{
			using (XmlTextWriter textWriter = new XmlTextWriter(physicalPath, BXConfigurationUtility.DefaultEncoding))
			{
				textWriter.Indentation = 1;
				textWriter.IndentChar = '\t';
				textWriter.Formatting = Formatting.Indented;

				textWriter.WriteStartDocument();

				textWriter.WriteStartElement(SectionRootElement);
				textWriter.WriteAttributeString(SectionNameAttributes[0], section.Name);

				if (section.keywords != null)
				{
					textWriter.WriteStartElement(SectionKeywordsElement);
					foreach (KeyValuePair<string, string> kvp in section.Keywords)
					{
						textWriter.WriteStartElement(SectionSetElement);
						textWriter.WriteAttributeString(NameAttribute, kvp.Key);
						if (kvp.Value != null)
						{
							textWriter.WriteAttributeString(ValueAttribute, kvp.Value);
						}
						textWriter.WriteEndElement();
					}
					textWriter.WriteEndElement();
				}

				textWriter.WriteEndElement();

				textWriter.WriteEndDocument();
			}

			section.isNew = false;
		}

		private static void LoadSection(BXSectionInfo section, string physicalPath)
		{
			// Clearing first means a missing file leaves no stale keywords and isNew unchanged.
			section.Keywords.Clear();
			if (!File.Exists(physicalPath))
			{
				return;
			}

			try
			{
				using (XmlTextReader textReader = new XmlTextReader(physicalPath))
				{
					bool hasRoot = false;
					while (textReader.Read())
					{
						if (textReader.NodeType == XmlNodeType.Element &&
							(textReader.Name == SectionRootElement))
						{
							// Walking from last to first lets "name" overwrite "sectionName" when
							// a file has both.
							for (int i = SectionNameAttributes.Length - 1; i >= 0; i--)
							{
								string name = textReader[SectionNameAttributes[i]];
								if (name != null)
								{
									section.Name = name;
								}
							}

							hasRoot = true;
							break;
						}
					}

					// Without a root element the section stays new and empty.
					if (!hasRoot)
					{
						return;
					}

					// Only set elements inside a keywords element are taken; a set without a name
					// is skipped, and a repeated name keeps its last value.
					ReaderMode mode = ReaderMode.Root;
					while (textReader.Read())
					{
						switch (mode)
						{
							case ReaderMode.Root:
								if (textReader.NodeType == XmlNodeType.Element &&
									textReader.Name == SectionKeywordsElement)
								{
									mode = ReaderMode.Keywords;
								}
								break;

							case ReaderMode.Keywords:
								if (textReader.NodeType == XmlNodeType.EndElement &&
									textReader.Name == SectionKeywordsElement)
								{
									mode = ReaderMode.Root;
								}
								else if (textReader.NodeType == XmlNodeType.Element &&
									textReader.Name == SectionSetElement)
								{
									string setName = textReader.GetAttribute(NameAttribute);
									if (setName != null)
									{
										string setValue = textReader.GetAttribute(ValueAttribute);
										section.Keywords[setName] = setValue;
									}
								}

								break;
						}
					}
				}
				// Reached only after the whole file is parsed; a read error leaves isNew as it was
				// and keeps any keywords read so far.
				section.isNew = false;
			}
			catch
			{
				// a malformed section file is ignored
			}
		}


		public static BXSectionInfo GetSection(string virtualPath)
		{
			virtualPath = BXPath.ToVirtualRelativePath(virtualPath);

			rwLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				BXSectionInfo section;
				if (!sections.TryGetValue(virtualPath, out section))
				{
					// UpgradeToWriterLock can let another writer run before it returns, so the
					// lookup is repeated before adding.
					LockCookie lc = rwLock.UpgradeToWriterLock(Timeout.Infinite);
					try
					{
						if (!sections.TryGetValue(virtualPath, out section))
						{
							section = new BXSectionInfo(virtualPath);
							sections.Add(virtualPath, section);
						}
					}
					finally
					{
						rwLock.DowngradeFromWriterLock(ref lc);
					}
				}

				// A copy is returned so callers' edits stay out of the cache until Save.
				return new BXSectionInfo(section);
			}
			finally
			{
				rwLock.ReleaseReaderLock();
			}
		}

		public static BXSectionInfo GetCumulativeSection(string virtualPath)
		{
			virtualPath = BXPath.ToVirtualRelativePath(virtualPath);
			// E.g. "~/a/b" splits into "~", "a" and "b"; the first part must be "~".
			string[] parts = virtualPath.Split(BXPath.AltDirectorySeparatorChar);
			if (parts.Length == 0 || parts[0] != "~")
			{
				throw new InvalidOperationException("Provided path is not virtual");
			}

			string path = null;
			BXSectionInfo section = new BXSectionInfo();
			section.path = virtualPath;
			section.isCumulative = true;

			// The path grows one part at a time, so the root is merged first and each deeper
			// folder overrides it; folders with no stored file are skipped.
			foreach (string p in parts)
			{
				path = BXPath.Combine(path, p);

				BXSectionInfo newSection = GetSection(path);
				if (!newSection.IsNew)
				{
					newSection.Override(section);
				}
			}

			return section;
		}

		#endregion


		#region BXSection

		public string Path
		{
			get
			{
				return path;
			}
		}

		public string Name
		{
			get
			{
				return name ?? string.Empty;
			}
			set
			{
				name = value;
			}
		}

		public IDictionary<string, string> Keywords
		{
			get
			{
				if (keywords == null)
				{
					keywords = new BXParamsBag<string>();
				}

				return keywords;
			}
		}


		public bool IsNew
		{
			get
			{
				return isNew;
			}
		}

		#endregion


		#region Constructor

		private BXSectionInfo()
		{
		}

		private BXSectionInfo(BXSectionInfo prototype)
		{
			if (prototype == null)
			{
				throw new ArgumentNullException("prototype");
			}

			path = prototype.path;
			name = prototype.name;
			isNew = prototype.isNew;

			if (prototype.keywords != null)
			{
				foreach (KeyValuePair<string, string> pair in prototype.keywords)
				{
					Keywords.Add(pair);
				}
			}
		}

		private BXSectionInfo(string virtualPath)
		{
			path = virtualPath;
			LoadSection(this, BXPath.ToPhysicalPath(BXPath.Combine(virtualPath, SectionXmlFilename)));
		}

		#endregion


		#region Public methods

		/// <summary>
		/// Merges this section into the target: a stored source marks the target stored, a
		/// non-empty name replaces the target's, and a keyword is copied unless its value is empty
		/// and the target already has the key; e.g. root a=1 then child a="" keeps a=1, while child
		/// a=2 gives a=2.
		/// </summary>
		private void Override(BXSectionInfo section)
		{
			if (!isNew)
			{
				section.isNew = false;
			}

			if (!string.IsNullOrEmpty(name))
			{
				section.name = name;
			}

			if (keywords != null)
			{
				foreach (KeyValuePair<string, string> pair in keywords)
				{
					if (!(string.IsNullOrEmpty(pair.Value) && section.Keywords.ContainsKey(pair.Key)))
					{
						section.Keywords[pair.Key] = pair.Value;
					}
				}
			}
		}

		public void Save()
		{
			// A cumulative section merges several folders and has no single file of its own.
			if (isCumulative)
			{
				throw new InvalidOperationException("Cumulative sections can't be saved");
			}

			SaveSection(this, BXPath.ToPhysicalPath(BXPath.Combine(path, SectionXmlFilename)));

			rwLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				// A copy goes into the cache so later edits to this instance stay out until the
				// next Save.
				sections[path] = new BXSectionInfo(this);
			}
			finally
			{
				rwLock.ReleaseWriterLock();
			}
		}

		#endregion


		#region ICloneable Members

		object ICloneable.Clone()
		{
			return new BXSectionInfo(this);
		}

		#endregion
	}
}
