using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.DataLayer;

namespace Nordenex.Services
{
	/// <summary>
	/// Keeps rewrite rules in memory per site, each list kept sorted by Sort then Id; changes mark
	/// the site dirty, and Save writes only dirty sites to their config files.
	/// </summary>
	public static class BXSefUrlRuleManager
	{
		const string RootElement = "urlRewriting";
		const string ConfigFile = "sef.{0}.config";

		/// <summary>
		/// dataSync guards the data dictionary and the rule lists; dirtySync guards only
		/// dirtySites, so MarkDirty can be called while dataSync is held.
		/// </summary>
		static readonly ReaderWriterLock dataSync;
		static readonly ReaderWriterLock dirtySync;
		internal static Dictionary<string, List<BXSefUrlRuleData>> data;

		static int updating;
		static int nextId;

		/// <summary>
		/// 	<para>Возвращает признак того, находится ли менеджер в режиме обновления правил перезаписи.</para>
		/// </summary>
		public static bool IsUpdating { get { return updating > 0; } }


		/// <summary>
		/// Kept sorted with ordinal string comparison so MarkDirty can use BinarySearch and never
		/// store a site id twice.
		/// </summary>
		static List<string> dirtySites; // ids of sites with dirty data
		static DataOrderComparer dataOrderComparer;

		class DataOrderComparer : IComparer<BXSefUrlRuleData>
		{
			public int Compare(BXSefUrlRuleData x, BXSefUrlRuleData y)
			{
				// Plain subtraction can overflow for Sort values far apart in sign, e.g.
				// int.MaxValue - (-1), and give the wrong order.
				int result = x.Sort - y.Sort;

				// Id breaks ties, so rules with equal Sort keep the order in which they were added
				// or loaded.
				return result != 0 ? result : x.Id - y.Id;
			}
		}

		static BXSefUrlRuleManager()
		{
			dataSync = new ReaderWriterLock();
			dirtySync = new ReaderWriterLock();
			nextId = 0;

			dataOrderComparer = new DataOrderComparer();

			dirtySites = new List<string>();
			// Site ids match case-insensitively here, but dirtySites compares them ordinally, so
			// "S1" and "s1" can both be marked dirty.
			data = new Dictionary<string, List<BXSefUrlRuleData>>(StringComparer.InvariantCultureIgnoreCase);
			// Runs once, on first use of the manager, so the first access reads every site's
			// config file.
			Load();
		}

		/// <summary>
		/// Moves an attached rule to its new site's list. rdata.SiteId must already hold the new
		/// id, and both sites are marked dirty so both files are rewritten.
		/// </summary>
		internal static void ChangeSite(BXSefUrlRuleData rdata, string oldSiteId)
		{
			dataSync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				List<BXSefUrlRuleData> lst;

				if (data.TryGetValue(oldSiteId, out lst))
				{
					lst.Remove(rdata);
					MarkDirty(oldSiteId);
				}

				if (!data.TryGetValue(rdata.SiteId, out lst))
					data.Add(rdata.SiteId, lst = new List<BXSefUrlRuleData>());

				int index = lst.BinarySearch(rdata, dataOrderComparer);
				// On an exact match, inserting after it keeps the list sorted; otherwise ~index is
				// the sorted insertion point.
				lst.Insert(index < 0 ? ~index : index + 1, rdata);

				MarkDirty(rdata.SiteId);
			}
			finally
			{
				dataSync.ReleaseWriterLock();
			}
		}

		internal static void Resort(BXSefUrlRuleData rdata)
		{
			dataSync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				List<BXSefUrlRuleData> lst;

				if (!data.TryGetValue(rdata.SiteId, out lst))
					return;

				// The item must come out first; Sort has already changed, so its old position no
				// longer fits the order and BinarySearch would be unreliable.
				lst.Remove(rdata);
				int index = lst.BinarySearch(rdata, dataOrderComparer);
				lst.Insert(index < 0 ? ~index : index + 1, rdata);

				MarkDirty(rdata.SiteId);
			}
			finally
			{
				dataSync.ReleaseWriterLock();
			}
		}

		internal static void MarkDirty(string siteId)
		{
			dirtySync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				int index = dirtySites.BinarySearch(siteId);

				if (index >= 0)
					return;

				dirtySites.Insert(~index, siteId);
			}
			finally
			{
				dirtySync.ReleaseWriterLock();
			}
		}

		internal static void UnmarkDirty(string siteId)
		{
			dirtySync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				dirtySites.Remove(siteId);
			}
			finally
			{
				dirtySync.ReleaseWriterLock();
			}
		}

		internal static void UnmarkAllDirty()
		{
			dirtySync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				dirtySites.Clear();
			}
			finally
			{
				dirtySync.ReleaseWriterLock();
			}
		}

		internal static string[] GetDirty()
		{
			dirtySync.AcquireReaderLock(Timeout.Infinite);

			try
			{
				return dirtySites.ToArray();
			}
			finally
			{
				dirtySync.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Does nothing for an already attached rule, so adding the same rule twice gives it no
		/// second Id and no duplicate entry.
		/// </summary>
		static void StorageAdd(BXSefUrlRule rule)
		{
			BXSefUrlRuleData rdata = rule.data;

			if (rdata.isAttached)
				return;

			dataSync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				// Ids are unique only until the next Load, which renumbers every rule from 0.
				rdata.Id = nextId++;
				rdata.isAttached = true;

				List<BXSefUrlRuleData> lst;

				if (!data.TryGetValue(rdata.SiteId, out lst))
					data.Add(rdata.SiteId, lst = new List<BXSefUrlRuleData>());

				int index = lst.BinarySearch(rule.data, dataOrderComparer);
				lst.Insert(index < 0 ? ~index : index + 1, rule.data);

				MarkDirty(rdata.SiteId);
			}
			finally
			{
				dataSync.ReleaseWriterLock();
			}
		}

		static string FilePath(BXSite site)
		{
			if (site == null)
				return null;

			// A site with no id uses "_", and any character outside 0-9a-zA-Z becomes "_"; e.g.
			// "s1-en" becomes file "sef.s1_en.config".
			string siteId = "_";

			if (!string.IsNullOrEmpty(site.Id))
				siteId = site.Id;

			siteId = Regex.Replace(siteId, @"[^0-9a-zA-Z]", "_");

			var dir = BXPath.ToVirtualRelativePath(site.Directory);

			return BXPath.Combine(dir, string.Format(ConfigFile, siteId));
		}

		/// <summary>
		/// 	<para>Загружает все конфигурационные файлы в вебсайта.</para>
		/// </summary>
		public static void Load()
		{
			dataSync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				// Existing rule objects are detached and given Id -1 so that wrappers still held
				// by callers no longer count as attached.
				foreach (List<BXSefUrlRuleData> lst in data.Values)
				{
					foreach (var item in lst)
					{
						item.isAttached = false;
						item.Id = -1;
					}

					lst.Clear();
				}

				nextId = 0;

				BXSiteCollection sites = BXSite.GetList(null, null);

				foreach (BXSite site in sites)
				{
					string file = FilePath(site);

					if (file == null)
						continue;

					string path = BXPath.ToPhysicalPath(file);

					if (!File.Exists(path))
						continue;

					List<BXSefUrlRuleData> lst;

					if (!data.TryGetValue(site.Id, out lst))
						data.Add(site.Id, lst = new List<BXSefUrlRuleData>());

					using (var reader = XmlReader.Create(path))
					{
						// Moves past the first two nodes before the loop; a file too short to
						// allow that is skipped, and later sites still load.
						if (!reader.Read() || !reader.Read())
							continue;

						while (reader.Read())
						{
							BXSefUrlRuleData item = BXSefUrlRuleData.Read(reader);

							// Read gives null for nodes that are not rules, and those are skipped.
							if (item == null)
								continue;

							item.Id = nextId++;
							item.isAttached = true;
							// The site comes from the file being read, not from the XML, so a rule
							// always belongs to the site whose file holds it.
							item.SiteId = site.Id;

							lst.Add(item);
						}
					}

					lst.Sort(dataOrderComparer);
				}

				// Everything now matches disk, so any marks left from before the reload are
				// cleared.
				UnmarkAllDirty();
			}
			finally
			{
				dataSync.ReleaseWriterLock();
			}
		}

		public static void Save()
		{
			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Encoding = BXConfigurationUtility.DefaultEncoding;
			xmlSettings.Indent = true;
			xmlSettings.IndentChars = "\t";

			// A reader lock is enough because saving only reads the lists; writers wait until
			// every dirty site is written.
			dataSync.AcquireReaderLock(Timeout.Infinite);

			try
			{
				// Works on a snapshot, so marks added during the save do not change the loop.
				foreach (string siteId in GetDirty())
				{
					if (siteId == null)
						continue;

					BXSite site = BXSite.GetById(siteId);
					string filePath = FilePath(site);

					if (filePath == null)
						continue;

					List<BXSefUrlRuleData> lst;

					if (!data.TryGetValue(siteId, out lst))
						continue;

					try
					{
						BXSecureIO.DirectoryEnsureExists(BXPath.GetDirectory(filePath));

						using (XmlWriter writer = XmlWriter.Create(BXPath.ToPhysicalPath(filePath), xmlSettings))
						{
							writer.WriteStartDocument();
							writer.WriteStartElement(RootElement);

							foreach (BXSefUrlRuleData item in lst)
								item.Write(writer);

							writer.WriteEndElement();
						}
					}
					catch
					{
						// If the write fails, this site is unmarked and the exception goes on;
						// later dirty sites stay marked and the final clear is skipped.
						UnmarkDirty(siteId);
						throw;
					}
				}

				UnmarkAllDirty();
			}
			finally
			{
				dataSync.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// 	<para>Устанавливает флаг режима обновления правил перезаписи.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		/// <remarks>
		/// 	<para>Рекомендуется вызывать этот метод при выполнении множества операций 
		/// через менеджер (например, вставки множества правил для импорта).</para>
		/// 	<para>Сохранение правил выполняется автоматически при выполнении множества операций только один раз, в конце операции.</para>
		/// </remarks>
		public static void BeginUpdate()
		{
			// Not atomic and takes no lock, so concurrent BeginUpdate/EndUpdate calls from several
			// threads can lose counts.
			updating++;
		}

		/// <summary>
		/// 	<para>Сбрасывает флаг режима обновления правил перезаписи.</para>
		/// </summary>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		public static void EndUpdate()
		{
			if (updating > 0)
			{
				updating--;
				// Only the outermost EndUpdate saves; extra EndUpdate calls at zero do nothing.
				if (updating == 0)
					Save();
			}
		}

		/// <summary>
		/// 	<para>Добавляет правило перезаписи в конфигурационный файл и сохраняет его.</para>
		/// </summary>
		/// <param name="rule">
		/// 	<para>Правило перезаписи для вставки в конфигурационный файл.</para>
		/// </param>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// 	<para>Параметр rule является пустой ссылкой (Nothing в Visual Basic).</para>
		/// </exception>
		public static void Add(BXSefUrlRule rule)
		{
			if (rule == null)
				throw new ArgumentNullException("rule");

			StorageAdd(rule);

			if (!IsUpdating)
				Save();
		}

		/// <summary>
		/// 	<para>Добавляет правила перезаписи в конфигурационный файл и сохраняет его.</para>
		/// </summary>
		/// <param name="rules">
		/// 	<para>Коллекция правил перезаписи для вставки в конфигурационный файл.</para>
		/// </param>
		/// <returns>
		///		<para>-</para>
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// 	<para>Параметр rules является пустой ссылкой (Nothing в Visual Basic).</para>
		/// </exception>
		public static void Add(BXSefUrlRuleCollection rules)
		{
			if (rules == null)
				throw new ArgumentNullException("rules");

			foreach (BXSefUrlRule rule in rules)
				StorageAdd(rule);

			if (!IsUpdating)
				Save();
		}

		/// <summary>
		/// Удаляет правило перезаписи и сохраняет изменения в конфигурационный файл.
		/// </summary>
		/// <param name="rule">Правило перезаписи для удаления.</param>
		/// <returns>Количество удаленных элементов.</returns>
		/// <remarks>
		/// <para>Если указанное правило не существует, метод возвращает число 0 и не сможет сгенерировать исключение.</para>
		/// </remarks>
		public static int Delete(BXSefUrlRule rule)
		{
			if (rule == null)
				throw new ArgumentNullException("rule");

			dataSync.AcquireWriterLock(Timeout.Infinite);

			try
			{
				BXSefUrlRuleData rdata = rule.data;
				List<BXSefUrlRuleData> lst;

				if (!data.TryGetValue(rdata.SiteId, out lst))
					return 0;

				// The list compares by reference, so a rule not held by this manager, such as a
				// clone, is not found and 0 is returned.
				if (!lst.Remove(rdata))
					return 0;

				MarkDirty(rdata.SiteId);
				rdata.Id = -1;
				rdata.isAttached = false;
			}
			finally
			{
				dataSync.ReleaseWriterLock();
			}

			if (!IsUpdating)
				Save();

			return 1;
		}

		/// <summary>
		/// Удаляет правила перезаписи по отдельному фильтру и сохраняет изменения в конфигурационный файл.
		/// </summary>
		/// <param name="filter">Фильтр, соответствующий правилам перезаписи, подлежащим удалению.</param>
		/// <returns>Количество удаленных элементов.</returns>
		/// <remarks>
		/// <para>Если указанное правило не существует, метод возвращает число 0 и не сможет сгенерировать исключение.</para>
		/// </remarks>
		public static int Delete(BXFormFilter filter)
		{
			int result = 0;

			{
				// A null or empty filter matches every rule, so Delete(null) removes all rules on
				// all sites.
				var filter2 = filter == null || filter.Count == 0 ? null : new Filter(filter);

				dataSync.AcquireWriterLock(Timeout.Infinite);

				try
				{
					foreach (var kv in data)
					{
						var lst = kv.Value;
						// Matched rules are detached inside the predicate so that their wrappers
						// stop marking sites dirty.
						int rcount = lst.RemoveAll(delegate(BXSefUrlRuleData x)
						{
							if (filter2 == null || filter2.Check(x))
							{
								x.Id = -1;
								x.isAttached = false;
								return true;
							}

							return false;
						});

						if (rcount != 0)
						{
							MarkDirty(kv.Key);
							result += rcount;
						}
					}
				}
				finally
				{
					dataSync.ReleaseWriterLock();
				}
			}

			if (!IsUpdating)
				Save();

			return result;
		}

		class Filter
		{
			private BXSefUrlRuleData.FormFilter[] filters;

			public Filter(BXFormFilter filter)
			{
				filters = new BXSefUrlRuleData.FormFilter[filter.Count];
				for (int i = 0; i < filter.Count; ++i)
					filters[i] = new BXSefUrlRuleData.FormFilter(filter[i]);
			}

			public bool Check(BXSefUrlRuleData x)
			{
				for (int i = 0; i < filters.Length; ++i)
					if (!filters[i].Check(x))
						return false;
				return true;
			}
		}

		class Sorter : IComparer<BXSefUrlRuleData>
		{
			IComparer<BXSefUrlRuleData>[] sorters;

			/// <summary>
			/// Each key/value pair becomes one comparer; only the value "desc", ignoring case,
			/// sorts descending, and any other value sorts ascending.
			/// </summary>
			public Sorter(BXFormOrderBy sort)
			{
				sorters = new IComparer<BXSefUrlRuleData>[sort.Count];
				int index = 0;
				foreach (KeyValuePair<string, string> kv in sort)
					sorters[index++] = new BXSefUrlRuleData.FieldComparer(kv.Key, !string.Equals(kv.Value, "desc", StringComparison.OrdinalIgnoreCase));
			}

			public int Compare(BXSefUrlRuleData x, BXSefUrlRuleData y)
			{
				for (int i = 0; i < sorters.Length; ++i)
				{
					int cmp = sorters[i].Compare(x, y);
					if (cmp != 0)
						return cmp;
				}

				// Equal on every key returns 0; List.Sort is not stable, so the order of such
				// rules is not fixed.
				return 0;
			}
		}

		/// <summary>
		/// Возвращает список всех правил перезаписи.
		/// </summary>
		/// <returns>Найденная коллекция правил перезаписи.</returns>
		public static BXSefUrlRuleCollection GetList()
		{
			return GetList(null);
		}

		/// <summary>
		/// Возвращает список правил перезаписи, соответствующих указанному фильтру.
		/// </summary>
		/// <param name="filter">Фильтр, соответствующий правилам перезаписи, которые нужно найти.</param>
		/// <returns>Найденная коллекция правил перезаписи.</returns>
		public static BXSefUrlRuleCollection GetList(BXFormFilter filter)
		{
			return GetList(filter, null);
		}

		/// <summary>
		/// Возвращает список правил перезаписи, соответствующих указанному фильтру, отсортированный по заданному критерию.
		/// </summary>
		/// <param name="filter">Фильтр, соответствующий правилам перезаписи, которые нужно найти.</param>
		/// <param name="sort">Параметры для сортировки найденных правил перезаписи.</param>
		/// <returns>Найденная коллекция правил перезаписи.</returns>
		public static BXSefUrlRuleCollection GetList(BXFormFilter filter, BXFormOrderBy sort)
		{
			return GetList(filter, sort, null);
		}

		/// <summary>
		/// Возвращает список правил перезаписи, соответствующих указанному фильтру, отсортированный по заданному критерию и 
		/// используя определенные параметры запроса.
		/// </summary>
		/// <param name="filter">Фильтр, соответствующий правилам перезаписи, которые нужно найти.</param>
		/// <param name="sort">Параметры для сортировки найденных правил перезаписи.</param>
		/// <param name="queryParams">Параметры выборки, отвечающие за частичную выборку.</param>
		/// <returns>Найденная коллекция правил перезаписи.</returns>
		public static BXSefUrlRuleCollection GetList(BXFormFilter filter, BXFormOrderBy sort, BXQueryParams queryParams)
		{
			Filter filter2 = filter == null || filter.Count == 0 ? null : new Filter(filter);
			Sorter sorter = sort == null || sort.Count == 0 ? null : new Sorter(sort);

			List<BXSefUrlRuleData> datas;

			dataSync.AcquireReaderLock(Timeout.Infinite);
			try
			{
				// With no filter the total size is counted first, so the result list is allocated
				// only once.
				if (filter2 == null)
				{
					int sz = 0;
					foreach (var kv in data)
						sz += kv.Value.Count;

					datas = new List<BXSefUrlRuleData>(sz);

					foreach (var kv in data)
						datas.AddRange(kv.Value);
				}
				else
				{
					datas = new List<BXSefUrlRuleData>();
					foreach (var kv in data)
						foreach (var item in kv.Value)
							if (filter2.Check(item))
								datas.Add(item);
				}
			}
			finally
			{
				dataSync.ReleaseReaderLock();
			}

			// Sorting happens after the lock is released, on a local copy; without a sort, rules
			// come grouped by site in dictionary order.
			if (sorter != null)
				datas.Sort(sorter);

			if (queryParams != null && queryParams.AllowPaging)
			{
				// Both bounds are clamped, e.g. start 8 and count 5 over 10 rules gives items
				// 8..9, and start 15 gives an empty page.
				int start = Math.Min(Math.Max(queryParams.PagingStartIndex, 0), datas.Count);
				int count = Math.Max(Math.Min(queryParams.PagingRecordCount, datas.Count - start), 0);

				datas = datas.GetRange(start, count);
			}

			BXSefUrlRuleCollection result = new BXSefUrlRuleCollection(datas.Count);
			foreach (var rdata in datas)
				result.Add(new BXSefUrlRule(rdata));
			return result;
		}

		/// <summary>
		/// 	<para>Возвращает количество всех элементов в таблице.</para>
		/// </summary>
		/// <returns>
		///		<para>Количество найденных элементов.</para>
		/// </returns>
		public static int Count()
		{
			return Count(null);
		}

		/// <summary>
		/// 	<para>Возвращает количество элементов в таблице, соответствующих указанному фильтру.</para>
		/// </summary>
		/// <param name="filter">
		/// 	<para>Фильтр, соответствующий записям, которые нужно подсчитать.</para>
		/// </param>
		/// <returns>
		///		<para>Количество найденных элементов.</para>
		/// </returns>
		public static int Count(BXFormFilter filter)
		{
			var filter2 = filter == null || filter.Count == 0 ? null : new Filter(filter);

			int result = 0;
			dataSync.AcquireReaderLock(Timeout.Infinite);
			try
			{
				foreach (var kv in data)
				{
					if (filter2 == null)
						result += kv.Value.Count;
					else
						foreach (var item in kv.Value)
							if (filter2.Check(item))
								result++;
				}
			}
			finally
			{
				dataSync.ReleaseReaderLock();
			}

			return result;
		}

		/// <summary>
		/// A linear scan over all sites; returns null for a missing id or for -1, which detached
		/// rules carry.
		/// </summary>
		public static BXSefUrlRule Get(int id)
		{
			BXSefUrlRuleData result;

			dataSync.AcquireReaderLock(Timeout.Infinite);
			try
			{
				foreach (var lst in data.Values)
				{
					result = lst.Find(delegate(BXSefUrlRuleData x) { return x.Id == id; });
					if (result != null)
						return new BXSefUrlRule(result);
				}
			}
			finally
			{
				dataSync.ReleaseReaderLock();
			}

			return null;
		}
                    
		/// <summary>
		/// Получает все правила перезаписи для указанного сайта.
		/// </summary>
		/// <param name="siteId">Указывает сайт, для которого нужно получить правила перезаписи.</param>
		/// <returns>Перечисление, содержащее правила перезаписи.</returns>
		public static IEnumerable<BXSefUrlRule> GetRulesForSite(string siteId)
		{
			if (siteId == null)
				throw new ArgumentNullException("siteId");

			// This is an iterator, so the reader lock is taken on the first MoveNext and released
			// only when enumeration ends or is disposed. Stopping partway without disposing leaves
			// it held and blocks every writer.
			dataSync.AcquireReaderLock(Timeout.Infinite);

			try
			{
				List<BXSefUrlRuleData> datas;

				if (!data.TryGetValue(siteId, out datas))
					yield break;

				foreach (var item in datas)
					yield return new BXSefUrlRule(item);
			}
			finally
			{
				dataSync.ReleaseReaderLock();
			}
		}
	}
}
