/*
 * Helpers for the file system: a recursive copy that overwrites existing files, creation of every
 * missing directory along a path, and joining several path parts.
 */
using System.Collections.Generic;

namespace Nordenex.IO
{
	public static class BXDirectory
	{
		public static void CopyDirectory(string Src, string Dst) 
		{
			// A trailing separator lets child names be appended by plain concatenation.
			if(Dst[Dst.Length - 1] != System.IO.Path.DirectorySeparatorChar)
				Dst += System.IO.Path.DirectorySeparatorChar;
			if(!System.IO.Directory.Exists(Dst)) 
				System.IO.Directory.CreateDirectory(Dst);
			string[] Files = System.IO.Directory.GetFileSystemEntries(Src);
			foreach(string Element in Files) 
			{
				if(System.IO.Directory.Exists(Element))
					CopyDirectory(Element, Dst + System.IO.Path.GetFileName(Element));
				else
					System.IO.File.Copy(Element, Dst + System.IO.Path.GetFileName(Element), true);
			}
		}

		public static void EnsureDirectoryExists(string directory)
		{
			Stack<System.IO.DirectoryInfo> missing = new Stack<System.IO.DirectoryInfo>();

			// Determine first non-existing parent dir
			for (System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(directory); di != null; di = di.Parent)
			{
				if (di.Exists)
					break;
				missing.Push(di);
			}

			// Create in order from first missing to last
			while (missing.Count > 0)
			{
				// Popping yields the outermost missing directory first, so each parent exists
				// before its child is created.
				missing.Pop().Create();
			}
		}
		public static string PathCombine(params string[] parts)
		{
			if (parts.Length == 0)
				return string.Empty;

			string res = parts[0];
			for (int i = 1; i < parts.Length; ++i)
			{
				// Path.Combine drops everything before a later rooted part.
				res = System.IO.Path.Combine(res, parts[i]);
			}
			return res;
		}
	}
}
