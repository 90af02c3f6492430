namespace Nordenex.Configuration
{
	using System;
	using System.Xml;

	/// <summary>
	/// Represents a &lt;compilation> > &lt;assemblies> > &lt;add assembly="assemblyName" /> configuration section of the web.config file.
	/// </summary>
	public class BXCompilationAssemblies : BXWebConfigList<string>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXCompilationAssemblies"/> class.
		/// </summary>
		/// <param name="compilationAssembliesRoot">The node of &lt;compilation> > &lt;assemblies>.</param>
		public BXCompilationAssemblies(XmlNode compilationAssembliesRoot)
			: base(compilationAssembliesRoot)
		{
		}

		/// <summary>
		/// Adds a value in the element list.
		/// </summary>
		/// <param name="value">The value to add.</param>
		protected override void AddNode(string value)
		{
			// Duplicates are avoided: an <add> is appended only when no element with the same
			// assembly value exists.
			XmlNode testNode = FindNode(value);
			if (testNode == null)
			{
				testNode = sectionRoot.OwnerDocument.CreateElement("add");
				sectionRoot.AppendChild(testNode);
				// The attribute is created in the element's namespace so the later FindNode lookup
				// matches it.
				XmlAttribute attribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "assembly", testNode.NamespaceURI);
				attribute.Value = value;
				testNode.Attributes.Append(attribute);
			}
		}

		/// <summary>
		/// Finds an element &lt;compilation> > &lt;assemblies> > &lt;add> in the list.
		/// </summary>
		/// <param name="value">The finding value.</param>
		/// <returns>The wanted node in the XmlNode list.</returns>
		protected override XmlNode FindNode(string value)
		{
			// The lookup matches an "add" element by its "assembly" attribute only.
			Nordenex.DataTypes.BXParamsBag<string> attrs = new Nordenex.DataTypes.BXParamsBag<string>();
			attrs.Add("assembly", value);
			return FindNode("add", attrs);
		}
	}
}
