using System;
using System.Collections.Generic;
using System.Xml;

using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// The captions an information block gives its element fields, kept in b_IBlock.XmlCaptionsInfo
	/// as &lt;captions&gt;&lt;caption name="..."&gt;text&lt;/caption&gt;...&lt;/captions&gt;.
	/// </summary>
	public class BXIBlockCaptionsInfo
	{
		private const string RootElementName = "captions";
		private const string CaptionElementName = "caption";
		private const string NameAttributeName = "name";

		private IBXTextEncoder textEncoder;
		private Dictionary<string, string> captions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		private bool isLoaded = false;

		/// <param name="textEncoder">The encoder the captions are read through; null means the default one.</param>
		public BXIBlockCaptionsInfo(IBXTextEncoder textEncoder)
		{
			this.textEncoder = textEncoder ?? BXTextEncoder.DefaultEncoder;
		}

		/// <summary>
		/// Whether <see cref="Load"/> has run.
		/// </summary>
		public bool IsLoaded
		{
			get { return isLoaded; }
		}

		/// <summary>
		/// Gets (encoded) or sets (raw) the caption of a field; a missing caption reads as null and
		/// setting null removes it.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string caption;
				return captions.TryGetValue(name, out caption) ? textEncoder.Encode(caption) : null;
			}
			set
			{
				if (value == null)
					captions.Remove(name);
				else
					captions[name] = value;
			}
		}

		/// <summary>
		/// Replaces the captions with those of the XML; null or empty XML gives no captions.
		/// </summary>
		public void Load(string xml)
		{
			captions.Clear();
			if (!string.IsNullOrEmpty(xml))
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(xml);
				foreach (XmlNode node in document.DocumentElement.ChildNodes)
				{
					XmlElement caption = node as XmlElement;
					if (caption != null && caption.Name == CaptionElementName && caption.HasAttribute(NameAttributeName))
						captions[caption.GetAttribute(NameAttributeName)] = caption.InnerText;
				}
			}
			isLoaded = true;
		}

		/// <summary>
		/// The captions as XML, or null when there are none.
		/// </summary>
		public string Save()
		{
			if (captions.Count == 0)
				return null;

			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement(RootElementName);
			document.AppendChild(root);
			foreach (KeyValuePair<string, string> caption in captions)
			{
				XmlElement element = document.CreateElement(CaptionElementName);
				element.SetAttribute(NameAttributeName, caption.Key);
				element.InnerText = caption.Value;
				root.AppendChild(element);
			}
			return document.OuterXml;
		}
	}
}
