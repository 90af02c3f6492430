/*
 * Holds string resources as a dictionary loaded from an XML file of "data" elements, each keyed by
 * its "name" attribute. Load reads the file at construction and on Reload, but only if the file
 * exists and, after the first read, only when the path watcher reports a change. After each read
 * the watcher is replaced. Save writes the current entries back in the same element format, and
 * Dispose releases the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;

namespace Nordenex.Services
{
	public class BXResourceFile : Dictionary<string, string>, IDisposable
	{
		private const string ResourceElementName = "data";
		private const string ResourceRootElementName = "resources";
		private const string NameAttr = "name";

		private string resourceFilePath;
		private BXPathWatcher pathWatcher;
		private object locker = new object();

		public BXResourceFile(string resourceFilePath)
			: base(new BXInvariantComparer())
		{
			this.resourceFilePath = resourceFilePath;
			// A missing file leaves the dictionary empty and creates no watcher, so a later Reload
			// tries to read again.
			Load(resourceFilePath);
		}

		public void Reload()
		{
			Load(resourceFilePath);
		}
		
		private void Load(string resourceFilePath)
		{
			// Returns without clearing, so the entries already loaded stay in place.
			if(!File.Exists(resourceFilePath))
				return;

			// The first load has no watcher and always reads. Later reloads read only when the
			// file has changed.
			if (pathWatcher != null && !pathWatcher.HasChanged)
				return;

			lock (locker)
			{
				using (XmlTextReader xmlTextReader = new XmlTextReader(resourceFilePath))
				{
					xmlTextReader.XmlResolver = null;
					// Clearing first drops keys removed from the file, and also discards any
					// entries added in memory but not saved.
					Clear();
					// The first two nodes are consumed without inspection. A file with fewer nodes
					// loads nothing.
					if (xmlTextReader.Read() && xmlTextReader.Read())
					{
						while (xmlTextReader.Read())
						{
							// Matches "data" elements in any letter case and at any depth.
							if (xmlTextReader.NodeType != XmlNodeType.EndElement && xmlTextReader.Name.Equals(ResourceElementName, StringComparison.OrdinalIgnoreCase))
							{
								string key = xmlTextReader.GetAttribute(NameAttr);
								// Entries with a missing name or an empty value are skipped. For a
								// repeated name, the first occurrence wins.
								string value = xmlTextReader.ReadString();
								if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value) && !ContainsKey(key))
								{
									Add(key, value);
								}
							}
						}
					}
				}
			}

			if (pathWatcher != null)
			{
				pathWatcher.Dispose();
				pathWatcher = null;
			}
			pathWatcher = new BXPathWatcher(resourceFilePath);
		}
		
		public void Save()
		{
			// Returns early only when there is neither a path nor any entry. A path with an empty
			// dictionary still writes a root element with no children.
			if (string.IsNullOrEmpty(resourceFilePath) && Count == 0)
				return;

			BXDirectory.EnsureDirectoryExists(Path.GetDirectoryName(resourceFilePath));
			using (XmlTextWriter xmlWriter = new XmlTextWriter(resourceFilePath, BXConfigurationUtility.DefaultEncoding))
			{
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.Indentation = 1;
				xmlWriter.IndentChar = '\t';

				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement(ResourceRootElementName);
				foreach (string key in Keys)
				{
					xmlWriter.WriteStartElement(ResourceElementName);
					xmlWriter.WriteAttributeString(NameAttr, key);
					// Values are written as CDATA so markup characters survive; ReadString returns
					// that text on load.
					xmlWriter.WriteCData(this[key]);
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
			}
		}

		public void Dispose()
		{
			if (pathWatcher != null)
			{
				pathWatcher.Dispose();
			}
		}
	}
}
