/*
 * Describes a module and its versions, where each version lists dependency entries made of a
 * module id and a version; Clone calls chain downward, so cloning a module rebuilds each non-null
 * nested list.
 */
namespace SiteUpdater
{
	public class BXUpdaterModule
	{
		public string moduleId;
		public string name;
		public string description;

		public BXUpdaterSortedList<BXUpdaterVersion, BXVersion> versions;

		public BXUpdaterModule Clone()
		{
			var res = new BXUpdaterModule();
			res.moduleId = moduleId;
			res.name = name;
			res.description = description;

			// A null versions list stays null in the copy instead of becoming empty.
			if (versions != null)
			{
				res.versions = new BXUpdaterSortedList<BXUpdaterVersion, BXVersion>();

				// Keys are reused directly; each BXVersion value is cloned, which also clones its
				// dependency entries.
				foreach (var pairVersion in versions)
					res.versions.Add(pairVersion.Key, pairVersion.Value.Clone());
			}

			return res;
		}

		public class BXVersionControl
		{
			public string moduleId;
			public BXUpdaterVersion version;

			#region Описание зависимости модуля

			public BXVersionControl Clone()
			{
				return new BXVersionControl
				{
					moduleId = this.moduleId,
					version =  version,
				};
			}

			#endregion
		}

		public class BXVersion
		{
			public BXUpdaterVersion version;
			public string description;

			#region Зависимости модуля

			public BXUpdaterList<BXVersionControl> versionControl;

			public BXVersion Clone()
			{
				var res = new BXVersion();
				res.version = version;
				res.description = description;
				// The same null rule applies here: a missing dependency list is not turned into an
				// empty one.
				if (versionControl != null)
				{
					res.versionControl = new BXUpdaterList<BXVersionControl>();

					foreach (var item in versionControl)
						res.versionControl.Add(item.Clone());
				}
				return res;
			}

			#endregion
		}
	}
}
