/*
 * Keeps the "add" elements of an httpModules section as a string dictionary, where the name
 * attribute is the key and the type attribute is the value. AddNode looks the key up through
 * FindNodeByKey and writes into that element, or first appends a new empty one. The indexer reads
 * the type attribute back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Xml;

using Nordenex;
using Nordenex.DataTypes;

namespace Nordenex.Configuration
{
	public class BXHttpModules : BXWebConfigSection<string>
	{
		public BXHttpModules(XmlNode httpModulesRoot)
			: base(httpModulesRoot)
		{ }

		protected override void AddNode(string key, string value)
		{
			XmlNode node = this.FindNodeByKey(key);

			if (node == null)
			{
				// we need create one
				node = this.sectionRoot.OwnerDocument.CreateElement("add");
				this.sectionRoot.AppendChild(node);
			}

			// add/modify attributes

			XmlAttribute attr = (XmlAttribute)this.sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "name", node.NamespaceURI);
			attr.Value = key;
			node.Attributes.Append(attr);

			attr = (XmlAttribute)this.sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "type", node.NamespaceURI);
			attr.Value = value;
			node.Attributes.Append(attr);
		}

		protected override XmlNode FindNodeByKey(string key)
		{
			BXParamsBag<string> bag = new BXParamsBag<string>();
			bag.Add("name", key);

			return FindNode("add", bag);
		}

		#region IDictionary
		public override string this[string key]
		{
			get
			{
				// A missing element and an element with no type attribute both end in
				// KeyNotFoundException.
				if (this.ContainsKey(key) && this.FindNodeByKey(key).Attributes["type"] != null)
				{
					return this.FindNodeByKey(key).Attributes["type"].Value;
				}
				else
					throw new KeyNotFoundException();
			}
			set { this.Add(key, value); }	// we should have here Add
		}
		#endregion
	}
}
