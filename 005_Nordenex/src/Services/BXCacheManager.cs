using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Класс, предоставляющий объекты, реализующие интерфейс IBXCache для хранения данных в кеше.
	/// Служит прослойкой для ядра, каждое обращение к кешу должно осуществляться через этот класс.
	/// В случае, если параметры конфигурационных файлов не указывают на то, что данные должны храниться постоянно, нужно использовать Add() для добавления данных в кеш.
	/// </summary>
	public class BXCacheManager : IBXCache, IEnumerable
	{
		/// <summary>
		/// Shared by every BXCacheManager instance; each constructor call adds "MemoryCache" and
		/// "FileCache" only when they are not registered yet.
		/// </summary>
		private static Dictionary<string, IBXCache> _cacheSet = new Dictionary<string, IBXCache>();
		/// <summary>
		/// Built during type initialization, so the static registry already holds both standard
		/// caches before any static accessor runs.
		/// </summary>
		private static BXCacheManager _current = new BXCacheManager();

		private string _defaultCacheID;

		public BXCacheManager()
		{
			// Name of the registry entry used when the manager forwards calls; it must match a key
			// added by StartupCacheManagers, or DefaultCache yields null.
			DefaultCacheID = "MemoryCache";
			StartupCacheManagers();
		}

		/// <summary>
		/// Создает стандартный набор кеширующих объектов
		/// </summary>
		internal virtual void StartupCacheManagers()
		{
			// Standard caches already present in the shared set are kept as they are.
			lock (_cacheSet)
			{
				if (!_cacheSet.ContainsKey("MemoryCache"))
					_cacheSet.Add("MemoryCache", new BXMemoryCache());
				if (!_cacheSet.ContainsKey("FileCache"))
					_cacheSet.Add("FileCache", new BXFileCache());
			}
		}

		/// <summary>
		/// Получает или устанавливает ключ кеширующего объекта, который игнорирует параметры кеширования и выполняет все запросы к кешу как к временным. 
		/// </summary>
		public string DefaultCacheID
		{
			get { return _defaultCacheID; }
			set { _defaultCacheID = value; }
		}

		/// <summary>
		/// Основной кеширующий объект, в который помещаются данные
		/// </summary>
		public static IBXCache DefaultCache
		{
			get
			{
				// Resolved on every access, so a changed DefaultCacheID takes effect on the next
				// call without rebuilding anything.
				return Current.GetCache(Current.DefaultCacheID);
			}
		}

		/// <summary>
		/// Текущий объект BXCacheManager
		/// </summary>
		public static BXCacheManager Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Файловый кеш
		/// </summary>
		public static IBXCache FileCache
		{
			get
			{
				return _current.GetCache("FileCache");
			}
		}

		/// <summary>
		/// Кеш в памяти
		/// </summary>
		public static BXMemoryCache MemoryCache
		{
			get
			{
				// The cast throws InvalidCastException if the "MemoryCache" entry is not a
				// BXMemoryCache.
				return (BXMemoryCache)_current.GetCache("MemoryCache");
			}
		}


		/// <summary>
		/// Доступ к типизированной версии кеширующего объекта на основе оперативной памяти
		/// </summary>
		public static IBXCache<T> GetTypedMemoryCache<T>()
		{
			return MemoryCache.GetTyped<T>();
		}

		/// <summary>
		/// Доступ к типизированной версии кеширующего объекта на основе файловой системы
		/// </summary>
		public static IBXCache<T> GetTypedFileCache<T>()
		{
			return FileCache.GetTyped<T>();
		}

		/// <summary>
		/// Возвращает объект, реализующий интерфейс IBXCache из коллекции.
		/// </summary>
		/// <param name="cacheID">имя реализации кеша</param>
		/// <returns>Объект, реализующий интерфейс IBXCache</returns>
		public IBXCache GetCache(string cacheID)
		{
			// An unknown ID returns null instead of throwing; callers of DefaultCache rely on this
			// to detect a missing default cache.
			if (!_cacheSet.ContainsKey(cacheID))
				return null;
			else
				return _cacheSet[cacheID];
		}

		/// <summary>
		/// Устанавливает реализацию объекта, реализующего интерфейс IBXCache, в качестве реализации, ответственной за работу с кешем.
		/// </summary>
		/// <param name="masterCache">Объект, реализующий интерфейс IBXCache</param>
		/// <returns>Возвращает флаг true, если установка реализации кеша прошла успешно.</returns>
		public bool SetCache(string cacheID, IBXCache masterCache)
		{
			// Existing IDs are never replaced: a second registration under the same name returns
			// false and leaves the first cache in place.
			if (_cacheSet.ContainsKey(cacheID))
				return false;

			// The ContainsKey check above runs outside the lock, so two concurrent callers can
			// both pass it and the second Add will throw.
			lock (_cacheSet)
			{
				_cacheSet.Add(cacheID, masterCache);
			}

			return true;
		}

		/// <summary>
		/// Возвращает тихущий список сконфигурированных кешей
		/// </summary>
		public static Dictionary<string, IBXCache> GetCacheSet()
		{
			// Returns the live shared dictionary; changes made by callers go straight into the
			// registry without the lock.
			return _cacheSet;
		}


		/// <summary>
		/// Возвращает кешируемый объект, реализующий интерфейс IBXCache, используемый по-умолчанию, с типизированным доступом к кешируемым данным.
		/// </summary>
		/// <typeparam name="T">Тип объекта, который хранится в кеше</typeparam>
		/// <returns>Кешируемый объект по-умолчанию с типизированным доступом к кешируемым данным.</returns>
		public IBXCache<T> GetTypedCache<T>(string cacheID)
		{
			if (!_cacheSet.ContainsKey(cacheID))
				return null;
			else
				return _cacheSet[cacheID].GetTyped<T>();
		}


		#region IBXCache Members
		/// <summary>
		/// Добавляет элемент в кеш.
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <param name="value">Значение элемента</param>
		/// <returns>Значение добавленного элемента</returns>
		public object Add(
			string key, object value,
			CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration,
			CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			// Every forwarding member checks for a missing default cache and returns null, false,
			// 0 or nothing instead of throwing.
			if (DefaultCache == null)
				return null;

			return DefaultCache.Add(key, value,
				dependencies, absoluteExpiration, slidingExpiration,
				priority, onRemoveCallback);
		}


		/// <summary>
		/// Получает элемент из кеша по ключу
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <returns>Значение элемента</returns>
		public object Get(string key)
		{
			if (DefaultCache == null)
				return null;

			return DefaultCache.Get(key);
		}


		/// <summary>
		/// Вставляет элемент в кеш.
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <param name="value">Значение элемента</param>
		public void Insert(string key, object value)
		{
			if (DefaultCache == null)
				return;

			DefaultCache.Insert(key, value);
		}

		/// <summary>
		/// Вставляет элемент в кеш.
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <param name="value">Значение элемента</param>
		/// <param name="dependencies">Зависимости элемента</param>
		public void Insert(string key, object value, CacheDependency dependencies)
		{
			if (DefaultCache == null)
				return;

			DefaultCache.Insert(key, value, dependencies);
		}

		/// <summary>
		/// Вставляет элемент в кеш.
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <param name="value">Значение элемента</param>
		/// <param name="dependencies">Зависимости элемента</param>
		/// <param name="absoluteExpiration">Абсолютное время хранения</param>
		/// <param name="slidingExpiration">Время хранения после последнего обращения</param>
		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			if (DefaultCache == null)
				return;

			DefaultCache.Insert(key, value, dependencies, absoluteExpiration, slidingExpiration);
		}

		/// <summary>
		/// Вставляет элемент в кеш.
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <param name="value">Значение элемента</param>
		/// <param name="dependencies">Зависимости элемента</param>
		/// <param name="absoluteExpiration">Абсолютное время хранения</param>
		/// <param name="slidingExpiration">Время хранения после последнего обращения</param>
		/// <param name="priority">Приоритет элемента</param>
		/// <param name="onRemoveCallback">Делегат, вызывающийся при удалении элемента</param>
		public void Insert(
			string key, object value,
			CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration,
			CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			if (DefaultCache == null)
				return;

			DefaultCache.Insert(key, value,
				dependencies, absoluteExpiration, slidingExpiration,
				priority, onRemoveCallback);
		}


		/// <summary>
		/// Удаляет элемент из кеша по ключу
		/// </summary>
		/// <param name="key">Индекс элемента</param>
		/// <returns>Удаленный элемент</returns>
		public object Remove(string key)
		{
			if (DefaultCache == null)
				return null;

			return DefaultCache.Remove(key);
		}


		/// <summary>
		/// Возвращает кеширующий объект, реализующий интерфейс IBXCache, с типизированным доступом к кешированию объектов
		/// </summary>
		/// <typeparam name="T">Тип объекта, который хранится в кеше</typeparam>
		public IBXCache<T> GetTyped<T>()
		{
			if (DefaultCache == null)
				return null;

			return DefaultCache.GetTyped<T>();
		}


		/// <summary>
		/// Пометить сроки группы как устаревшие
		/// </summary>
		/// <param name="group">Имя группы</param>
		/// <returns>Количество записей, помеченные как устаревшие</returns>
		public int RemoveGroup(string group)
		{
			if (DefaultCache == null)
				return 0;

			return DefaultCache.RemoveGroup(group);
		}


		/// <summary>
		/// Пометить сроки кеш как устаревший
		/// </summary>
		public void RemoveAll()
		{
			if (DefaultCache == null)
				return;

			DefaultCache.RemoveAll();
		}


		/// <summary>
		/// Устанавливает значение опции кеша
		/// </summary>
		/// <param name="option">Имя опции</param>
		/// <param name="value">Значение опции</param>
		/// <returns>true - значение опции изменено</returns>
		public bool SetCacheOpt(string option, object value)
		{
			if (DefaultCache == null)
				return false;

			return DefaultCache.SetCacheOpt(option, value);
		}


		/// <summary>
		/// Получает значение опции кеша
		/// </summary>
		/// <param name="option">Имя опции</param>
		/// <returns>Значение опции</returns>
		public object GetCacheOpt(string option)
		{
			// Returns boolean false, not null, when no default cache exists, so callers cannot
			// tell this from an option that is really false.
			if (DefaultCache == null)
				return false;

			return DefaultCache.GetCacheOpt(option);
		}

		/// <summary>
		/// Количество элементов в кеше
		/// </summary>
		public int Count
		{
			// Unlike the methods above, this member and the ones below do not check for null and
			// throw NullReferenceException when DefaultCacheID names no registered cache.
			get {  return DefaultCache.Count; }
		}

		/// <summary>
		/// Эффективное ограничение на объем физической памяти (в процентах от объема физической памяти), используемой кешем
		/// </summary>
		/// <remarks>
		/// Если кеш использует менее n процентов объема физической памяти (n равно меньшему из двух значений: PercentagePhysicalMemoryLimit и <see cref="M:EffectivePercentagePhysicalMemoryLimit"/>),
		/// то ASP.NET не будет возвращать кеш.
		/// </remarks>
		public long EffectivePercentagePhysicalMemoryLimit
		{
			get { return DefaultCache.EffectivePercentagePhysicalMemoryLimit; }
		}

		/// <summary>
		/// Эффективное ограничение на объем личной памяти (в байтах), используемой кешем
		/// </summary>
		/// <remarks>
		/// Если кеш использует менее n байт памяти (n равно меньшему из двух значений: PrivateByteLimit и <see cref="M:EffectivePrivateByteLimit"/>),
		/// то ASP.NET не будет возвращать кеш.
		/// </remarks>
		public long EffectivePrivateBytesLimit
		{
			get { return DefaultCache.EffectivePrivateBytesLimit; }
		}

		/// <summary>
		/// Индексатор, к элементам в кеше
		/// </summary>
		/// <param name="key">Индекс</param>
		/// <returns>Значение элемента</returns>
		public object this[string key]
		{
			get
			{
				return DefaultCache[key];
			}
			set
			{
				DefaultCache[key] = value;
			}
		}
		#endregion

		/// <summary>
		/// Имя класса, реализующего объект кеша
		/// </summary>
		public string CacheID
		{
			get
			{
				return DefaultCache.CacheID;
			}
		}
		#region IBXCache Members


		/// <summary>
		/// Получает перечислитель всех записей в кеше
		/// </summary>
		/// <returns>Перечислитель</returns>
		public IEnumerator GetEnumerator()
		{
			return DefaultCache.GetEnumerator();
		}
		#endregion
	}
}
