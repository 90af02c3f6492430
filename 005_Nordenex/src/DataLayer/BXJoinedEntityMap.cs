/*
 * Keeps the mappers that load joined entities for one entity scheme, keyed by their join path
 * (such as "Order/Items") and sorted case-insensitively. RegisterFieldforMapping routes each field
 * of a joined table to a mapper, creating mappers along the join path, and caches the result per
 * query table alias. BuildSelectList and BuildFromList then let every mapper add its parts to the
 * query. After loading, Sublist and Descend pass the mappers below a child's path on to that child
 * entity, with re-based paths, and run their value transfer.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// The collection of joined-entity mappers for one root scheme; each path appears at most once.
	/// </summary>
	public class BXJoinedEntityMap : IBXJoinedEntityMap, IEnumerable<IBXJoinedEntityMapper>, IEnumerable, ICloneable
	{
		/// <summary>
		/// Created on first Add or enumeration; keyed by mapper Path with a case-insensitive
		/// comparer, so "Items" and "items" collide.
		/// </summary>
		private SortedList<string, IBXJoinedEntityMapper> _items = null;
		private BXSchemeBase _rootScheme = null;
		private BXJoinedEntityPath _path = null;
		/// <summary>
		/// Maps a field's QueryTableAlias to the mapper chosen for it, so later fields of the same
		/// joined table skip the path walk in RegisterFieldforMapping.
		/// </summary>
		Dictionary<string, TableInfo> _tableInfoDictionary = null;

		public BXJoinedEntityMap()
		{
		}

		public BXJoinedEntityMap(BXSchemeBase rootScheme)
		{
			this.RootScheme = rootScheme;
		}

		/// <summary>
		/// Rejects a second mapper with the same path (case-insensitive) with
		/// InvalidOperationException and returns the map for chaining.
		/// </summary>
		public IBXJoinedEntityMap Add(IBXJoinedEntityMapper item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (this._items == null)
				this._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);
			else if (this._items.ContainsKey(item.Path))
				throw new InvalidOperationException(string.Format("BXJoinedEntityMapper with path '{0}' already exists!", item.Path));

			// The root scheme is copied at the moment of adding, so setting RootScheme afterwards
			// does not reach mappers already added.
			item.RootScheme = this._rootScheme;

			this._items.Add(item.Path, item);
			return this;
		}

		public IBXJoinedEntityMap Add(IEnumerable<IBXJoinedEntityMapper> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			foreach (IBXJoinedEntityMapper item in items)
				this.Add(item);

			return this;
		}

		public IBXJoinedEntityMap Remove(IBXJoinedEntityMapper item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			if (this._items != null && this._items.ContainsKey(item.Path))
				this._items.Remove(item.Path);

			return this;
		}

		public void Clear()
		{
			if (this._items != null)
				this._items.Clear();

			if (this._tableInfoDictionary != null)
				this._tableInfoDictionary.Clear();
		}

		public IBXJoinedEntityMapper FindByPath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			if (this._items == null || this._items.Count == 0)
				return null;

			IBXJoinedEntityMapper result;
			return this._items.TryGetValue(path, out result) ? result : null;
		}

		/// <summary>
		/// The cast throws InvalidCastException when the mapper stored under the path is of another
		/// type; a missing path gives null.
		/// </summary>
		public Mapper FindByPath<Mapper>(string path) where Mapper:class, IBXJoinedEntityMapper
		{
			IBXJoinedEntityMapper mapper = this.FindByPath(path);
			return mapper == null ? null : (Mapper)mapper;
		}

		/// <summary>
		/// Returns copies of the mappers strictly below path, with the prefix removed: for keys
		/// "Orders", "Orders/Items", "Orders/Items/Product" and path "Orders", the result holds
		/// "Items" and "Items/Product". An empty path gives a full clone; the result has no root
		/// scheme.
		/// </summary>
		public BXJoinedEntityMap Sublist(string path)
		{
			if (string.IsNullOrEmpty(path))
				return (BXJoinedEntityMap)this.Clone();

			string strPath = path.EndsWith("/", StringComparison.Ordinal) ? path : path + "/";
			BXJoinedEntityMap result = new BXJoinedEntityMap();

			if (this._items == null)
				return result;

			int iStartAt = -1;
			// The path itself must be a key; without a mapper at "Orders" nothing below it is
			// returned, even if "Orders/Items" exists.
			if ((iStartAt = this._items.IndexOfKey(path)) < 0)
				return result;
			
			// filter items, assume items are ordered by path
			for (int i = iStartAt + 1; i < this._items.Keys.Count; i++)
			{
				// The first key without the "path/" prefix ends the scan, so all descendants must
				// sort directly after the parent key.
				string key = this._items.Keys[i];
				if (!key.StartsWith(strPath, StringComparison.InvariantCultureIgnoreCase))
					break;

				if (result._items == null)
					result._items = new SortedList<string, IBXJoinedEntityMapper>(StringComparer.InvariantCultureIgnoreCase);

				// Mappers are cloned so that changing Path does not alter the entries of this map.
				IBXJoinedEntityMapper item = (IBXJoinedEntityMapper)this._items.Values[i].Clone();
				key = key.Substring(strPath.Length);
				item.Path = key;
				result._items.Add(key, item);
			}

			return result;
		}

		/// <summary>
		/// Each stored mapper must be a BXJoinedEntityMapper, since the foreach casts every value.
		/// </summary>
		public void TransferValues(BXEntity parent, BXEntity child)
		{
			if (_items == null) return;

			foreach (BXJoinedEntityMapper item in _items.Values)
				item.TransferValues(parent, child);
		}

		/// <summary>
		/// Hands the mappers below childPath to the child entity and runs their value transfer from
		/// parent to child.
		/// </summary>
		public void Descend(BXEntity parent, BXEntity child, string childPath)
		{
			BXJoinedEntityMap newMap = this.Sublist(childPath);

			// Merging into an existing map throws if the child already holds a mapper with one of
			// the re-based paths.
			if (child.JoinedEntityMap == null)
				child.JoinedEntityMap = newMap;
			else
				child.JoinedEntityMap.Add((IEnumerable<IBXJoinedEntityMapper>)newMap);

			if (newMap == null)
				return;

			newMap.TransferValues(parent, child);
		}

		public BXSchemeBase RootScheme
		{
			get { return this._rootScheme; }
			set { this._rootScheme = value; }
		}

		/// <summary>
		/// Returns false for a field of the root table (no assignment) and true once the field is
		/// handed to a mapper, with the field's full table path.
		/// </summary>
		public bool RegisterFieldforMapping(BXSchemeFieldBase field)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			if (this._rootScheme == null)
				throw new InvalidOperationException("Root scheme is not found!");

			// check whether is joined table
			BXSchemeFieldBase.BXAssignField fieldAssignment =
					field.AssignTo.Count > 0 ? field.AssignTo[0] : null;
			// is it root?
			if (fieldAssignment == null)
				return false;

			string mapperPath = string.Empty;
			BXJoinedEntityMapper mapper = null;

			TableInfo tableInfo;
			// Cache hit: the mapper that earlier took a field with the same table alias takes this
			// one too.
			if (this._tableInfoDictionary != null &&
					this._tableInfoDictionary.TryGetValue(field.QueryTableAlias, out tableInfo))
			{
				mapper = this.FindByPath<BXJoinedEntityMapper>(tableInfo.MapperPath);
				mapperPath = tableInfo.Path;
			}

			if (mapper == null)
			{
				// check components
				if (this._path == null)
					this._path = new BXJoinedEntityPath();

				// One path object is reused for every call, so it is rebuilt from the field here
				// each time.
				this._path.SetByField(field);

				BXJoinedEntityMapper prevMapper = null;
				BXJoinedEntityMapper parentMapper = null;
				for (int i = 0; i < this._path.Length; i++)
				{
					// iterate path, go down if suitable relationship found
					string path = this._path.ToString(i + 1);
					// Descends only through one-to-one joins. For "Order/Items/Product" with Order
					// one-to-one and Items one-to-many: "Order" gets an injection mapper,
					// "Order/Items" an XML mapper with Order as TopMapper, and "Product" is left
					// to the Items mapper.
					if (mapper == null || mapper.Relationship == BXSchemeRelationship.OneToOne)
					{
						if (prevMapper != null)
							parentMapper = prevMapper;

						// retrieve mapper
						prevMapper = this.FindByPath<BXJoinedEntityMapper>(path);
						if (prevMapper == null)
						{
							// create needed entry
							BXSchemeRelationship relationship = this._rootScheme.GetRelationship(path);

							// A one-to-one join loads into the parent row itself; other kinds need
							// a mapper that reads the rows as XML.
							if (relationship == BXSchemeRelationship.OneToOne)
								prevMapper = new BXJoinedEntityStateInjectionMapper(path);
							else
								prevMapper = new BXJoinedEntityStateXmlMapper(path, relationship);

							prevMapper.TopMapper = parentMapper;
							this.Add(prevMapper);
						}

						mapper = prevMapper;
					}
				}
				// The field's full path, not the mapper's, so the mapper can build nested
				// subqueries for the remaining components.
				mapperPath = this._path.ToString();

				// cache
				if (this._tableInfoDictionary == null)
					this._tableInfoDictionary = new Dictionary<string, TableInfo>();
				// A repeated alias can only occur when the cached mapper was missing; its entry
				// is replaced.
				this._tableInfoDictionary[field.QueryTableAlias] =
					new TableInfo(field.QueryTableAlias, mapperPath, mapper.Path);
			}

			mapper.RegisterField(field, mapperPath);
			return true;
		}

		public bool IsFieldRegisteredForMapping(BXSchemeFieldBase field)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			TableInfo tableInfo;
			if (this._tableInfoDictionary == null ||
				!this._tableInfoDictionary.TryGetValue(field.QueryTableAlias, out tableInfo))
				return false;

			// An alias in the cache whose mapper has since been removed is an error, not an
			// unregistered field.
			BXJoinedEntityMapper mapper = this.FindByPath<BXJoinedEntityMapper>(tableInfo.MapperPath);
			if (mapper == null)
				throw new InvalidOperationException(string.Format("Could not find mapper '{0}'!", tableInfo.MapperPath));

			return mapper.IsFieldRegistered(field, tableInfo.Path);
		}

		public void BuildSelectList(BXSelectList list)
		{
			if (this._items == null || this._items.Count == 0)
				return;

			foreach (BXJoinedEntityMapper mapper in this._items.Values)
				mapper.BuildSelectList(list);
		}

		public void BuildFromList(IList<BXFrom> list)
		{
			if (this._items == null || this._items.Count == 0)
				return;

			foreach (BXJoinedEntityMapper mapper in this._items.Values)
				mapper.BuildFromList(list);
		}

		#region IEnumerable<IBXJoinedEntityMapper>

		/// <summary>
		/// Creating the empty list here lets an empty map be enumerated.
		/// </summary>
		public IEnumerator<IBXJoinedEntityMapper> GetEnumerator()
		{
			if (this._items == null)
				this._items = new SortedList<string,IBXJoinedEntityMapper>(
									StringComparer.InvariantCultureIgnoreCase);

			return this._items.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			if (this._items == null)
				this._items = new SortedList<string, IBXJoinedEntityMapper>(
									StringComparer.InvariantCultureIgnoreCase);
			return ((IEnumerable)_items.Values).GetEnumerator();
		}
		#endregion

		#region ICloneable Members
		/// <summary>
		/// Deep copy of the mappers under the same keys; the root scheme and the table-alias cache
		/// are not copied.
		/// </summary>
		public object Clone()
		{
			BXJoinedEntityMap clone = new BXJoinedEntityMap();

			if (this._items == null)
				return clone;

			clone._items = new SortedList<string,IBXJoinedEntityMapper>(this._items.Count,
											StringComparer.InvariantCultureIgnoreCase);
			foreach (KeyValuePair<string, IBXJoinedEntityMapper> pair in this._items)
				clone._items.Add(pair.Key, (IBXJoinedEntityMapper)pair.Value.Clone());

			return clone;
		}

		#endregion

		/// <summary>
		/// Cache entry: the query table alias, the field's full path and the key of the mapper that
		/// handles it; none may be null.
		/// </summary>
		private class TableInfo
		{
			private string _queryAlias = string.Empty;
			private string _path = string.Empty;
			private string _mapperPath = string.Empty;

			public TableInfo(string queryAlias, string path, string mapperPath)
			{
				this.QueryAlias = queryAlias;
				this.Path = path;
				this.MapperPath = mapperPath;
			}

			public string QueryAlias
			{
				get { return _queryAlias; }
				set 
				{
					if (value == null)
						throw new ArgumentNullException("value");
						
					_queryAlias = value;
				}
			}

			public string Path
			{
				get { return _path; }
				set
				{
					if (value == null)
						throw new ArgumentNullException("value");

					_path = value;
				}
			}

			public string MapperPath
			{
				get { return _mapperPath; }
				set
				{
					if (value == null)
						throw new ArgumentNullException("value");

					_mapperPath = value;
				}
			}
		}
	}
}
