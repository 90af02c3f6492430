/*
 * Builds the SQL WHERE condition for a tree of filter items, where the concrete subclass decides
 * whether children are joined with AND or OR. Prepare picks a build mode. Normal mode joins each
 * child's FilterString parts and passes keyed parts to a custom condition builder. CTE mode is
 * used for discrete paging or when an item reaches a one-to-many or many-to-many relationship; it
 * builds a common table expression over the root table and returns a primary-key IN condition. The
 * nested Table, SearchCondition, Sorting and CommonTableExpression classes build that CTE text,
 * keeping tables in a list sorted by join path. Results are cached, so set RootScheme, call
 * Prepare, then read GetConditionString or FilterString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Collections.ObjectModel;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Класс является базовым для всех операторов фильтрации.
	/// </summary>
	public abstract class BXFilterBase : IBXFilter, IBXFilterItem
	{
		#region fields

		/// <summary>
		/// Коллекция элементов фильтра.
		/// </summary>
		protected BXFilterCollection filter = new BXFilterCollection();
		/// <summary>
		/// Cached result of GetConditionString. Null means not yet built; an empty string means the
		/// filter produced no condition. Prepare resets it to null.
		/// </summary>
		protected string _conditionString = null;
		protected BXSchemeBase _rootScheme = null;
		protected BXOrderBy _orderBy = null;
		protected BXQueryParams _queryParams = null;
		/// <summary>
		/// Set only by Prepare; GetConditionString branches on it, and FilterTables merges child
		/// tables only in Normal mode.
		/// </summary>
		private BXFilterBuildMode _buildMode = BXFilterBuildMode.Normal;
		protected bool _aboutOrderByOutput = false;
		/// <summary>
		/// Called by BuildCustomConditions with the merged keyed conditions;
		/// SetCustomConditionBuilder also passes it down to child filters.
		/// </summary>
		protected BXFilterCustomConditionBuilder _customConditionBuilder = null;
		/// <summary>
		/// Keyed condition parts collected during a Normal-mode build; cleared at the start of
		/// every rebuild so parts are not collected twice.
		/// </summary>
		private List<CustomCondition> _customConditions = null;
		/// <summary>
		/// CTEs created during a CTE-mode build. The list's count when each one is created supplies
		/// its alias index, so GetCommonTableExpressions returns them in alias order.
		/// </summary>
		private List<CommonTableExpression> _cteList = null;

		/// <summary>
		/// Lazy caches for the IBXFilterItem members below. Prepare clears only filterString; the
		/// table, parameter and key caches keep their first computed value.
		/// </summary>
		protected Dictionary<string, string> filterString = null;
		protected Dictionary<string, List<BXFrom>> filterTables = null;
		protected SqlParameter[] filterParameter = null;
		protected string filterKey = null;
		#endregion

		#region constructors

		/// <summary>
		/// Создает новый экземпляр класса по умолчанию.
		/// </summary>
		public BXFilterBase()
		{
		}

		/// <summary>
		/// Создает новый экземпляр класса для двух объектов, реализующих интерфейс <see cref="Nordenex.DataLayer.IBXFilterItem"/>.
		/// </summary>
		/// <param name="filterLeft">Левый операнд.</param>
		/// <param name="filterRight">Правый операнд.</param>
		public BXFilterBase(IBXFilterItem filterLeft, IBXFilterItem filterRight)
		{
			// Operands keep this order, which is the order their conditions are later combined in.
			filter.Add(filterLeft);
			filter.Add(filterRight);
		}

		/// <summary>
		/// Создает новый экземпляр класса для вариативного числа объектов, реализующих интерфейс <see cref="Nordenex.DataLayer.IBXFilterItem"/>.
		/// </summary>
		/// <param name="items">Коллекция операндов.</param>
		public BXFilterBase(params IBXFilterItem[] items)
		{
			filter.Add(items);
		}

		/// <summary>
		/// Создает новый экземпляр класса для объекта <see cref="Nordenex.DataLayer.BXFilterCollection"/>.
		/// </summary>
		/// <param name="filter">Объект <see cref="Nordenex.DataLayer.BXFilterCollection"/>.</param>
		public BXFilterBase(BXFilterCollection filter)
		{
			this.filter.Add(filter);
		}

		/// <summary>
		/// Создет новый экземпляр класса для объекта <see cref="Nordenex.DataLayer.BXFormFilter"/>.
		/// </summary>
		/// <param name="filter">Объект <see cref="Nordenex.DataLayer.BXFormFilter"/>.</param>
		/// <param name="scheme">Объект <see cref="Nordenex.DataLayer.BXSchemeBase"/>.</param>
		public BXFilterBase(BXFormFilter filter, BXSchemeBase scheme)
		{
			// Each form item is looked up by name in the scheme. Names with no field, and fields
			// not usable in WHERE, are dropped without error.
			foreach (BXFormFilterItem item in filter)
			{
				BXSchemeFieldBase field = scheme.SearchField(item.filterName);

				if (field != null && field.IsUsableInWhere)
					this.filter.Add(new BXFilterItem(field, item.filterOperator, item.filterValue));
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Добавляет элемент в фильтр.
		/// </summary>
		/// <param name="f">Элемент фильтра.</param>
		public void Add(IBXFilterItem f)
		{
			// A child filter gets the root scheme here only if one is already set. Children added
			// earlier get it when the RootScheme setter propagates down the tree.
			filter.Add(f);
			BXFilterBase childFilter = f as BXFilterBase;
			if (childFilter != null && _rootScheme != null)
				childFilter.RootScheme = _rootScheme;
		}

		/// <summary>
		/// Pairs a filter item with one keyed condition fragment. Fragments sharing a key are
		/// merged by BuildCustomConditions before they reach the custom builder.
		/// </summary>
		internal class CustomCondition
		{
			private IBXFilterItem _item;
			private string _key = string.Empty;
			private string _value = string.Empty;

			public CustomCondition(IBXFilterItem item, string key, string value)
			{
				if(item == null)
				{
					throw new ArgumentNullException("item");
				}

				_item = item;
				_key = key;
				_value = value;
			}

			public IBXFilterItem Item
			{
				get { return _item; }
			}

			public string Key
			{
				get { return _key; }
			}

			public string Value
			{
				get { return _value; }
			}
		}

		/// <summary>
		/// One table in a CTE, identified by its Path through the join chain. It holds the fields
		/// that must appear in the CTE select list for that table.
		/// </summary>
		internal class Table
		{
			protected string _alias;
			protected string _queryAlias;
			protected string _name;
			private BXSchemeFieldBase.BXAssignField _join;
			private BXSchemeFieldBase _pk;
			protected string _path;
			private List<BXSchemeFieldBase> _selectList;

			/// <summary>
			/// All three names are required; an empty or null value throws before any state is set.
			/// </summary>
			public Table(string alias, string queryAlias, string name)
			{
				if (string.IsNullOrEmpty(alias))
				{
					throw new ArgumentException("Is not defined!", "alias");
				}
				_alias = alias;
				if (string.IsNullOrEmpty(queryAlias))
				{
					throw new ArgumentException("Is not defined!", "queryAlias");
				}
				_queryAlias = queryAlias;
				if (string.IsNullOrEmpty(name))
				{
					throw new ArgumentException("Is not defined!", "name");
				}
				_name = name;
			}

			public Table(string alias, string queryAlias, string name, BXSchemeFieldBase.BXAssignField join) : this(alias, queryAlias, name)
			{
				if(join == null)
				{
					throw new ArgumentNullException("join");
				}
				_join = join;
			}

			public string Alias
			{
				get
				{
					return _alias;
				}
			}

			public string QueryAlias
			{
				get
				{
					return _queryAlias;
				}
			}

			public string Name
			{
				get
				{
					return _name;
				}
			}

			public BXSchemeFieldBase.BXAssignField Join
			{
				get
				{
					return _join;
				}
			}

			public BXSchemeFieldBase PrimaryKey
			{
				get { return _pk; }
				set { _pk = value; }
			}

			/// <summary>
			/// Builds the path outward from the field's table, prefixing one bracketed segment per
			/// ancestor. Example: table T alias A, joined under assign alias J to a field of table
			/// P alias B with no further join, gives "[P$B]/[T$A$J]". Two fields share a Table only
			/// when these strings match exactly.
			/// </summary>
			public static string BuildPath(string name, string alias, BXSchemeFieldBase.BXAssignField join)
			{
				StringBuilder sb = new StringBuilder("]");
				if (join != null && !string.IsNullOrEmpty(join.AssignAlias))
					sb.Insert(0, "$" + join.AssignAlias);
				sb.Insert(0, "[" + name + "$" + alias);

				BXSchemeFieldBase joinField = null;
				if (join != null)
					joinField = join.AssignTo;

				while (joinField != null)
				{
					// Only the first assignment of each ancestor field is followed, the same
					// choice RegisterField and the Table methods make for the starting field.
					BXSchemeFieldBase.BXAssignField nextOn = joinField.AssignTo.Count > 0 ? joinField.AssignTo[0] : null;
					sb.Insert(0, "]/");
					if (nextOn != null && !string.IsNullOrEmpty(nextOn.AssignAlias))
						sb.Insert(0, "$" + nextOn.AssignAlias);
					sb.Insert(0, "[" + joinField.Table + "$" + joinField.TableAlias);
					joinField = (nextOn != null) ? nextOn.AssignTo : null;
				}

				return sb.ToString();
			}

			public string Path
			{
				get
				{
					// Computed once; the join and names cannot change after construction, so the
					// cached value stays valid.
					if (_path == null)
					{
						return _path = BuildPath(_name, _alias, _join);
					}
					return _path;
				}
			}

			internal List<BXSchemeFieldBase> InternalSelectList
			{
				get
				{
					// Created on first use. SelectList exposes it read-only, so outside callers
					// add fields only through RegisterField.
					return _selectList ?? (_selectList = new List<BXSchemeFieldBase>());
				}
			}

			public IList<BXSchemeFieldBase> SelectList
			{
				get
				{
					return new ReadOnlyCollection<BXSchemeFieldBase>(InternalSelectList);
				}
			}

			/// <summary>
			/// Returns false without changes when the field's path differs from this table's path.
			/// Otherwise the field is added once per QueryAlias, so registering the same alias
			/// again still returns true but adds nothing.
			/// </summary>
			public bool RegisterField(BXSchemeFieldBase field)
			{
				if(field == null)
				{
					throw new ArgumentNullException("field");
				}

				if (!string.Equals(Path, BuildPath(
							field.Table,
							field.TableAlias,
							field.AssignTo.Count > 0 ? field.AssignTo[0] : null
						), StringComparison.InvariantCulture)
					)
				{
					return false;
				}

				if(InternalSelectList.FindIndex(obj => string.Equals(obj.QueryAlias, field.QueryAlias, StringComparison.InvariantCulture)) < 0)
				{
					InternalSelectList.Add(field);
				}
				return true;
			}

			/// <summary>
			/// Uses the same path and QueryAlias test as RegisterField, but never adds.
			/// </summary>
			public bool IsRegistered(BXSchemeFieldBase field)
			{
				if (field == null)
				{
					throw new ArgumentNullException("field");
				}

				if (!string.Equals(Path, BuildPath(
							field.Table,
							field.TableAlias,
							field.AssignTo.Count > 0 ? field.AssignTo[0] : null
						), StringComparison.InvariantCulture)
					)
				{
					return false;
				}

				return (InternalSelectList.FindIndex(obj => string.Equals(obj.QueryAlias, field.QueryAlias, StringComparison.InvariantCulture)) >= 0);
			}
		}

		/// <summary>
		/// Assembles one "alias AS (SELECT ... FROM ... joins ... WHERE ... ORDER BY ...)"
		/// expression, plus a COUNT query over the same joins and conditions.
		/// </summary>
		internal class CommonTableExpression
		{
			public interface ISearchConditionExpression
			{
				string BuildSql();
			}

			/// <summary>
			/// Представляет выражение типа "фильтр".
			/// </summary>
			public class FilterItemSearchConditionExpression : ISearchConditionExpression
			{
				private IBXFilterItem _item;

				public FilterItemSearchConditionExpression(IBXFilterItem item)
				{
					if (item == null)
					{
						throw new ArgumentNullException("item");
					}
					_item = item;
				}

				public IBXFilterItem Item
				{
					get
					{
						return _item;
					}
				}

				/// <summary>
				/// Uses the item's complete raw condition string, so a nested filter contributes
				/// its whole subtree as one expression.
				/// </summary>
				public string BuildSql()
				{
					return _item.GetRawFilterString();
				}

				public override string ToString()
				{
					return BuildSql();
				}
			}

			/// <summary>
			/// Представляет условие поиска SQL выражения, которое отвечает за формирование группы собранных выражений
			/// с указанным логическим условием объединения.
			/// </summary>
			public class SearchCondition : ISearchConditionExpression
			{
				/// <summary>
				/// Коллекция SQL выражений, которые сформируют группу.
				/// </summary>
				private List<ISearchConditionExpression> _expressions = null;
				private SearchExpressionCombiningLogic _expresionCombiningLogic = SearchExpressionCombiningLogic.And;

				public SearchCondition()
				{

				}

				public SearchCondition(SearchExpressionCombiningLogic expresionCombiningLogic)
				{
					_expresionCombiningLogic = expresionCombiningLogic;
				}

				public SearchExpressionCombiningLogic ExpresionCombiningLogic
				{
					get { return _expresionCombiningLogic; }
					set { _expresionCombiningLogic = value; }
				}

				protected string GetExpresionCombiningString()
				{
					switch (_expresionCombiningLogic)
					{
						case SearchExpressionCombiningLogic.And:
						{
							return " AND ";
						}
						case SearchExpressionCombiningLogic.Or:
						{
							return " OR ";
						}
						default:
						{
							throw new NotSupportedException(string.Format(
									"SearchExpressionCombiningLogic.{0} is not supported in current context!",
									_expresionCombiningLogic.ToString("G")
								)
							);
						}
					}
				}

				protected List<ISearchConditionExpression> InternalExpressions
				{
					get
					{
						return _expressions ?? (_expressions = new List<ISearchConditionExpression>());
					}
				}

				public IList<ISearchConditionExpression> Expressions
				{
					get
					{
						return new ReadOnlyCollection<ISearchConditionExpression>(InternalExpressions);
					}
				}

				public void AddExpression(ISearchConditionExpression expression)
				{
					if (expression == null)
					{
						throw new ArgumentNullException("expression");
					}

					InternalExpressions.Add(expression);
				}

				/// <summary>
				/// Empty parts are skipped, and the result is wrapped in parentheses only if
				/// something remains. Example: parts "a", "" and "b" with And give "(a AND b)"; no
				/// parts, or only empty ones, give an empty string.
				/// </summary>
				public string BuildSql()
				{
					if (InternalExpressions.Count == 0)
					{
						return string.Empty;
					}

					StringBuilder sqlBuilder = new StringBuilder();
					string expressionJoinString = GetExpresionCombiningString();

					for(int expressionIndex = 0; expressionIndex < InternalExpressions.Count; expressionIndex++)
					{
						ISearchConditionExpression expression = InternalExpressions[expressionIndex];
						string expressionSql = expression.BuildSql();

						if(!string.IsNullOrEmpty(expressionSql))
						{
							if(sqlBuilder.Length > 0)
							{
								sqlBuilder.Append(expressionJoinString);
							}
							sqlBuilder.Append(expressionSql);
						}
					}

					if (sqlBuilder.Length > 0)
					{
						sqlBuilder.Insert(0, "(").Append(")");
					}
					return sqlBuilder.ToString();
				}
			}

			/// <summary>
			/// Holds the ORDER BY fields of one CTE. It keeps a reference to its parent so it can
			/// check whether a calculated field is already in the select list.
			/// </summary>
			public class Sorting
			{
				private CommonTableExpression _parent = null;
				private Dictionary<BXSchemeFieldBase, BXOrderByDirection> _items = null;

				//
				// Конструкторы
				//
				public Sorting(CommonTableExpression parent)
				{
					if (parent == null)
					{
						throw new ArgumentNullException("parent");
					}
					_parent = parent;
				}

				//
				// Свойства
				//
				protected Dictionary<BXSchemeFieldBase, BXOrderByDirection> InternalItems
				{
					get { return _items ?? (_items = new Dictionary<BXSchemeFieldBase, BXOrderByDirection>()); }
				}

				public int ItemCount
				{
					get { return InternalItems.Count; }
				}

				public BXSchemeFieldBase[] ItemFields
				{
					get
					{
						int itemCount = InternalItems.Count;
						if (itemCount == 0)
						{
							return new BXSchemeFieldBase[0];
						}
						BXSchemeFieldBase[] fieldArray = new BXSchemeFieldBase[itemCount];
						InternalItems.Keys.CopyTo(fieldArray, 0);
						return fieldArray;
					}
				}

				//
				// Методы
				//
				public void SetFromOrderBy(BXOrderBy source)
				{
					if(source == null)
					{
						throw new ArgumentNullException("source");
					}

					RemoveAllItems();
					foreach (KeyValuePair<BXSchemeFieldBase, BXOrderByDirection> orderInfo in source)
					{
						InternalItems.Add(orderInfo.Key, orderInfo.Value);
					}
				}

				public void AddItem(BXSchemeFieldBase field, BXOrderByDirection direction)
				{
					// A field may appear only once; adding it again throws instead of overwriting
					// its direction.
					if(InternalItems.ContainsKey(field))
					{
						throw new InvalidOperationException(string.Format("'{0}' already exists!", field.Key));
					}

					InternalItems.Add(field, direction);
				}

				public void RemoveItem(BXSchemeFieldBase field)
				{
					InternalItems.Remove(field);
				}

				public void RemoveAllItems()
				{
					if(InternalItems.Count > 0)
					{
						InternalItems.Clear();
					}
				}

				/// <summary>
				/// Создает SQL для сортировки.
				/// </summary>
				/// <returns>
				/// Возвращает SQL для сортировки.
				/// </returns>
				public string BuildSql()
				{
					StringBuilder sqlBuilder = new StringBuilder();

					// Fields not usable in ORDER BY are skipped entirely, including the separator.
					foreach (var item in InternalItems)
					{
						if (item.Key.IsUsableInOrderBy)
						{
							if (sqlBuilder.Length > 0)
							{
								sqlBuilder.Append(", ");
							}

							BXSchemeFieldBase field = item.Key;
							BXCalculatedField calculatedField = item.Key as BXCalculatedField;

							// For a calculated field with its own ORDER BY method, the CTE's
							// select-list alias is used if the field was registered there.
							// Otherwise the method's SQL text is inlined; only the Key of its
							// result is used.
							if (calculatedField != null && calculatedField.CustomOrderByMethod != null)
							{
								if (!_parent.IsFieldRegisteredForSelect(field))
								{
									KeyValuePair<string, SqlParameter[]> result = calculatedField.CustomOrderByMethod(item.Value);
									sqlBuilder.Append(result.Key);
								}
								else
								{
									sqlBuilder.Append(field.QueryAlias).Append(" ").Append((item.Value == BXOrderByDirection.Asending ? "ASC" : "DESC"));
								}
							} else {
								sqlBuilder.Append(item.Key.QueryName).Append(" ").Append((item.Value == BXOrderByDirection.Asending ? "ASC" : "DESC"));
							}
						}
					}
					return sqlBuilder.ToString();
				}
			}

			public enum SearchExpressionCombiningLogic
			{
				And = 1,
				Or = 2
			}

			/// <summary>
			/// Replaced by the constructor argument; the CTE list index is appended to the same
			/// prefix in CreateCte.
			/// </summary>
			private string _alias = "_BXFLTRCTE_0";
			/// <summary>
			/// A value of -1 or 0 means no TOP. BuildSql also emits ORDER BY only when Top is
			/// positive.
			/// </summary>
			private int _top = -1;
			private string _additionalSelectListString = string.Empty;
			private Table _rootTable = null;
			private bool _distinct = false;
			private SortedList<string, Table> _joinedTables = null;
			private SearchCondition _searchCondition = null;

			private Sorting _sorting = null;


			/// <summary>
			/// Создает новый экземпляр класса
			/// </summary>
			/// <param name="alias">Псевдоним CTE выражения.</param>
			/// <param name="rootTable">Основная таблица, для которой необходимо сформировать CTE выражени.</param>
			public CommonTableExpression(string alias, Table rootTable)
			{
				if (string.IsNullOrEmpty(_alias))
				{
					throw new ArgumentException("Alias is not defined!");
				}
				_alias = alias;

				if (rootTable == null)
				{
					throw new ArgumentNullException("rootTable");
				}
				_rootTable = rootTable;
			}

			/// <summary>
			/// Получает псевдоним CTE выражения.
			/// </summary>
			public string Alias
			{
				get { return _alias; }
			}

			/// <summary>
			/// Получает таблицу для которой построено CTE выражение.
			/// </summary>
			public Table RootTable
			{
				get { return _rootTable; }
			}

			/// <summary>
			/// Число возвращаемых строк.
			/// </summary>
			public int Top
			{
				get { return _top; }
				set { _top = value; }
			}

			/// <summary>
			/// Выборка только уникальных строк.
			/// </summary>
			public bool Distinct
			{
				// Turning Distinct on copies the current sort fields into the select list, because
				// SQL Server requires ORDER BY items to appear in the select list of a SELECT
				// DISTINCT. Set the sorting before setting Distinct, as GetConditionString does.
				get { return _distinct; }
				set
				{
					_distinct = value;
					if (value)
						RegisterOrderByFields();
				}
			}

			private void RegisterOrderByFields()
			{
				if (InternalSorting.ItemCount == 0)
					return;
				foreach (BXSchemeFieldBase orderField in InternalSorting.ItemFields)
					RegisterField(orderField, true);
			}

			/// <summary>
			/// Keyed by join path. A table's path begins with its parent's path, so the sorted
			/// order lists the parent first, and each emitted JOIN can refer to a table already
			/// joined.
			/// </summary>
			protected SortedList<string, Table> InternalJoinedTables
			{
				get
				{
					if (_joinedTables == null)
					{
						return _joinedTables = new SortedList<string, Table>(StringComparer.InvariantCulture);
					}
					return _joinedTables;
				}
			}

			public IList<Table> JoinedTables
			{
				get
				{
					return new ReadOnlyCollection<Table>(InternalJoinedTables.Values);
				}
			}

			public string AdditionalSelectListString
			{
				get { return _additionalSelectListString; }
				set { _additionalSelectListString = value; }
			}

			/// <summary>
			/// Returns the Table that owns the field, creating a joined Table for a new path. With
			/// addToSelectList false, only the joins are registered, which is what WHERE and ORDER
			/// BY fields need.
			/// </summary>
			public Table RegisterField(BXSchemeFieldBase field, bool addToSelectList)
			{
				if(field == null)
				{
					throw new ArgumentNullException("field");
				}
				BXSchemeFieldBase.BXAssignField join = field.AssignTo.Count > 0 ? field.AssignTo[0] : null;
				string path = Table.BuildPath(field.Table, field.TableAlias, join);

				// Fields of the root table never create a join.
				if (string.Equals(_rootTable.Path, path, StringComparison.InvariantCulture))
				{
					if (addToSelectList) {
						_rootTable.RegisterField(field);
					}
					return _rootTable;
				}

				Table joinedTable;
				if (!InternalJoinedTables.TryGetValue(path, out joinedTable))
				{
					joinedTable = new Table(field.TableAlias, field.QueryTableAlias, field.Table, join);
					InternalJoinedTables.Add(path, joinedTable);
				}

				if(addToSelectList) {
					joinedTable.RegisterField(field);
				}

				if (join != null)
				{
					// Registers each ancestor table recursively without selecting its fields,
					// until the chain reaches the root table or a field with no assignment.
					RegisterField(join.AssignTo, false); // регистрируем объединенные таблицы
				}

				return joinedTable;
			}

			/// <summary>
			/// Checks the root table and every joined table for the field's path and QueryAlias.
			/// </summary>
			public bool IsFieldRegisteredForSelect(BXSchemeFieldBase field)
			{
				if (_rootTable.IsRegistered(field))
				{
					return true;
				}
				foreach (Table joinedTable in InternalJoinedTables.Values)
				{
					if(joinedTable.IsRegistered(field))
					{
						return true;
					}
				}
				return false;
			}

			private void BuildSelectListStringItem(BXSchemeFieldBase field, StringBuilder sb, bool enableAlias)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				BXCalculatedField calculatedField = field as BXCalculatedField;

				// A calculated field with its own select method supplies its whole select
				// expression, and no alias is appended after it.
				if (calculatedField != null && calculatedField.CustomSelectMethod != null)
				{
					KeyValuePair<string, SqlParameter[]> result = calculatedField.CustomSelectMethod();

					if (!string.IsNullOrEmpty(result.Key))
					{
						sb.Append(result.Key);
					}
					return;
				}

				sb.Append(field.QueryName);

				// Alias is written as "name alias" without AS, which T-SQL accepts.
				if (enableAlias)
				{
					sb.Append(" ").Append(field.QueryAlias);
				}
			}

			private void BuildSelectListString(Table tab, StringBuilder sb, bool enableAlias)
			{
				if (tab == null)
				{
					throw new ArgumentNullException("tab");
				}

				if (sb == null)
				{
					throw new ArgumentNullException("sb");
				}

				var itemList = tab.SelectList;
				if (itemList.Count == 0)
				{
					return;
				}

				for (int fieldIndex = 0; fieldIndex < itemList.Count; fieldIndex++)
				{
					BuildSelectListStringItem(itemList[fieldIndex], sb, enableAlias);
				}
			}

			#region public methods

			/// <summary>
			/// Counts DISTINCT primary keys because joins can return a root row once per matching
			/// joined row, which would otherwise inflate the count.
			/// </summary>
			public string BuildCountSql()
			{
				// Формируем строку выборки
				StringBuilder strSelect = new StringBuilder();

				// Добавим ИД
				BXSchemeFieldBase pkField = _rootTable.PrimaryKey;
				// The root table's PrimaryKey is set by CreateCte; a Table built elsewhere without
				// one cannot be counted.
				if(pkField == null)
				{
					throw new InvalidOperationException("Could not find root table primary key!");
				}
				strSelect.Append(pkField.QueryName);

				strSelect.Insert(0, "SELECT COUNT(DISTINCT ");
				strSelect.Append(")");

				// Формируем строку таблиц
				strSelect.Append(" FROM " + _rootTable.Name + " " + _rootTable.QueryAlias);

				foreach (Table jtab in InternalJoinedTables.Values)
				{
					var join = jtab.Join;
					var joinType = join.JoinType;
					var joinField = join.AssignTo;

					if(joinField == null)
					{
						throw new InvalidOperationException("Could not find join field!");
					}

					// Each join is written as "<join type> Name QueryAlias ON
					// QueryAlias.JoinField=<parent field>", using the path-sorted order described
					// on InternalJoinedTables.
					strSelect.Append(" " + BXSchemeFieldBase.BXAssignField.GetJoinType(joinType));
					strSelect.Append(" " + jtab.Name + " " + jtab.QueryAlias);
					strSelect.Append(" ON " + jtab.QueryAlias + "." + join.JoinField + "=" + joinField.QueryName);
				}

				// WHERE
				string whereString = InternalSearchCondition.BuildSql();
				if(!string.IsNullOrEmpty(whereString))
				{
					strSelect.Append(" WHERE " + whereString);
				}
				return strSelect.ToString();
			}

			/// <summary>
			/// The select list is built first, then TOP, DISTINCT and "alias AS (SELECT " are
			/// inserted at the front. The result reads "alias AS (SELECT DISTINCT TOP n cols FROM
			/// ...)", the order T-SQL requires.
			/// </summary>
			public string BuildSql()
			{
				// Формируем строку выборки
				StringBuilder strSelect = new StringBuilder();
				BuildSelectListString(_rootTable, strSelect, true);

				foreach(Table jtab in InternalJoinedTables.Values)
				{
					BuildSelectListString(jtab, strSelect, true);
				}

				// Used for the DENSE_RANK column in paged builds; it goes after all registered
				// fields.
				if (!string.IsNullOrEmpty(_additionalSelectListString))
				{
					if (strSelect.Length > 0)
					{
						strSelect.Append(", ");
					}
					strSelect.Append(_additionalSelectListString);
				}

				if (_top > 0) // добавим TOP если требуется
				{
					strSelect.Insert(0, "TOP " + _top.ToString() + " ");
				}

				if (_distinct)
				{
					strSelect.Insert(0, "DISTINCT ");
				}

				strSelect.Insert(0, Alias + " AS (" + "SELECT ");

				// Формируем строку таблиц
				strSelect.Append(" FROM " + _rootTable.Name + " " + _rootTable.QueryAlias);

				foreach (Table jtab in InternalJoinedTables.Values)
				{
					var join = jtab.Join;
					var joinType = join.JoinType;
					var joinField = join.AssignTo;

					if(joinField == null)
					{
						throw new InvalidOperationException("Could not find join field!");
					}

					strSelect.Append(" " + BXSchemeFieldBase.BXAssignField.GetJoinType(joinType));
					strSelect.Append(" " + jtab.Name + " " + jtab.QueryAlias);
					strSelect.Append(" ON " + jtab.QueryAlias + "." + join.JoinField + "=" + joinField.QueryName);
				}

				// WHERE
				string whereString = InternalSearchCondition.BuildSql();
				if(!string.IsNullOrEmpty(whereString))
				{
					strSelect.Append(" WHERE " + whereString);
				}

				string orderByString;
				// ORDER BY is written only together with TOP, because SQL Server rejects ORDER BY
				// inside a common table expression without TOP.
				if (_top > 0 && !string.IsNullOrEmpty(orderByString = InternalSorting.BuildSql()))
				{
					strSelect.Append(" ORDER BY " + orderByString);
				}

				strSelect.Append(")");
				return strSelect.ToString();
			}

			public override string ToString()
			{
				return BuildSql();
			}
			#endregion

			#region search condition
			private SearchCondition InternalSearchCondition
			{
				get
				{
					if(_searchCondition == null)
					{
						return _searchCondition = new SearchCondition();
					}
					return _searchCondition;
				}
			}

			public SearchCondition GetSearchCondition()
			{
				return InternalSearchCondition;
			}
			#endregion

			#region sorting
			private Sorting InternalSorting
			{
				get
				{
					if(_sorting == null)
					{
						return _sorting = new Sorting(this);
					}
					return _sorting;
				}
			}

			public Sorting GetSorting()
			{
				return InternalSorting;
			}
			#endregion

			#region filter registration
			/// <summary>
			/// A nested filter is walked only to register its joins, and then added as a single
			/// WHERE expression. Its own condition string already combines its children, so they
			/// are not added a second time.
			/// </summary>
			public void RegisterFilterItem(IBXFilterItem filterItemIfc)
			{
				if(filterItemIfc == null)
				{
					throw new ArgumentNullException("filterItemIfc");
				}

				BXFilterBase filter = filterItemIfc as BXFilterBase;
				if(filter != null)
				{
					InternalRegisterFilter(filter, true);
				}
				else
				{
					InternalRegisterFilterItem(filterItemIfc, true);
				}
			}

			private void InternalRegisterFilterItem(IBXFilterItem filterItemIfc, bool addToSearchCondition)
			{
				if (filterItemIfc == null)
				{
					throw new ArgumentNullException("filterItemIfc");
				}

				BXFilterItem filterItem = filterItemIfc as BXFilterItem;
				if(filterItem != null)
				{
					BXSchemeFieldBase field = filterItem.filterField;
					// Registers only the tables the field needs; the field itself is not selected.
					RegisterField(field, false); // registers joined table(s)
				}

				// add filter to WHERE
				if(addToSearchCondition)
				{
					InternalSearchCondition.AddExpression(new FilterItemSearchConditionExpression(filterItemIfc));
				}
			}

			private void InternalRegisterFilter(BXFilterBase filter, bool addToSearchCondition)
			{
				if(filter == null)
				{
					throw new ArgumentNullException("filter");
				}

				IList<IBXFilterItem> items = filter.GetItemList();
				for(int itemIndex = 0; itemIndex < items.Count; itemIndex++)
				{
					IBXFilterItem item = items[itemIndex];
					BXFilterBase childFilter = item as BXFilterBase;
					if(childFilter != null)
					{
						// Nested filters recurse with addToSearchCondition false, so only the
						// outermost call adds an expression.
						InternalRegisterFilter(childFilter, false);
					}
					else
					{
						InternalRegisterFilterItem(item, false);
					}
				}

				if (addToSearchCondition)
				{
					InternalSearchCondition.AddExpression(new FilterItemSearchConditionExpression(filter));
				}
			}
			#endregion
		}
		#endregion

		#region IBXFilter Members

		/// <summary>
		/// Implemented by each concrete filter to choose AND or OR. Both
		/// GetFilterExpressionCombiningString and CreateCte translate this value.
		/// </summary>
		public abstract BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic();

		#endregion

		#region overrides

		/// <summary>
		/// Read-only view over the live collection, used when a CTE walks nested filters.
		/// </summary>
		internal IList<IBXFilterItem> GetItemList()
		{
			return new ReadOnlyCollection<IBXFilterItem>(filter);
		}

		/// <summary>
		///  Проверяет, содержит ли фильтр ссылки по связям.
		/// </summary>
		/// <param name="relationships">Коллекция связей в таблице.</param>
		/// <returns>Возвращает true, если фильтр содержит ссылки по указанным связям. В противном случае возвращает false.</returns>
		protected bool ContainsRelationships(IList<BXSchemeRelationship> relationships)
		{
			if(relationships == null)
			{
				throw new ArgumentNullException("relationships");
			}

			// One path object is reused for every item; SetByField reloads it before each schema
			// check.
			BXJoinedEntityPath path = new BXJoinedEntityPath();

			foreach (IBXFilterItem item in filter)
			{

				BXFilterItem filterItem = item as BXFilterItem;
				if (filterItem != null)
				{
					// Needs _rootScheme to be set when a plain field is checked; Prepare calls
					// this only after confirming that.
					BXSchemeFieldBase filterField = filterItem.filterField;
					if (filterField == null)
					{
						continue;
					}

					BXSchemeRelationshipField relationshipField = filterField as BXSchemeRelationshipField;
					if (relationshipField != null)
					{
						foreach (BXSchemeRelationship relAllowed in relationships)
						{
							// A relationship field whose own relationship is in the list answers
							// true at once, without a schema lookup.
							if (relAllowed == relationshipField.GetRelationship())
							{
								return true;
							}
						}

						// if this is a custom field then ignore further processing
						if (filterField is BXSchemeCustomField)
						{
							// Custom fields with a non-matching relationship are skipped rather
							// than resolved through the scheme.
							continue;
						}
					}

					path.SetByField(filterField);

					bool hasRelation = _rootScheme.ContainsRelationships(path, relationships);

					if(!hasRelation)
					{
						continue;
					}

					return true;
				}

				BXFilterBase filterBase = item as BXFilterBase;

				// Nested filters are searched recursively; any match anywhere in the tree returns
				// true.
				if(filterBase != null && filterBase.ContainsRelationships(relationships))
				{
					return true;
				}
			}
			return false;
		}

		internal IList<CustomCondition> InternalCustomConditions
		{
			get
			{
				if(_customConditions == null)
				{
					return _customConditions = new List<CustomCondition>();
				}
				return _customConditions;
			}
		}

		internal IList<CommonTableExpression> InternalCteList
		{
			get
			{
				if(_cteList == null)
				{
					return _cteList = new List<CommonTableExpression>();
				}
				return _cteList;
			}
		}

		/// <summary>
		/// Возвращает массив общих выражений.
		/// </summary>
		/// <returns>
		/// Массив общих выражений.
		/// </returns>
		internal string[] GetCommonTableExpressions()
		{
			// Each entry is the full "alias AS (...)" text of one CTE, in creation order.
			string[] cteArray = new string[InternalCteList.Count];
			for (int cteIndex = 0; cteIndex < InternalCteList.Count; cteIndex++)
			{
				cteArray[cteIndex] = InternalCteList[cteIndex].BuildSql();
			}
			return cteArray;
		}

		/// <summary>
		/// Режим построения выражения фильтра.
		/// </summary>
		internal BXFilterBuildMode BuildMode
		{
			get { return _buildMode; }
		}

		/// <summary>
		/// Формирует строку запроса на основе собранных данных.
		/// </summary>
		/// <returns>
		/// Строка запроса.
		/// </returns>
		protected string BuildCustomConditions()
		{
			// Keyed conditions become SQL only when a builder is set; without one this returns an
			// empty string and those parts add nothing.
			IList<CustomCondition> customConditions = InternalCustomConditions;
			if (customConditions.Count > 0 && _customConditionBuilder != null)
			{
				Dictionary<string, string> conditionDataDict = new Dictionary<string, string>();
				string existingConditionsOfSameType = null;
				foreach (CustomCondition customCondition in customConditions)
				{
					if(conditionDataDict.TryGetValue(customCondition.Key, out existingConditionsOfSameType))
					{
						// Fragments with the same key are joined with this filter's own AND/OR.
						// Example with And: (k1,"a"), (k2,"b"), (k1,"c") give {k1: "a AND c", k2:
						// "b"}.
						conditionDataDict[customCondition.Key] = existingConditionsOfSameType + this.GetFilterExpressionCombiningString() + customCondition.Value;
					}
					else
					{
						conditionDataDict[customCondition.Key] = customCondition.Value;
					}
				}
				return _customConditionBuilder.Invoke(this, conditionDataDict);
			}
			return string.Empty;
		}

		/// <summary>
		/// Возвращает корневую схему фильтра.
		/// </summary>
		public BXSchemeBase RootScheme
		{
			get
			{
				return _rootScheme;
			}

			set
			{
				// Assigning the same instance again stops here, without walking the children.
				if (object.ReferenceEquals(_rootScheme, value))
				{
					return;
				}

				_rootScheme = value;

				// Propogate new value to children
				foreach (IBXFilterItem item in filter)
				{
					// Only child filters take a scheme; plain items are skipped. The recursion
					// reaches every nested level.
					BXFilterBase childFilter = item as BXFilterBase;

					if (childFilter == null)
					{
						continue;
					}

					childFilter.RootScheme = value;
				}
			}
		}

		/// <summary>
		/// Задает или получает сортировку.
		/// </summary>
		public BXOrderBy OrderBy
		{
			get { return _orderBy; }
			set { this._orderBy = value; }
		}

		public BXQueryParams QueryParams
		{
			get { return _queryParams; }
			set { _queryParams = value; }
		}

		/// <summary>
		/// Получает свойство, оказывающее влияние на порядок вывода записей.
		/// </summary>
		public bool AboutOrderByOutput
		{
			get
			{
				return _aboutOrderByOutput;
			}
		}

		/// <summary>
		/// Throws for any value other than And or Or, so a subclass returning another value fails
		/// when the condition is built.
		/// </summary>
		protected string GetFilterExpressionCombiningString()
		{
			switch(this.GetFilterExpressionCombiningLogic())
			{
				case BXFilterExpressionCombiningLogic.And:
				{
					return " AND ";
				}
				case BXFilterExpressionCombiningLogic.Or:
				{
					return " OR ";
				}
				default:
				{
					throw new NotSupportedException(string.Format(
							"BXFilterExpressionCombiningLogic '{0}' is not supported in current context!",
							this.GetFilterExpressionCombiningLogic().ToString("G")
						)
					);
				}
			}
		}

		#region IBXFilter Members

		/// <summary>
		/// Осуществляет предварительную подготовку для построения SQL выражения.
		/// </summary>
		public void Prepare()
		{
			// Clears the cached condition so the next GetConditionString rebuilds it with the
			// chosen mode.
			_conditionString = null;
			filterString = null;
			_buildMode = BXFilterBuildMode.Normal;

			// Without a root scheme the filter stays in Normal mode, since CTE mode needs the
			// scheme's primary key.
			if (_rootScheme == null)
			{
				return;
			}

			// Discrete paging with a positive page size always uses CTE mode, whatever
			// relationships the items reach.
			if (_queryParams != null && _queryParams.AllowPaging && _queryParams.PagingRecordCount > 0 && _queryParams.PagingType == BXPagingType.Discrete)
			{
				_buildMode = BXFilterBuildMode.CTE;
				return;
			}

			// Conditions over one-to-many or many-to-many relationships go into a CTE. The outer
			// query then filters by primary-key membership instead of joining those tables and
			// repeating rows.
			if (ContainsRelationships(new BXSchemeRelationship[] { BXSchemeRelationship.OneToMany, BXSchemeRelationship.ManyToMany }))
			{
				_buildMode = BXFilterBuildMode.CTE;
			}
			return;
		}

		public string GetRawFilterString()
		{
			return GetConditionString();
		}

		public virtual string GetConditionString()
		{
			// Returned as is until Prepare clears it. An empty string also counts as cached, since
			// only null triggers a rebuild.
			if (_conditionString != null)
			{
				return _conditionString;
			}

			// Both lists are refilled by this build; clearing them keeps repeated builds from
			// piling up stale entries.
			this.InternalCustomConditions.Clear();
			this.InternalCteList.Clear();
			
			string filterExpressionCombiningString = this.GetFilterExpressionCombiningString();

			if(_buildMode == BXFilterBuildMode.Normal)
			{
				StringBuilder conditionBuilder = new StringBuilder();
				for(int filterIndex = 0; filterIndex < filter.Count; filterIndex++)
				{
					IBXFilterItem filterItem = filter[filterIndex];
					// запишем все выражения вместе на своём уровне
					foreach (KeyValuePair<string, string> filterPart in filterItem.FilterString)
					{
						string key = filterPart.Key;

						// Keyed parts are held back for the custom builder; unkeyed, non-empty
						// parts are joined directly.
						if(!string.IsNullOrEmpty(key))
						{
							this.InternalCustomConditions.Add(
									new CustomCondition(
											filterItem,
											key,
											filterPart.Value
										)
								);
						}
						else if(!string.IsNullOrEmpty(filterPart.Value))
						{
							if(conditionBuilder.Length > 0)
							{
								conditionBuilder.Append(filterExpressionCombiningString);
							}
							conditionBuilder.Append(filterPart.Value);
						}
					}
				}

				string customContitionString = BuildCustomConditions();
				if(!string.IsNullOrEmpty(customContitionString))
				{
					if (conditionBuilder.Length > 0)
					{
						conditionBuilder.Append(filterExpressionCombiningString);
					}
					conditionBuilder.Append("(" + customContitionString + ")");
				}

				// Example with Or: parts "x=1" and "y=2", with no custom conditions, give "(x=1 OR
				// y=2)"; no parts at all give an empty string.
				_conditionString = conditionBuilder.Length > 0 ? ("(" + conditionBuilder.ToString() + ")") : string.Empty;
				return _conditionString;
			}
			else if(_buildMode == BXFilterBuildMode.CTE)
			{
				// Пропуск записей в запросе скрежет по зубам, т.к., нужны ещё и
				// снапшот-транзакции.
				// Идея состоит в следующем, выбираем отсортированные записи из таблицы, а
				// далее в них выделяем страницу, таким образом имитируя работу алгоритма ROW_NUMBER().
				//
				// Удовлетворяем альтернативное зрение:
				//
				// SELECT &OT FROM &T1 &A1 WHERE
				// &A1.MYPRIMARYKEYID IN (
				//  SELECT _BXFLTRCTE_0.MYPRIMARYKEYID
				//  FROM _BXFLTRCTE_0
				//  WHERE _BXFLTRCTE_0._BXFLTRCTE_0_RNK BETWEEN 5 and 6
				// )
				//

				// Получаем псевдоним для колонки значения ранка строки _BXFLTRCTE_0_RNK
				string cteRowNumberColumnAlias = "_BXFLTRCTE_" + this.InternalCteList.Count + "_RNK";

				// Создаём CTE с выбранными полями, записи в которой будем сортировать.
				CommonTableExpression cte = CreateCte();
				// The row-rank alias above was computed from the count before this Add, the same
				// count CreateCte used for the CTE alias, so both carry the same index.
				this.InternalCteList.Add(cte);
				Table rootTable = cte.RootTable;
				BXSchemeFieldBase pkField = rootTable.PrimaryKey;

				// This test omits the page-size check that Prepare makes, so a filter put in CTE
				// mode by its relationships with paging enabled also ends up here.
				if (_queryParams != null && _queryParams.AllowPaging && _queryParams.PagingType == BXPagingType.Discrete)
				{
					// Pages after the first rank the rows with DENSE_RANK and select a rank range.
					// Example: start 20, count 10 give BETWEEN 21 AND 30.
					if (_queryParams.PagingStartIndex > 0)
					{
						StringBuilder orderByString = new StringBuilder();
						// Формируем строку сортировки
						if(_orderBy != null)
						{
							foreach (KeyValuePair<BXSchemeFieldBase, BXOrderByDirection> orderInfo in _orderBy)
							{
								BXSchemeFieldBase field = orderInfo.Key;
								// Sort fields need their joins inside the CTE but are not
								// selected, because they are used only inside the rank expression.
								cte.RegisterField(field, false); // регистрируем объединенные таблицы
								if (orderByString.Length > 0)
								{
									orderByString.Append(", ");
								}
								BXCalculatedField calculatedField = field as BXCalculatedField;
								if (calculatedField != null && calculatedField.CustomOrderByMethod != null)
								{
									KeyValuePair<string, SqlParameter[]> result = calculatedField.CustomOrderByMethod(orderInfo.Value);
									orderByString.Append(result.Key);
								}
								else
								{
									orderByString.Append(field.QueryName + " " + (orderInfo.Value == BXOrderByDirection.Asending ? "ASC" : "DESC"));
								}
							}
						}
						// The primary key must be in the CTE's select list, since the outer IN
						// subquery reads it by its QueryAlias.
						cte.RegisterField(pkField, true);

						if (orderByString.Length > 0)
						{
							orderByString.Append(", ");
						}
						// Adding the primary key as the last sort key gives distinct root rows
						// distinct ranks even when the other sort values tie.
						orderByString.Append(pkField.QueryName).Append(" ASC");

						orderByString.Insert(0, "DENSE_RANK() OVER (ORDER BY ");
						orderByString.Append(") " + cteRowNumberColumnAlias);
						cte.AdditionalSelectListString = orderByString.ToString();

						_conditionString = string.Format(
								"{0} IN (SELECT {1} FROM {2} WHERE {3} BETWEEN {4} AND {5})",
								pkField.QueryName,
								pkField.QueryAlias,
								cte.Alias,
								cteRowNumberColumnAlias,
								_queryParams.PagingStartIndex + 1,
								_queryParams.PagingStartIndex + _queryParams.PagingRecordCount
							);
					}
					else
					{
						// Формируем строку сортировки
						if(_orderBy != null)
						{
							// The first page uses TOP with ORDER BY instead of ranking. Sorting is
							// set before Distinct so that the Distinct setter registers the sort
							// fields.
							cte.GetSorting().SetFromOrderBy(_orderBy);
						}
						// DISTINCT removes rows repeated by joins, so TOP counts root rows instead
						// of joined rows.
						cte.Distinct = true;
						cte.Top = _queryParams.PagingRecordCount;
						_conditionString = string.Format(
								"{0} IN (SELECT {1} FROM {2})",
								pkField.QueryName,
								pkField.QueryAlias,
								cte.Alias
							);
					}
				}
				else
				{
					// Without discrete paging the CTE only narrows rows by the filter's
					// conditions, and the condition is a plain membership test.
					_conditionString = string.Format(
							"{0} IN (SELECT {1} FROM {2})",
							pkField.QueryName,
							pkField.QueryAlias,
							cte.Alias
						);
				}
				return _conditionString;
			}
			else
			{
				throw new NotSupportedException(string.Format("BXFilterBuildMode.{0} is not supported in current context!", _buildMode.ToString("G")));
			}
		}

		/// <summary>
		/// The CTE's root table is the scheme's primary-key table, with the key registered in its
		/// select list. Each direct child is registered for joins and WHERE, using this filter's
		/// AND/OR. Requires RootScheme to be set.
		/// </summary>
		internal CommonTableExpression CreateCte()
		{
			BXSchemeFieldBase field;
			if (!_rootScheme.TryGetPrimaryKeyField(out field))
			{
				throw new InvalidOperationException(string.Format("Could not find primary key field for table '{0}'!", _rootScheme.FieldsTable));
			}
			// Indexed by the number of CTEs already created, so several CTEs built in one pass get
			// different aliases.
			string cteAlias = "_BXFLTRCTE_" + this.InternalCteList.Count;
			Table rootTable = new Table(field.TableAlias, field.QueryTableAlias, field.Table);
			rootTable.PrimaryKey = field;
			rootTable.RegisterField(field);
			CommonTableExpression cte = new CommonTableExpression(cteAlias, rootTable);
			cte.GetSearchCondition().ExpresionCombiningLogic = 
				(this.GetFilterExpressionCombiningLogic() == BXFilterExpressionCombiningLogic.And ?
				CommonTableExpression.SearchExpressionCombiningLogic.And :
				CommonTableExpression.SearchExpressionCombiningLogic.Or
				);
			for (int filterIndex = 0; filterIndex < filter.Count; filterIndex++)
			{
				cte.RegisterFilterItem(filter[filterIndex]);
			}
			return cte;
		}

		/// <summary>
		/// Создает SQL для подсчета строк выборки
		/// </summary>
		/// <returns>
		/// Строка запроса
		/// </returns>
		public string BuildCountSql()
		{
			// Builds a new CTE that is not added to InternalCteList, so the count query works
			// whatever mode Prepare chose.
			return CreateCte().BuildCountSql();
		}

		public void SetCustomConditionBuilder(BXFilterCustomConditionBuilder builder)
		{
			_customConditionBuilder = builder;
			
			for(int filterIndex = 0; filterIndex < filter.Count; filterIndex++)
			{
				// Only children that implement IBXFilter take the builder; plain items are
				// skipped.
				IBXFilter childFilter = this.filter[filterIndex] as IBXFilter;
				if(childFilter != null)
				{
					childFilter.SetCustomConditionBuilder(builder);
				}
			}
		}

		/// <summary>
		/// Получает коллекцию элементов фильтра
		/// </summary>
		public IBXFilterItem[] GetFilterItems()
		{
			return filter.ToArray();
		}
		#endregion

		#region IBXFilter Members

		/// <summary>
		/// Строка условия в текстовом представлении.
		/// </summary>
		public Dictionary<string, string> FilterString
		{
			get
			{
				if (filterString == null)
				{
					// The whole condition is stored under an empty key, so a parent filter treats
					// it as an already resolved, unkeyed part.
					filterString = new Dictionary<string, string>();

					string rawConditionString = GetConditionString();
					if (!string.IsNullOrEmpty(rawConditionString))
					{
						filterString.Add(string.Empty, rawConditionString);
					}
				}
				return filterString;
			}
		}

		/// <summary>
		/// Коллекция таблиц и видов отношения.
		/// </summary>
		public Dictionary<string, List<BXFrom>> FilterTables
		{
			get
			{
				if (filterTables == null)
				{
					filterTables = new Dictionary<string, List<BXFrom>>();

					// Only Normal mode merges child tables. In CTE mode the joins are written
					// inside the CTE, so the dictionary stays empty.
					if (BuildMode == BXFilterBuildMode.Normal && filter.Count > 0)
					{
						for (int i = 0; i < filter.Count; i++)
						{
							foreach(KeyValuePair<string, List<BXFrom>>filterFrom in filter[i].FilterTables)
							{
								if (filterFrom.Value != null && filterFrom.Value.Count > 0)
								{
									if (filterTables.ContainsKey(filterFrom.Key))
									{
										foreach (BXFrom from in filterFrom.Value)
										{
											// Tables already listed under the same key are not
											// added again; entries are compared with Contains.
											if (!filterTables[filterFrom.Key].Contains(from))
											{
												filterTables[filterFrom.Key].Add(from);
											}
										}
									}
									else
										filterTables.Add(filterFrom.Key, filterFrom.Value);
								}
							}
						}
					}
				}
				return filterTables;
			}
		}

		/// <summary>
		/// Коллекция параметров.
		/// </summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				if (filterParameter == null)
				{
					// Parameters are gathered in child order; children returning null are skipped.
					List<SqlParameter> parameterList = new List<SqlParameter>();

					if (filter.Count > 0)
					{
						for (int i = 0; i < filter.Count; i++)
						{
							if (filter[i].FilterParameter != null)
							{
								foreach (SqlParameter parameter in filter[i].FilterParameter)
								{
									parameterList.Add(parameter);
								}
							}
						}
					}
					filterParameter = parameterList.ToArray();
				}
				return filterParameter;
			}
		}


		/// <summary>
		/// Возвращает ключ фильтра.
		/// </summary>
		public string FilterKey
		{
			get
			{
				// Rebuilt whenever the cached key is empty. Example: children with keys "a" and
				// "b" give "|a|b"; with no children the key stays empty and is recomputed on every
				// read.
				if (string.IsNullOrEmpty(filterKey))
				{
					filterKey = "";
					if (filter.Count > 0)
					{
						for (int i = 0; i < filter.Count; i++)
						{
							filterKey += "|" + filter[i].FilterKey;
						}
					}
				}

				return filterKey;
			}
		}

		/// <summary>
		/// Проверяет наличие фильтра для поля.
		/// </summary>
		/// <param name="field">Таблица.</param>
		/// <returns>Объект <see cref="System.Nullable"/>.</returns>
		public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
		{
			// Returns the first non-null result among the children in order, or null when none
			// match.
			KeyValuePair<BXSqlFilterOperators, object>? result = null;

			if (filter.Count > 0)
			{
				for (int i = 0; i < filter.Count; i++)
				{
					result = filter[i].SearchItem(field);

					if (result != null)
						break;
				}
			}

			return result;
		}

		#endregion
		#endregion
	}
}
