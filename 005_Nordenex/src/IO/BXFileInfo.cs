using System;
using System.Collections.Generic;
using System.IO;

namespace Nordenex.IO
{
	/// <summary>
	/// Facts about files: whether the server executes them, the image extensions, timestamps.
	/// </summary>
	public static class BXFileInfo
	{
		/// <summary>
		/// Extensions of the files that ASP.NET compiles, runs or reads as its configuration.
		/// </summary>
		private static readonly string[] executableExtensions = new string[]
		{
			".aspx", ".ascx", ".ashx", ".asmx", ".asax", ".axd", ".master", ".config", ".browser", ".skin",
			".svc", ".soap", ".rem", ".cs", ".vb", ".resx", ".resources", ".licx", ".dll", ".exe"
		};

		/// <summary>
		/// Folders whose every file ASP.NET loads or compiles.
		/// </summary>
		private static readonly string[] executableFolders = new string[]
		{
			"bin", "App_Code", "App_GlobalResources", "App_LocalResources", "App_WebReferences", "App_Browsers"
		};

		/// <summary>
		/// The kind of the file by its extension and, for the folders ASP.NET loads code from, by its
		/// top folder; the path may be virtual or physical.
		/// </summary>
		public static BXFileType GetFileType(string path)
		{
			if (string.IsNullOrEmpty(path))
				return BXFileType.None;

			string extension = Path.GetExtension(path);
			foreach (string executable in executableExtensions)
				if (string.Equals(extension, executable, StringComparison.OrdinalIgnoreCase))
					return BXFileType.Executable;

			string[] parts = path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length > 1 && parts[0] == "~")
				foreach (string folder in executableFolders)
					if (string.Equals(parts[1], folder, StringComparison.OrdinalIgnoreCase))
						return BXFileType.Executable;

			return BXFileType.None;
		}

		/// <summary>
		/// The time of the file's last change, in ticks; it changes whenever the file does.
		/// </summary>
		public static long GetFileTimestamp(string physicalPath)
		{
			return File.GetLastWriteTimeUtc(physicalPath).Ticks;
		}

		/// <summary>
		/// The extensions of image files, without the dot (e.g. "jpg").
		/// </summary>
		public static ICollection<string> GetImageExtensions()
		{
			List<string> extensions = new List<string>(BXFile.imageExtensions.Length);
			foreach (string extension in BXFile.imageExtensions)
				extensions.Add(extension.TrimStart('.'));
			return extensions;
		}
	}
}
