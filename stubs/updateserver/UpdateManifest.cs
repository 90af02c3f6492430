using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Nordenex.Stubs.UpdateServer
{
	/// <summary>
	/// The answers in the form the updater reads: manifest XML (/DATA) and the gzip package.
	/// </summary>
	public static class UpdateManifest
	{
		/// <summary>An answer with nothing in it.</summary>
		public static byte[] Empty()
		{
			return Save(new XElement("DATA"));
		}

		/// <summary>A refusal: one /DATA/ERROR.</summary>
		public static byte[] Error(string type, string message)
		{
			return Save(new XElement("DATA", new XElement("ERROR", new XAttribute("TYPE", type), message)));
		}

		/// <summary>
		/// The list of what is offered, the package address, and RESPONSE with a code of that list
		/// that the updater sends back as spd.
		/// </summary>
		public static byte[] List(List<ModuleVersion> offer, string packageUrl)
		{
			XElement modules = Modules(offer);
			string code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modules.ToString()))).Substring(0, 8).ToLowerInvariant();
			XElement data = new XElement("DATA", new XElement("RESPONSE", new XAttribute("CRC_CODE", code)));
			if (offer.Count > 0)
			{
				data.Add(new XElement("URLS", new XAttribute("URL", packageUrl)));
				data.Add(modules);
			}
			return Save(data);
		}

		/// <summary>
		/// The gzip package of the offered versions: /update_info.xml, then every file of every
		/// version as &lt;module id&gt;/&lt;path&gt;, older versions first.
		/// </summary>
		public static byte[] Package(List<ModuleVersion> offer)
		{
			List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
			long size = 0;
			foreach (ModuleVersion version in offer)
			{
				string[] paths = Directory.GetFiles(version.Folder, "*", SearchOption.AllDirectories);
				Array.Sort(paths, StringComparer.Ordinal);
				foreach (string path in paths)
				{
					byte[] content = File.ReadAllBytes(path);
					files.Add(new KeyValuePair<string, byte[]>(version.ModuleId + "/" + Path.GetRelativePath(version.Folder, path).Replace(Path.DirectorySeparatorChar, '/'), content));
					size += content.Length;
				}
			}

			XElement info = new XElement("DATA");
			if (files.Count > 0)
				info.Add(new XElement("FILES", new XAttribute("COUNT", files.Count), new XAttribute("SIZE", size)));
			if (offer.Count > 0)
				info.Add(Modules(offer));

			MemoryStream package = new MemoryStream();
			using (GZipStream gzip = new GZipStream(package, CompressionLevel.Optimal, true))
			{
				WriteRecord(gzip, "/update_info.xml", Save(info));
				foreach (KeyValuePair<string, byte[]> file in files)
					WriteRecord(gzip, file.Key, file.Value);
			}
			return package.ToArray();
		}

		/// <summary>
		/// MODULES with a MODULE per module and a VERSION per version, the children of the
		/// version's &lt;VERSION&gt; file copied in.
		/// </summary>
		private static XElement Modules(List<ModuleVersion> offer)
		{
			XElement modules = new XElement("MODULES");
			XElement module = null;
			foreach (ModuleVersion version in offer)
			{
				if (module == null || (string)module.Attribute("ID") != version.ModuleId)
				{
					module = new XElement("MODULE", new XAttribute("ID", version.ModuleId), new XAttribute("NAME", version.ModuleId), new XAttribute("DESCRIPTION", ""));
					modules.Add(module);
				}
				XElement element = new XElement("VERSION", new XAttribute("ID", version.Version.ToString()));
				if (File.Exists(version.DescriptionFile))
					element.Add(XElement.Load(version.DescriptionFile).Elements());
				module.Add(element);
			}
			return modules;
		}

		/// <summary>
		/// One record: the header's length in 5 ASCII characters, the header "&lt;size&gt;|&lt;path&gt;",
		/// the content.
		/// </summary>
		private static void WriteRecord(Stream stream, string path, byte[] content)
		{
			byte[] header = Encoding.ASCII.GetBytes(content.Length + "|" + path);
			byte[] length = Encoding.ASCII.GetBytes(header.Length.ToString().PadRight(5));
			stream.Write(length, 0, length.Length);
			stream.Write(header, 0, header.Length);
			stream.Write(content, 0, content.Length);
		}

		private static byte[] Save(XElement data)
		{
			MemoryStream stream = new MemoryStream();
			using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				new XDocument(data).Save(writer);
			return stream.ToArray();
		}
	}
}
