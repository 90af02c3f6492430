using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.XPath;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// The xml side of T-SQL, run as SQLite functions: building FOR XML rows, and the xml type's nodes(), value(),
	/// exist() and query() methods (XPath over the fragment; a nodes() row is its node's own XML).
	/// </summary>
	public static class XmlFunctions
	{
		/// <summary>One FOR XML row: tag, then (name, value) pairs; @a attribute, a element, ~a raw xml element, '' text.</summary>
		public static string Row(object[] args)
		{
			string tag = (string)args[0];
			StringBuilder attributes = new StringBuilder();
			StringBuilder content = new StringBuilder();
			for (int i = 1; i + 1 < args.Length; i += 2)
			{
				string name = (string)args[i];
				object value = args[i + 1];
				if (value == null || value is DBNull)
					continue;
				bool raw = name.StartsWith("~");
				if (raw)
					name = name.Substring(1);
				string text = Text(value);
				if (name.StartsWith("@"))
					attributes.Append(' ').Append(name.Substring(1)).Append("=\"").Append(Escape(text, true)).Append('"');
				else if (name == "")
					content.Append(raw ? text : Escape(text, false));
				else
				{
					string[] path = name.Split('/');
					foreach (string part in path)
						content.Append('<').Append(part).Append('>');
					content.Append(raw ? text : Escape(text, false));
					foreach (string part in path.Reverse())
						content.Append("</").Append(part).Append('>');
				}
			}
			if (tag == "")
				return content.ToString();
			if (content.Length == 0)
				return "<" + tag + attributes + "/>";
			return "<" + tag + attributes + ">" + content + "</" + tag + ">";
		}

		public static string Wrap(string tag, string inner)
		{
			return string.IsNullOrEmpty(inner) ? "<" + tag + "/>" : "<" + tag + ">" + inner + "</" + tag + ">";
		}

		private static string Text(object value)
		{
			if (value is double d)
				return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
			return Values.ToText(value);
		}

		private static string Escape(string text, bool attribute)
		{
			string escaped = SecurityElement.Escape(text);
			return attribute ? escaped : escaped.Replace("&apos;", "'").Replace("&quot;", "\"");
		}

		/// <summary>Loads a fragment; in a nodes() row the context is its one node, else the document root.</summary>
		private static XPathNavigator Load(string xml, bool nodeContext)
		{
			XmlReaderSettings settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, DtdProcessing = DtdProcessing.Prohibit };
			XPathDocument document;
			try
			{
				document = new XPathDocument(XmlReader.Create(new StringReader(xml), settings));
			}
			catch (XmlException e)
			{
				throw new SqlError(9400, "XML parsing: " + e.Message);
			}
			XPathNavigator navigator = document.CreateNavigator();
			if (nodeContext)
			{
				XPathNavigator node = navigator.SelectSingleNode("node()");
				if (node != null)
					return node;
			}
			return navigator;
		}

		private static XPathNodeIterator Select(string xml, string path, bool nodeContext)
		{
			try
			{
				return Load(xml, nodeContext).Select(path);
			}
			catch (XPathException e)
			{
				throw new SqlError(2389, "XQuery: " + e.Message);
			}
		}

		/// <summary>xml.nodes(path): the outer XML of each node, as a JSON array for json_each.</summary>
		public static string Nodes(string xml, string path, bool nodeContext)
		{
			List<string> nodes = new List<string>();
			if (xml != null)
				foreach (XPathNavigator node in Select(xml, path, nodeContext))
					nodes.Add(node.NodeType == XPathNodeType.Element ? node.OuterXml : node.Value);
			return JsonSerializer.Serialize(nodes);
		}

		/// <summary>xml.value(path, type): the first node's text, converted to the SQLite value of the type.</summary>
		public static object Value(string xml, string path, string type, bool nodeContext)
		{
			if (xml == null)
				return null;
			XPathNodeIterator nodes = Select(xml, path, nodeContext);
			if (!nodes.MoveNext())
				return null;
			return Values.ToSqlite(Values.Coerce(nodes.Current.Value, SqlType.Parse(type)));
		}

		public static long Exist(string xml, string path, bool nodeContext)
		{
			return xml != null && Select(xml, path, nodeContext).MoveNext() ? 1 : 0;
		}

		public static string Query(string xml, string path, bool nodeContext)
		{
			if (xml == null)
				return null;
			StringBuilder sb = new StringBuilder();
			foreach (XPathNavigator node in Select(xml, path, nodeContext))
				sb.Append(node.NodeType == XPathNodeType.Element ? node.OuterXml : node.Value);
			return sb.ToString();
		}
	}
}
