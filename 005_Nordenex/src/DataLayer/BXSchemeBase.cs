/*
 * Describes fields of database entities and resolves paths through related entities. BXSchemeBase
 * is the type-neutral contract, and BXScheme<T> implements it with per-T static state: a
 * case-insensitive field dictionary, table name and alias, a primary-key cache and a name-to-key
 * cache. All instances of one T share that state. A concrete scheme's constructor calls SetTable
 * and then AddField, in that order, because AddField copies the current table and alias onto
 * fields that have none. Each instance holds only its list of assign fields. GetField and
 * GetFieldByKey return field clones bound to that list, while the Raw and Select lookups return
 * the shared registered objects. Navigation splits on '/' for join adapters, nested schemes and
 * relationships, and on '.' for SearchField.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	#region BXSchemeBase

	/// <summary>
	/// Non-generic base, so callers can hold and enumerate schemes of any concrete type as
	/// key/field pairs.
	/// </summary>
	public abstract class BXSchemeBase : IEnumerable<KeyValuePair<string, BXSchemeFieldBase>>
	{
		internal abstract BXSchemeFieldBase this[string key] { get; }

		internal abstract bool ContainsKey(string key);

		internal abstract BXSchemeFieldBase SearchField(string key);

		internal abstract BXSchemeBase Clone(BXSchemeFieldBase.BXAssignField[] assignField);

		internal abstract BXSchemeFieldBase.BXAssignField[] AssignField { get; }

		#region Table Meta

		public abstract string FieldsTable { get; }
		public abstract string FieldsTableAlias { get; }

		#endregion

		#region Select

		protected abstract BXSchemeFieldBase GetField(string key);

		/// <summary>
		/// Walks every field in enumeration order and keeps those with IsDefault set. Each one is
		/// fetched again through GetField, so the array holds clones bound to this scheme's
		/// assignments rather than the registered objects.
		/// </summary>
		public BXSchemeFieldBase[] GetDefaultFields()
		{
			List<BXSchemeFieldBase> result = new List<BXSchemeFieldBase>();
			foreach (KeyValuePair<string, BXSchemeFieldBase> i in this)
			{
				BXSchemeFieldBase f = i.Value;
				if (f.IsDefault)
				{
					result.Add(this.GetField(f.Key));
				}
			}

			return result.ToArray();
		}

		#endregion

		#region IEnumerable<KeyValuePair<string,BXSchemeFieldBase>> Members

		public abstract IEnumerator<KeyValuePair<string, BXSchemeFieldBase>> GetEnumerator();

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion

		public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinPath);

		public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter(string[] joinNames);

		public abstract BXSchemeFieldBase GetFieldByKey(String key);

		public abstract BXSchemeFieldBase GetFieldByName(String name);

		/// <summary>
		/// Возвращает не клонированный объект филда, доступный в схеме, по указанному ключу.
		/// </summary>
		public abstract BXSchemeFieldBase GetRawFieldByKey(String key);

		/// <summary>
		/// Возвращает не клонированный объект филда, доступный в схеме, по указанному имени.
		/// </summary>
		public abstract BXSchemeFieldBase GetRawFieldByName(String name);

		public abstract bool TryGetPrimaryKeyField(out BXSchemeFieldBase f);

		/// <summary>
		/// Возвращает схему сущности, находящейся по указанному пути (навигируемым свойствам), доступным в текущей схеме.
		/// </summary>
		/// <param name="path">Относительный путь сущности (навигируемое свойство). Навигация разрешается в пределах схемы.</param>
		/// <returns>Схема сущности, находящейся по указанному пути.</returns>
		public abstract BXSchemeBase GetNestedScheme(String path);

		/// <summary>
		/// Возвращает связь из текущей схемы по указанному пути.
		/// </summary>
		/// <param name="path">Путь связи. Навигация разрешается в пределах схемы.</param>
		/// <returns>Экземпляр BXSchemeRelationship.</returns>
		/// <exception cref="ArgumentException">
		/// При неправильном формате path.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// При невозможности найти объект по path.
		/// </exception>
		public abstract BXSchemeRelationship GetRelationship(String path);

		internal abstract Boolean ContainsRelationships(BXJoinedEntityPath path, System.Collections.Generic.IList<BXSchemeRelationship> relationships);
	}

	#endregion

	#region BXScheme<T>

	/// <summary>
	/// T is the concrete scheme itself. Every static member below therefore exists once per
	/// concrete scheme, and Clone can build a new T.
	/// </summary>
	public abstract class BXScheme<T> : BXSchemeBase, IEnumerable<KeyValuePair<String, BXSchemeFieldBase>>
		where T : BXScheme<T>, new()
	{
		protected List<BXSchemeFieldBase.BXAssignField> assignField = new List<BXSchemeFieldBase.BXAssignField>();

		#region Инфраструктура

		#region Struct AssignField

		internal override BXSchemeFieldBase.BXAssignField[] AssignField
		{
			// Returns a new array, so callers cannot change this scheme's list through it.
			get { return this.assignField.ToArray(); }
		}

		internal override BXSchemeBase Clone(BXSchemeFieldBase.BXAssignField[] assignField)
		{
			// The new scheme's list holds this scheme's entries first, then the given ones. With
			// [a] here and [b] passed in, the clone carries [a, b], so assignments build up as
			// navigation goes deeper.
			T newObject = new T();
			newObject.assignField.AddRange(this.assignField);
			newObject.assignField.AddRange(assignField);

			return newObject;
		}

		#endregion

		internal override BXSchemeFieldBase this[String key]
		{
			// Lowercasing only normalises the key, since the dictionary already ignores case. An
			// unknown key throws KeyNotFoundException from the dictionary.
			get { return BXScheme<T>.fields[key.ToLowerInvariant()]; }
		}

		internal override bool ContainsKey(String key)
		{
			// An empty string is rejected with the same ArgumentNullException as null.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			return BXScheme<T>.fields.ContainsKey(key.ToLowerInvariant());
		}

		protected static object DateTimeDefaultValueGenerator(BXTableField field)
		{
			// Returns local time at the moment of the call.
			return DateTime.Now;
		}

		/// <summary>
		/// Tells schemes to give their table an alias, so that every selected field is written
		/// with one (common table expressions and FOR XML subqueries need it).
		/// </summary>
		protected static readonly bool UseAliasForAllSelectedFields = true;

		private static Dictionary<String, BXSchemeFieldBase> fields = new Dictionary<String, BXSchemeFieldBase>(StringComparer.InvariantCultureIgnoreCase);

		#region Таблица, к которой привязана схема

		private static String table = null;
		private static String tableAlias = null;

		#endregion

		#region Свойства

		public static BXSchemeFieldBase GetPrimaryKeyField()
		{
			// The first call scans the fields and caches any match, then clears the search flag.
			// Every later call returns the cached field, or null when none was found, even if
			// fields are added afterwards.
			if (_primaryKeyField != null)
				return _primaryKeyField;
			if (!_aboutPrimaryKeyFieldSearch)
				return null;
			foreach (KeyValuePair<string, BXSchemeFieldBase> pair in fields)
			{
				// Only a BXTableField marked IsPrimaryKey qualifies, and the first one in
				// dictionary order wins.
				BXTableField f = pair.Value as BXTableField;
				if ((f != null) && f.IsPrimaryKey)
				{
					_primaryKeyField = f;
					break;
				}
			}
			_aboutPrimaryKeyFieldSearch = false;
			return _primaryKeyField;
		}

		public override bool TryGetPrimaryKeyField(out BXSchemeFieldBase f)
		{
			// Assigns the out parameter and reports whether it is non-null, in one expression.
			return (f = BXScheme<T>.GetPrimaryKeyField()) != null;
		}

		private static bool _aboutPrimaryKeyFieldSearch = true;

		private static BXSchemeFieldBase _primaryKeyField;

		#endregion

		private static Dictionary<string, string> _fieldsNameKeyMap = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		public override BXSchemeFieldBase GetRawFieldByName(string name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined!", "name");

			// The lock serialises reads and writes of the name-to-key cache shared by all
			// instances of this T.
			lock (BXScheme<T>._fieldsNameKeyMap)
			{
				String key;

				// On a cache hit the field is fetched again by key, which returns the registered,
				// uncloned object.
				if (BXScheme<T>._fieldsNameKeyMap.TryGetValue(name, out key))
					return this.GetRawFieldByKey(key);

				// Linear scan comparing Name case-insensitively. The first match is cached under
				// the requested name.
				foreach (KeyValuePair<string, BXSchemeFieldBase> pair in BXScheme<T>.fields)
				{
					BXSchemeFieldBase f = pair.Value;
					if (String.Equals(f.Name, name, StringComparison.InvariantCultureIgnoreCase))
					{
						key = f.Key;
						BXScheme<T>._fieldsNameKeyMap[name] = key;
						return f;
					}
				}
			}

			// Misses are not cached, so repeated lookups of an unknown name scan again each time.
			return null;
		}

		public override BXSchemeFieldBase GetFieldByKey(String key)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not specified!", "key");

			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			key = key.ToLowerInvariant();

			if (!BXScheme<T>.fields.ContainsKey(key))
				throw new ArgumentOutOfRangeException("key");

			// Every field type is cloned with this scheme's assignments. GetField instead
			// substitutes the first assignment's target for primary keys.
			return BXScheme<T>.fields[key].Clone(assignField.ToArray());
		}

		public override BXSchemeFieldBase GetFieldByName(String name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not specified!", "name");

			// Resolves the name to the registered field, then fetches a bound clone by its key. An
			// unknown name yields null, not an exception.
			BXSchemeFieldBase	 field = this.GetRawFieldByName(name);
			if (field != null)
				field = GetFieldByKey(field.Key);

			return field;
		}

		/// <summary>
		/// Возвращает не клонированный объект филда, доступный в схеме, по указанному ключу.
		/// </summary>
		public override BXSchemeFieldBase GetRawFieldByKey(string key)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not specified!", "key");

			BXSchemeFieldBase field;
			// The dictionary comparer ignores case, so no lowercasing is needed. The result is the
			// shared object, and null means unknown.
			if (!BXScheme<T>.fields.TryGetValue(key, out field))
				return null;

			return field;
		}

		#region Search Support

		internal override BXSchemeFieldBase SearchField(String key)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// Empty segments are dropped, so "a..b" is read as "a.b". A key made only of dots
			// leaves no tokens and throws below.
			String[] keyTokens = key.ToLowerInvariant().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

			if (keyTokens.Length <= 0)
				throw new ArgumentOutOfRangeException("key");

			if (keyTokens.Length == 1)
			{
				// A single token returns the registered object uncloned, or null.
				if (this.ContainsKey(keyTokens[0]))
					return this[keyTokens[0]];
				else
					return null;
			}
			else
			{
				BXSchemeBase ti = this;
				BXSchemeFieldBase f = null;

				// Each scheme or linked field moves the walk into its target scheme. The first
				// other field is cloned with that scheme's assignments and ends the walk. Tokens
				// that are not found are skipped. A path ending on a scheme or linked field leaves
				// f null.
				foreach (String token in keyTokens)
				{
					if (ti.ContainsKey(token))
					{
						if (ti[token] is BXSchemeField)
							ti = (ti[token] as BXSchemeField).Scheme;
						else if (ti[token] is BXLinkedField)
							ti = (ti[token] as BXLinkedField).Scheme;
						else
						{
							f = ti[token].Clone(ti.AssignField);
							break;
						}
					}
				}

				return f;
			}
		}

		#endregion

		#endregion

		#region Table Meta

		protected static void SetTable(String table)
		{
			// Sets the table for every instance of this T. It must run before AddField to take
			// effect on the fields.
			BXScheme<T>.table = table;
		}

		protected static void SetTable(String table, String tableAlias)
		{
			BXScheme<T>.table = table;
			BXScheme<T>.tableAlias = tableAlias;
		}

		public override String FieldsTable
		{
			get { return BXScheme<T>.table; }
		}

		public override String FieldsTableAlias
		{
			get { return BXScheme<T>.tableAlias; }
		}

		#endregion

		#region Конструкторы

		/// <summary>
		/// Инициализирует базовый экземпляр Nordenex.DataLayer.BXScheme`1.
		/// </summary>
		protected BXScheme()
		{
		}

		#endregion

		#region Методы

		protected static BXSchemeFieldBase SelectField(String key)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			key = key.ToLowerInvariant();

			if (BXScheme<T>.fields.ContainsKey(key))
				return BXScheme<T>.fields[key];
			else
				return null;
		}

		protected static void AddField(String key, BXSchemeFieldBase field)
		{
			// Registers a field in the static dictionary shared by all instances of this T.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			if (field == null)
				throw new ArgumentNullException("field");

			// The field keeps the key in its original case, while the dictionary entry is
			// lowercased.
			field.Key = key;

			// The table and alias are filled in only when the field has none of its own.
			if (field.Table == null)
				field.Table = BXScheme<T>.table;
			if (field.TableAlias == null)
				field.TableAlias = BXScheme<T>.tableAlias;

			// Dictionary.Add throws on a duplicate key, compared ignoring case, so "Id" and "ID"
			// cannot both be registered.
			BXScheme<T>.fields.Add(key.ToLowerInvariant(), field);

			// Each assign target records this key as its origin field.
			if (field.AssignTo != null)
				foreach (BXSchemeFieldBase.BXAssignField assignField in field.AssignTo)
					assignField.SetOriginFieldKey(key);
		}

		#endregion

		#region Select

		/// <summary>
		/// GetField cast to the field type the caller expects.
		/// </summary>
		protected TField GetField<TField>(string key) where TField : BXSchemeFieldBase
		{
			// The cast throws InvalidCastException when the registered field is not a TField.
			return (TField)GetField(key);
		}

		protected override BXSchemeFieldBase GetField(string key)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			key = key.ToLowerInvariant();

			if (!BXScheme<T>.fields.ContainsKey(key))
				throw new ArgumentOutOfRangeException("key");

			BXSchemeFieldBase resultField = null;

			// Each supported type is cloned with this scheme's assignments. A registered type
			// outside these four throws NotSupportedException.
			if (BXScheme<T>.fields[key] is BXSchemeField)
				resultField = (BXScheme<T>.fields[key] as BXSchemeField).Clone(assignField.ToArray());
			else if (BXScheme<T>.fields[key] is BXLinkedField)
				resultField = (BXScheme<T>.fields[key] as BXLinkedField).Clone(assignField.ToArray());
			else if (BXScheme<T>.fields[key] is BXTableField)
			{
				// A primary key on a scheme that carries assignments resolves to the first
				// assignment's AssignTo field itself, not to a clone of the key.
				BXTableField f = BXScheme<T>.fields[key] as BXTableField;

				// PRIMARY KEY?
				if (f.IsPrimaryKey && assignField.Count > 0)
					resultField = assignField[0].AssignTo;
				else
					resultField = f.Clone(assignField.ToArray());
			}
			else if (BXScheme<T>.fields[key] is BXCalculatedField)
			{
				BXCalculatedField f = BXScheme<T>.fields[key] as BXCalculatedField;

				resultField = f.Clone(assignField.ToArray());
			}
			else
				throw new NotSupportedException(String.Format("Type '{0}' is not supported", BXScheme<T>.fields[key].GetType().ToString()));

			return resultField;
		}

		#endregion

		public override IEnumerator<KeyValuePair<string, BXSchemeFieldBase>> GetEnumerator()
		{
			// Enumerates the static dictionary, so every instance of the same T yields the same
			// fields.
			return BXScheme<T>.fields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return BXScheme<T>.fields.GetEnumerator();
		}

		public override IBXJoinedEntityAdapter CreateJoinStateAdapter(string[] joinNames)
		{
			// A null or empty array yields null.
			if (joinNames == null || joinNames.Length == 0)
				return null;

			String joinName = String.Empty;
			int index = 0;

			// Skips leading empty names. If every name is empty, the method returns null below.
			for (; index < joinNames.Length; index++)
			{
				joinName = joinNames[index];
				if (!String.IsNullOrEmpty(joinName))
					break;
			}

			if (String.IsNullOrEmpty(joinName))
				return null;

			BXSchemeFieldBase field = null;
			// An unknown name throws, but a known field that is not a relationship ends the chain
			// with null.
			if (!BXScheme<T>.fields.TryGetValue(joinName, out field))
				throw new InvalidOperationException(String.Format("Could not find '{0}' field!", joinName));

		 	BXSchemeRelationshipField joinField = field as BXSchemeRelationshipField;
			if (joinField == null)
				return null;

			BXSchemeBase scheme = joinField.GetScheme();
			if (scheme == null)
				throw new InvalidOperationException("Could not find joined scheme!");

			IBXJoinedEntityAdapter joinStateAdapter = joinField.CreateJoinStateAdapter();

			// goto the next
			if (index + 1 < joinNames.Length)
			{
				// The names after the one used here are resolved recursively against the joined
				// scheme. The result is linked through Next. For ["", "A", "B"], A is used at
				// index 1 and ["B"] is passed to A's scheme.
				String[] nextjoinNames = new String[joinNames.Length - index - 1];
				Array.Copy(joinNames, index + 1, nextjoinNames, 0, (joinNames.Length - index - 1));
				IBXJoinedEntityAdapter nextJoinState = scheme.CreateJoinStateAdapter(nextjoinNames);
				if (nextJoinState != null)
				{
					joinStateAdapter.Next = nextJoinState;
				}
			}

			return joinStateAdapter;
		}

		public override IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinPath)
		{
			if (String.IsNullOrEmpty(joinPath))
				return null;

			// Empty segments are kept by the split. The array overload skips them at the front of
			// each step, so "A//B" still reaches B and a trailing "/" leaves Next unset.
			return this.CreateJoinStateAdapter(joinPath.Split(new char[] { '/' }));
		}

		public override BXSchemeBase GetNestedScheme(string path)
		{
			string _path = path;

			// Strips all leading and trailing slashes. A path of only slashes, or a null or empty
			// path, then returns null.
			while (String.IsNullOrEmpty(_path) == false && _path.StartsWith("/", StringComparison.Ordinal))
				_path = _path.Substring(1);

			while (String.IsNullOrEmpty(_path) == false && _path.EndsWith("/", StringComparison.Ordinal))
				_path = _path.Substring(0, _path.Length - 1);

			if (String.IsNullOrEmpty(_path))
				return null;

			string attrname = _path;
			// The first segment names a relationship field in this scheme, and the rest is
			// resolved recursively. "a//b" continues with "/b", whose slash the recursion strips.
			int slashindex = _path.IndexOf('/');
			if (slashindex >= 0)
				attrname = _path.Substring(0, slashindex);

			if (attrname.Length == 0)
				return null;

			BXSchemeFieldBase field;
			BXSchemeRelationshipField linkage;

			// A missing field, or one that is not a relationship, yields null.
			if (!BXScheme<T>.fields.TryGetValue(attrname, out field) || (linkage = field as BXSchemeRelationshipField) == null)
				return null;

			// The relationship is cloned with this scheme's assignments before its target scheme
			// is read.
			linkage = (BXSchemeRelationshipField)linkage.Clone(this.assignField.ToArray());

			BXSchemeBase scheme = linkage.GetScheme();

			string nextPath = (slashindex >= 0) ? _path.Substring(slashindex + 1) : String.Empty;

			if (!String.IsNullOrEmpty(nextPath))
				return scheme.GetNestedScheme(nextPath);

			return scheme;
		}

		public override BXSchemeRelationship GetRelationship(string path)
		{
			// Unlike GetNestedScheme, bad input throws here rather than returning null.
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined!", "path");

			string _path = path;

			while (_path.StartsWith("/", StringComparison.Ordinal))
				_path = _path.Substring(1);

			while (_path.EndsWith("/", StringComparison.Ordinal))
				_path = _path.Substring(0, _path.Length - 1);

			if (String.IsNullOrEmpty(_path))
				throw new ArgumentException("Is not valid!", "path");

			String pointer = String.Empty;
			// The last segment names the relationship field, and everything before it names the
			// scheme that holds it. For "A/B/C", C is looked up in the scheme reached by "A/B". A
			// single segment is looked up in this scheme.
			int slashindex = _path.LastIndexOf('/');

			if (slashindex >= 0)
			{
				pointer = _path.Substring(slashindex + 1);
				_path = _path.Substring(0, slashindex);
			}
			else
			{
				pointer = _path;
				_path = String.Empty;
			}

			BXSchemeBase scheme = String.IsNullOrEmpty(_path) ? (BXSchemeBase)this : this.GetNestedScheme(_path);
			if (scheme == null)
				throw new InvalidOperationException(String.Format("Could not find nested scheme by path '{0}'!", _path));

			// The lookup is raw, by key. A missing field, or one that is not a relationship,
			// throws.
			BXSchemeRelationshipField field = scheme.GetRawFieldByKey(pointer) as BXSchemeRelationshipField;
			if (field == null)
				throw new InvalidOperationException(String.Format("Could field by key '{0}' in scheme with path '{1}'!", pointer, _path));

			return field.GetRelationship();
		}

		internal override bool ContainsRelationships(BXJoinedEntityPath path, IList<BXSchemeRelationship> relationships)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			if (relationships == null)
				throw new ArgumentNullException("relationships");

			BXJoinedEntityPath lPath = new BXJoinedEntityPath(path);

			String pointer = String.Empty, _path = String.Empty;

			// Repeatedly takes the tail segment of the path with TruncateTail until it returns
			// empty. Each time, it resolves the remaining path to a scheme and the tail to a
			// relationship field there.
			while (String.IsNullOrEmpty(pointer = lPath.TruncateTail()) == false)
			{
				_path = lPath.ToString();

				BXSchemeBase scheme = String.IsNullOrEmpty(_path) ? (BXSchemeBase)this : this.GetNestedScheme(_path);
				if (scheme == null)
					throw new InvalidOperationException(String.Format("Could not find nested scheme by path '{0}'!", _path));

				BXSchemeRelationshipField field = scheme.GetRawFieldByKey(pointer) as BXSchemeRelationshipField;
				if (field == null)
					throw new InvalidOperationException(String.Format("Could field by key '{0}' in scheme with path '{1}'!", pointer, _path));

				// Returns true as soon as the field's relationship equals any entry in the list.
				// It returns false only after every segment has been checked.
				foreach (BXSchemeRelationship rel in relationships)
				{
					if (field.GetRelationship() == rel)
						return true;
				}
			}

			return false;
		}
	}

	#endregion
}
