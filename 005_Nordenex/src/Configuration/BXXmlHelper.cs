/*
 * Finds and creates XML nodes by name or by a slash-separated path. FindNodeByPath walks one level
 * per path segment with the name-only FindNodeByName and returns null at the first segment that
 * has no match. EnsureNodeByPath walks the same way but starts from the document itself, and it
 * appends missing elements below the document element instead of giving up. Names are matched
 * ignoring case. Only direct children are searched at each step, never deeper descendants.
 */
using System;
using System.Xml;

using Nordenex.IO;
using Nordenex.DataTypes;

namespace Nordenex.Configuration
{
    public class BXXmlHelper
    {

        /// <summary>
        /// Returns the first direct child whose name matches ignoring case and whose attributes
        /// pass IsMatch, or null when no child does.
        /// </summary>
        public XmlNode FindNodeByName(string name, XmlNode root, BXParamsBag<string> parameters)
        {
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase) && IsMatch(node, parameters))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// A parameter whose attribute is absent from the node does not cause a mismatch. Only a
        /// present attribute with a different value does, and the values are compared ordinally and
        /// case-sensitively. Example: parameters {id=a} accept &lt;x/&gt; and &lt;x id="a"/&gt; but
        /// reject &lt;x id="b"/&gt;.
        /// </summary>
        public bool IsMatch(XmlNode node, BXParamsBag<string> parameters)
        {
            foreach (string key in parameters.Keys)
            {
                if (node.Attributes[key] != null && !string.Equals(parameters[key], node.Attributes[key].Value))
                {
                    return false;
                }
            }
            return true;
        }

        public XmlNode FindNodeByName(string name, XmlNode root)
        {
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return node;
                }
            }
            return null;
        }

        public XmlNode FindNodeByPath(string path, XmlNode root)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            // Both backslash and forward slash separate segments, and empty segments from doubled
            // or leading separators are dropped, so "/a//b" gives {a, b}.
            string[] names = path.Split("\\/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0) return null;
            XmlNode node = FindNodeByName(names[0], root);
            if (node == null) return null;
            for (int i = 1; i < names.Length; ++i)
            {
                node = FindNodeByName(names[i], node);
                if (node == null) return null;
            }
            return node;
        }

        public XmlNode EnsureNodeByPath(string path, XmlDocument doc)
        {
            if (doc == null || string.IsNullOrEmpty(path)) return null;
            string[] names = path.Split("\\/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0) return null;
            // The search starts at the document node, so the first segment has to name the
            // existing document element.
            XmlNode root = doc;
            XmlNode node = null;
            for (int i = 0; i < names.Length; ++i)
            {
                node = FindNodeByName(names[i], root);
                if (node == null)
                {
                    // Only segments below the document element are created when missing; a missing
                    // first segment raises XmlException instead.
                    if (i > 0)
                    {
                        node = doc.CreateElement(names[i]);
                        root.AppendChild(node);
                    }
                    else
                    {
                        throw new XmlException("No such document root like " + names[i]);
                    }
                }
                root = node;
            }
            return node;
        }
    }
}
