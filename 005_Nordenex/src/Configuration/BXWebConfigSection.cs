using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Nordenex.DataTypes;

namespace Nordenex.Configuration
{
	/// <summary>
	/// <p>Represents access to sections of web.config file:
	/// <code>&lt;<b>appSettings</b>&gt; </code> or
	/// <code>&lt;<b>connectionStrings</b>&gt; </code>.</p>
	/// 
	/// <p>In principle, is wrapper over some somehow typed Hashtable.</p> 
	/// </summary>
	public abstract class BXWebConfigSection<T> : BXParamsBag<T>
	{
		/// <summary>
		/// Each section instance gets its own helper, and all node lookups go through it relative
		/// to sectionRoot.
		/// </summary>
		protected BXXmlHelper helper = new BXXmlHelper();

		/// <summary>
		/// Xml-element of web.config file that represents section settings.
		/// </summary>
		protected XmlNode sectionRoot;

		/// <summary>
		/// Must be overriden in subclasses to enumerate ways of searching inner elements of the section.
		/// </summary>
		/// <param name="key">Name of the element to search in Xml representation.</param>
		/// <returns><code>Xml.XmlNode</code>. null if element isn't found.</returns>
		protected abstract XmlNode FindNodeByKey(string key);

		/// <summary>
		/// Must be overriden in subclasses to define XmlElement corresponding to given value to be added
		/// to the section. 
		/// 
		/// <p><i> Adding means copying value to the appropriate XmlElement object properties  
		/// in Xml-file of configuration settings and setting proper attributes. </i></p>
		/// </summary>
		/// <param name="key">Name of the adding element.</param>
		/// <param name="value">Value to the added cell.<p><i>Must be at least <code>IConvertible</code></i></p></param> 
		protected abstract void AddNode(string key, T value);

		/// <summary>
		/// Indexer to get or set a parameter of the section by key.
		/// </summary>
		public abstract T this[string key] { get; set; }

		/// <summary>
		/// Default constructor always assumes that <code>sectionRoot</code> must be created and appended
		/// to outer root node before use.
		/// </summary>
		public BXWebConfigSection()
		{
		}

		/// <summary>
		/// Construcor of configuration section requires an element of configuration xml file as a root.
		/// </summary>
		public BXWebConfigSection(XmlNode sectionRoot)
			: this()
		{
			// The node is kept by reference, so edits change the owning XmlDocument in place.
			// Saving that document to disk is left to the caller.
			this.sectionRoot = sectionRoot;
		}

		/// <summary>
		/// Searches a specified node which represent a kernel element of config section. 
		/// </summary>
		/// <param name="name">Name of the desired node.</param>
		/// <param name="parameters">Searching attributes for the desired node.</param>
		/// <returns><code>XmlNode</code> instance or null if node isn't found.</returns>
		protected XmlNode FindNode(string name, BXParamsBag<string> parameters)
		{
			// The search is scoped to sectionRoot; the parameters are attribute values that the
			// node must carry.
			return helper.FindNodeByName(name, sectionRoot, parameters);
		}

		protected XmlNode FindNode(string name)
		{
			return helper.FindNodeByName(name, sectionRoot);
		}

		/// <summary>
		/// Determines whether the <code>BXWebConfigSection</code> contains a specific parameter.
		/// </summary>
		/// <param name="key">The <code>key</code> to locate in the <code>BXWebConfigSection</code>.</param>
		/// <returns><p><b>true</b> if key is found in the <code>BXWebConfigSection</code>; otherwise, <b>false</b></p></returns>
		public bool ContainsKey(string key)
		{
			// A null key is passed on to the subclass lookup unchanged.
			return !(FindNodeByKey(key) == null);
		}

		/// <summary>
		/// Removes a parameter from the section. No effects applies if key is not found.
		/// </summary>
		/// <param name="key">The <code>key</code> to locate in the <code>BXWebConfigSection</code>.</param>
		/// <returns>True if element was removed; otherwise false.</returns>
		public bool Remove(string key)
		{
			if (ContainsKey(key))
			{
				// Only the first matching node is removed. If duplicate keys exist, a later call
				// can still find another one.
				FindNodeByKey(key).ParentNode.RemoveChild(FindNodeByKey(key));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds parameter into the section.
		/// 
		///  <p><i>Adding means copying value to the appropriate XmlElement object properties  
		/// in Xml-file of configuration settings and setting proper attributes. For example, 
		/// Add method adds appropriate element to the appSettings.settings node and 
		/// sets add.var.name=&lt;key&gt; and add.var.value=&lt;value&gt; attributes.</i></p>
		/// </summary>
		/// <param name="key">Name of the adding element.</param>
		/// <param name="value">Value to the added cell.<p><i>Must be at least <code>IConvertible</code></i></p></param>
		public void Add(string key, T value)
		{
			// Whether an existing key is overwritten or duplicated depends on the subclass
			// AddNode.
			AddNode(key, value);
		}
	}

	#region Kernel implementations

	/// <summary>
	/// Implementation of <code>BXWebConfigSection</code> class that represents access 
	/// to the connectionStrings section.
	/// </summary>
	public class BXConnectionStrings : BXWebConfigSection<string>
	{
		/// <summary>
		/// The node passed in should be the connectionStrings element, whose children are add
		/// elements.
		/// </summary>
		public BXConnectionStrings(XmlNode connectionStringsRoot)
			: base(connectionStringsRoot)
		{
		}

		/// <summary>
		/// Adds parameter into the connection strings section.
		/// </summary>
		/// <param name="key">Name of the adding element.</param>
		/// <param name="value">Value to the added cell.<p><i>Must be at least <code>IConvertible</code></i>.</p></param> 
		protected override void AddNode(string key, string value)
		{
			// An existing entry with the same name is reused, so adding twice updates it instead
			// of creating a duplicate.
			XmlNode newNode = FindNodeByKey(key);
			if (newNode == null)
			{
				// New elements are appended at the end of the section, after any existing entries.
				newNode = sectionRoot.OwnerDocument.CreateElement("add");
				sectionRoot.AppendChild(newNode);
			}

			// Append name attribute
			XmlAttribute nameAttr = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "name", newNode.NamespaceURI);
			nameAttr.Value = key;
			// Appending an attribute with a name the node already has replaces the old one, so the
			// update does not create duplicate attributes.
			newNode.Attributes.Append(nameAttr);

			// Append value attribute
			XmlAttribute valueAttr = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "connectionString", newNode.NamespaceURI);
			// A null value stays null and is written out as an empty attribute.
			valueAttr.Value = value;
			newNode.Attributes.Append(valueAttr);
		}

		/// <summary>
		/// Finds element which corresponds to given key.
		/// </summary>
		/// <param name="key">Name of the element to search in Xml representation.</param>
		/// <returns><code>Xml.XmlNode</code>. null if element isn't found.</returns>
		protected override XmlNode FindNodeByKey(string key)
		{
			BXParamsBag<string> attribs = new BXParamsBag<string>();
			attribs.Add("name", key);
			// Entries are matched by the name attribute on add elements, which is how
			// connectionStrings identifies its items.
			return FindNode("add", attribs);
		}

		/// <summary>
		/// Indexer property for GET/SET an element not only by index, actually by key.
		/// </summary>
		public override string this[string key]
		{
			get
			{
				// An entry that has a name but no connectionString attribute is treated as
				// missing.
				if (ContainsKey(key) && FindNodeByKey(key).Attributes["connectionString"] != null)
					return FindNodeByKey(key).Attributes["connectionString"].Value;
				else
					throw new System.Collections.Generic.KeyNotFoundException();
			}

			set
			{
				// Setting a value either creates the entry or overwrites the existing one, through
				// AddNode.
				Add(key, value);
			}
		}
	}
	#endregion
}
