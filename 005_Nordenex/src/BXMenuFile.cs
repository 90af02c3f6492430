/*
 * Reads and writes a menu stored as XML: a list of items, each with a title, sort number, optional
 * parameter, condition and links. Load walks the file with a forward-only reader and builds one
 * item per menuitem element, filling it from the elements that follow until the next menuitem.
 * Save orders the items by Sort and writes them back in the same element layout. The path last
 * loaded or saved is kept in a field, so Save() and ResourceFileVirtualPath both rely on an
 * earlier Load or Save(path).
 */
namespace Nordenex
{
    using Nordenex.Configuration;
    using Nordenex.IO;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// The instance is itself the item list, so Load, Sort and Save all work on its own contents.
    /// </summary>
    [Obsolete("use BXPublicMenu")]
    public class BXMenuFile : List<BXMenuItem>
    {
        private const string ConditionElement = "condition";
        private const string ExtraLinksElement = "links";
        private const string LinkElement = "link";
        private const string MenuElement = "menu";
        private const string MenuItemElement = "menuitem";
        private const string NameAttr = "name";
        private const string ParamElement = "parameter";
        /// <summary>
        /// Path of the file last loaded or last written; Save() writes back to it and
        /// ResourceFileVirtualPath converts it.
        /// </summary>
        private string resourceFilePath;
        private const string SortElement = "sort";
        private const string TitleElement = "title";
        private const string TypeAttr = "type";
        private const string ValueAttr = "value";

        protected BXMenuFile()
        {
        }

        protected BXMenuFile(string resourceFilePath)
        {
            // If the file does not exist, the list stays empty but the path is still remembered.
            Load(resourceFilePath);
        }

        protected void Load(string resourceFilePath)
        {
            // The path is stored before the existence check, so a later Save() creates the file at
            // this path even when nothing was read.
            this.resourceFilePath = resourceFilePath;
            if (File.Exists(resourceFilePath))
            {
                using (XmlTextReader reader = new XmlTextReader(resourceFilePath))
                {
                    // Existing items are cleared only when the file exists; loading a missing path
                    // leaves the current items in place.
                    Clear();
                    BXMenuItem item = null;

                    // Skips the first two nodes before the loop. Elements with no matching case,
                    // such as the root menu and the links wrapper, fall through the switch and are
                    // ignored.
                    if (reader.Read() && reader.Read())
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                // Lower-casing makes element matching case-insensitive. Text and
                                // whitespace nodes have an empty name and match no case.
                                string str = reader.Name.ToLower();

                                switch (str)
                                {
                                    case "parameter":
                                        {
                                            // Every item-level element must come after a menuitem
                                            // element, because item is null until the first one. A
                                            // later parameter element overwrites the earlier name
                                            // and value.
                                            item.ParamName = reader.GetAttribute("name");
                                            item.ParamValue = reader.GetAttribute("value");
                                            continue;
                                        }

                                    case "menuitem":
                                        {
                                            // An item is added only when the next menuitem begins,
                                            // so the last item is added after the loop.
                                            if (item != null)
                                            {
                                                Add(item);
                                            }
                                            item = new BXMenuItem();
                                            continue;
                                        }

                                    case "title":
                                        {
                                            item.Title = reader.ReadString();
                                            continue;
                                        }
                                    case "sort":
                                        {
                                            // A non-numeric sort value throws and aborts the load.
                                            // The list then holds only the items finished before
                                            // the error.
                                            item.Sort = int.Parse(reader.ReadString());
                                            continue;
                                        }
                                    case "condition":
                                        {
                                            item.Condition = reader.GetAttribute("value");
                                            // Enum.Parse is case-sensitive and throws if the type
                                            // attribute is missing or is not a ConditionType name.
                                            item.ConditionType = (ConditionType)Enum.Parse(typeof(ConditionType), reader.GetAttribute("type"));
                                            continue;
                                        }
                                    case "link":
                                        {
                                            // Links accumulate per item. Surrounding whitespace is
                                            // trimmed and leading slashes and backslashes are
                                            // removed, so " /about/index.aspx " is stored as
                                            // "about/index.aspx".
                                            item.Links.Add(reader.ReadString().Trim().TrimStart(new char[] { '/', '\\' }));
                                            break;
                                        }
                                }
                            }
                        }
                    }
                    if (item != null)
                    {
                        Add(item);
                    }
                    Sort(new MenuItemComparer());
                }
            }
        }

        public void Save()
        {
            // Does nothing when no path has been loaded or saved yet, because Save(string) ignores
            // an empty path.
            Save(resourceFilePath);
        }

        public virtual void Save(string filePath)
        {
            // An empty list is never written, so saving an empty menu leaves any existing file
            // untouched.
            if (!string.IsNullOrEmpty(filePath) && (Count != 0))
            {
                // In-place exchange sort ascending by Sort. Because the test is >=, items with
                // equal Sort are also swapped: two items A and B, both Sort 1, come out as B, A.
                for (int i = 0; i < (Count - 1); i++)
                {
                    for (int j = i + 1; j < Count; j++)
                    {
                        if (this[i].Sort >= this[j].Sort)
                        {
                            BXMenuItem item2 = this[i];
                            this[i] = this[j];
                            this[j] = item2;
                        }
                    }
                }
                using (XmlTextWriter writer = new XmlTextWriter(filePath, BXConfigurationUtility.DefaultEncoding))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("menu");
                    foreach (BXMenuItem item in this)
                    {
                        writer.WriteStartElement("menuitem");
                        writer.WriteStartElement("title");
                        writer.WriteString(item.Title);
                        writer.WriteEndElement();
                        writer.WriteStartElement("sort");
                        writer.WriteString(item.Sort.ToString());
                        writer.WriteEndElement();
                        // The parameter element is written only when both its name and its value
                        // are non-empty.
                        if (!string.IsNullOrEmpty(item.ParamName) && !string.IsNullOrEmpty(item.ParamValue))
                        {
                            writer.WriteStartElement("parameter");
                            writer.WriteAttributeString("name", item.ParamName);
                            writer.WriteAttributeString("value", item.ParamValue);
                            writer.WriteEndElement();
                        }
                        // The condition element is always written, so Load finds a type attribute
                        // when it reads the file back.
                        writer.WriteStartElement("condition");
                        writer.WriteAttributeString("type", item.ConditionType.ToString());
                        writer.WriteAttributeString("value", item.Condition);
                        writer.WriteEndElement();
                        writer.WriteStartElement("links");
                        foreach (string str2 in item.Links)
                        {
                            string str;
                            if (str2 == null)
                            {
                                continue;
                            }
                            // Each link gets the same trimming as in Load. Non-absolute links are
                            // then converted to app-relative form by BXUri. Any exception there is
                            // swallowed and the trimmed text is written instead.
                            str = str2.Trim().TrimStart(new char[] { '/', '\\' });
                            try
                            {
                                if (BXUri.GetUriType(str2) != BXUriType.Absolute)
                                {
                                    str = BXUri.ToAppRelativeUri(str);
                                }
                            }
                            catch
                            {
                            }
                            writer.WriteStartElement("link");
                            writer.WriteString(str);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                // Updated only after a successful write, so a later Save() targets the new file.
                resourceFilePath = filePath;
            }
        }

        public string ResourceFileVirtualPath
        {
            get
            {
                if (!string.IsNullOrEmpty(resourceFilePath))
                {
                    return BXPath.ToVirtualRelativePath(resourceFilePath);
                }
                return string.Empty;
            }
        }
    }
}
