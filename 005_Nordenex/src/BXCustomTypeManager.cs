/*
 * Discovers custom field-type user controls on disk and serves them by type name. The first read
 * of CustomTypes, GetCustomType or CreateInstance scans every subfolder of ~/nordenex/customtypes/
 * for a customtype.ascx and loads each one as a control. The result is cached in one shared
 * dictionary that is built once under a lock, keyed by TypeName and re-inserted in ascending Title
 * order. CreateInstance looks a type up in that cache and then loads a fresh control from its
 * path.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.IO;
using Nordenex.IO;

namespace Nordenex
{
	public static class BXCustomTypeManager
	{
		private static object lockObject = new object();
		private static BXCustomTypeDictionary customTypes = null;
		public static BXCustomTypeDictionary CustomTypes
		{
			get
			{
				// The dictionary is built lazily on first access. The second null check inside the
				// lock stops two threads that both saw null from scanning twice.
				if (customTypes == null)
				{
					lock (lockObject)
					{
						if (customTypes == null)
						{
							customTypes = LoadCustomTypes();
						}
					}
				}
				return customTypes;
			}
		}

		public static BXCustomType GetCustomType(string typeName)
		{
			if (customTypes == null)
			{
				lock (lockObject)
				{
					if (customTypes == null)
					{
						customTypes = LoadCustomTypes();
					}
				}
			}
			if (customTypes.ContainsKey(typeName))
				return customTypes[typeName];
			return null;
		}

		public static BXCustomType CreateInstance(string typeName)
		{
			BXCustomType customType = GetCustomType(typeName);
			if (customType != null)
			{
				// Loads a new control from the cached type's path, so each call returns a separate
				// instance. The result is null if the name is unknown or the loaded control is not
				// a BXCustomType.
				return new UserControl().LoadControl(customType.AppRelativeVirtualPath) as BXCustomType;
			}
			return null;
		}

		private static BXCustomTypeDictionary LoadCustomTypes()
		{
			BXCustomTypeDictionary tmpCustomTypesDict = new BXCustomTypeDictionary();
			List<BXCustomType> tmpCustomTypesList = new List<BXCustomType>();
			UserControl pageStub = new UserControl();

			string customTypesPath = BXPath.MapPath("~/nordenex/customtypes/");

			DirectoryInfo di = new DirectoryInfo(customTypesPath);
			if (di.Exists)
			{
				foreach (DirectoryInfo diCustomType in di.GetDirectories())
				{
                    foreach (FileInfo fi in diCustomType.GetFiles("customtype.ascx"))
					{
						try
						{
							// A control that throws while loading, or that is not a BXCustomType,
							// is skipped and the scan goes on.
							BXCustomType customType = pageStub.LoadControl(BXPath.ToVirtualRelativePath(fi.FullName)) as BXCustomType;
							if (customType != null && !tmpCustomTypesDict.ContainsKey(customType.TypeName))
							{	// В словарь заносим только первый с таким именем (порядок поиска - root)
								tmpCustomTypesDict.Add(customType.TypeName, customType);
								tmpCustomTypesList.Add(customType);
							}
						}
						catch
						{
						}
					}
				}
			}
			#region Сортировка
			// Exchange sort by Title using culture-aware comparison; for example, titles C, A, B
			// end up as A, B, C.
			for (int i = 0; i < tmpCustomTypesList.Count - 1; i++)
				for (int j = i + 1; j < tmpCustomTypesList.Count; j++)
					if (string.Compare(tmpCustomTypesList[i].Title, tmpCustomTypesList[j].Title) > 0)
					{
						BXCustomType bxTemp = tmpCustomTypesList[i];
						tmpCustomTypesList[i] = tmpCustomTypesList[j];
						tmpCustomTypesList[j] = bxTemp;
					}
			#endregion

			// Re-adds the entries in sorted order; the set of keys is the same as before the sort.
			tmpCustomTypesDict.Clear();
			foreach (BXCustomType customType in tmpCustomTypesList)
			{
				tmpCustomTypesDict.Add(customType.TypeName, customType);
			}
			return tmpCustomTypesDict;
		}
	}
}
