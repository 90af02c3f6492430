/*
 * Keeps one registry of component groups for the whole process, shaped as a tree: root groups sit
 * in a static list ordered by Sort, and each group keeps its children ordered the same way. A
 * constructed group is registered only when no group anywhere in the tree has its key; otherwise
 * the new object stays unregistered. A static ReaderWriterLock guards every lookup and insert. The
 * default-group properties build a new instance on each read, so only the first read of each one
 * registers it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading;

using Nordenex.Services.Text;

namespace Nordenex.Components
{
	public class BXComponentGroup
	{
		private readonly string key;
		private readonly string title;
		private readonly int sort;
		private readonly BXComponentGroup parent;
		/// <summary>
		/// Guarded by rwl like the static groups list, and changed only through Add while the
		/// writer lock is held.
		/// </summary>
		private List<BXComponentGroup> childs;

		public BXComponentGroup(string key, string title, int sort, BXComponentGroup parent)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			this.key = key;
			this.title = title;
			this.sort = sort;
			this.parent = parent;
			childs = new List<BXComponentGroup>();

			// When the key is found, nothing else happens under the lock; only a miss upgrades to
			// the writer lock.
			rwl.AcquireReaderLock(Timeout.Infinite);
			try
			{
				BXComponentGroup f = BXComponentGroup.Find(null, key);
				if (f == null)
				{
					LockCookie lc = rwl.UpgradeToWriterLock(Timeout.Infinite);
					try
					{
						// Double check (ReaderWriterLock doesn't upgrade lock atomically)
						if (BXComponentGroup.Find(null, key) == null)
						{
							if (parent == null)
							{
								groups.Add(this);
								// Roots are reordered by ascending Sort after each insert, so
								// groups with Sort 300 and then 100 end up ordered 100, 300.
								groups.Sort(delegate(BXComponentGroup g1, BXComponentGroup g2) { return g1.Sort.CompareTo(g2.Sort); });
							}
							else
							{
								// The child is attached to the registered group with the parent's
								// key, not to the instance passed in, which may be a duplicate
								// that was never registered; the field is updated to match.
								parent = BXComponentGroup.Find(null, parent.Key);
								this.parent = parent;
								parent.Add(this);
							}
						}
					}
					finally
					{
						// The downgrade restores the reader lock, so that ReleaseLock in the outer
						// finally releases a lock that is held.
						rwl.DowngradeFromWriterLock(ref lc);
					}
				}
			}
			finally
			{
				rwl.ReleaseLock();
			}
		}

		private void Add(BXComponentGroup child)
		{
			if (child == null)
				throw new ArgumentNullException("child");

			// Double check
			bool isFind = false;
			foreach (BXComponentGroup g in childs)
			{
				if (string.Equals(g.Key, child.Key))
				{
					isFind = true;
					break;
				}
			}

			if (!isFind)
			{
				childs.Add(child);
				childs.Sort(delegate (BXComponentGroup g1, BXComponentGroup g2) { return g1.Sort.CompareTo(g2.Sort); });
			}
		}

		public int Sort { get { return sort; } }
		public string Key { get { return key; } }
		public string Title { get { return title; } }
		public BXComponentGroup Parent { get { return parent; } }

		/// <summary>
		/// A null currentGroup searches every root; otherwise the method checks the group and then
		/// its subtree depth first, and returns the first case-sensitive key match. Both callers
		/// hold rwl.
		/// </summary>
		private static BXComponentGroup Find(BXComponentGroup currentGroup, string key)
		{
			if (currentGroup == null)
			{
				foreach (BXComponentGroup child in groups)
				{
					BXComponentGroup g = Find(child, key);
					if (g != null)
						return g;
				}
			}
			else
			{
				if (currentGroup.Key.Equals(key))
					return currentGroup;

				foreach (BXComponentGroup child in currentGroup.childs)
				{
					BXComponentGroup g = Find(child, key);
					if (g != null)
						return g;
				}
			}

			return null;
		}

		static List<BXComponentGroup> groups = new List<BXComponentGroup>();
		static ReaderWriterLock rwl = new ReaderWriterLock();

		#region Default groups
		public static BXComponentGroup Content
		{
			get { return new BXComponentGroup("content", Services.BXLoc.GetModuleMessage("main", "Groups.Content"), 100, null); }
		}

		public static BXComponentGroup Service
		{
			get { return new BXComponentGroup("service", Services.BXLoc.GetModuleMessage("main", "Groups.Service"), 200, null); }
		}

		public static BXComponentGroup Communication
		{
			get { return new BXComponentGroup("communication", Services.BXLoc.GetModuleMessage("main", "Groups.Communication"), 300, null); }
		}

		public static BXComponentGroup Store
		{
			get { return new BXComponentGroup("e-store", Services.BXLoc.GetModuleMessage("main", "Groups.E-store"), 400, null); }
		}

		public static BXComponentGroup Utility
		{
			get { return new BXComponentGroup("utility", Services.BXLoc.GetModuleMessage("main", "Groups.Utility"), 500, null); }
		}
		#endregion
	}
}
