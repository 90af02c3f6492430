/*
 * Collects the fields for a query, and whole schemes that stand for their default fields, then
 * renders them as the column list of a SELECT with its parameters. The first read of SelectString
 * or SelectParameter calls Run. Run calls Prepare, which expands schemes and merges the list with
 * the root scheme's default fields according to the preparation mode. An optional custom builder
 * may then claim items, and BuildSelectSetString renders the rest. Joined-entity fields go through
 * a shared joined-entity map, which SelectTables also consults to build FROM entries. RootScheme
 * must be set before that first read, or no mode-based merging happens.
 */
namespace Nordenex.DataLayer
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Data.SqlClient;

	public class BXSelect : List<object>
	{
		private string selectString;
		private SqlParameter[] selectParameter;
		private BXSelectCustomBuilder _customBuilder;
		private BXJoinedEntityMap _map;

		protected BXSelectFieldPreparationMode _fieldPreparationMode;
		protected bool _isPrepared;
		private BXSchemeBase _rootScheme;
		/// <summary>
		/// Defaults to on and is read only by AboutFieldContainerization.
		/// </summary>
		private bool _enableMultipleJoinedEntityFieldsContainerization = true;

		public BXSelect()
		{
		}

		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode)
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		public BXSelect(params BXSchemeFieldBase[] items)
		{
			foreach (BXSchemeFieldBase field in items)
			{
				this.Add(field);
			}
		}

		/// <summary>
		/// Chains to the field-array constructor to fill the list, then records the mode.
		/// </summary>
		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode, params BXSchemeFieldBase[] items)
			: this(items)
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		public BXSelect(params object[] items)
		{
			foreach (object item in items)
			{
				this.Add(item);
			}
		}

		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode, params object[] items)
			: this(items)
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		public void SetCustomBuilder(BXSelectCustomBuilder customBuilder)
		{
			_customBuilder = customBuilder;
		}

		public IBXJoinedEntityMap JoinedEntityMap
		{
			get { return JoinedEntityMapInternal; }
		}

		protected BXJoinedEntityMap JoinedEntityMapInternal
		{
			// The map is created on first use with the root scheme current at that moment; the
			// RootScheme setter keeps it in step afterwards.
			get { return _map ?? (_map = new BXJoinedEntityMap(_rootScheme)); }
		}

		public BXSelectFieldPreparationMode FieldPreparationMode
		{
			get { return _fieldPreparationMode; }
		}

		protected void Prepare()
		{
			if (_isPrepared)
			{
				return;
			}

			// items is this list itself, so every Add or Clear below changes the select in place.
			IList<object> items = this;

			List<BXSchemeFieldBase> baseScriptedFields = null;
			// Each scheme object in the list contributes its default fields, de-duplicated only
			// among schemes. They are appended after the loop because adding during the foreach
			// would throw. The scheme objects themselves stay in the list.
			foreach (object t in items)
			{
				BXSchemeBase scheme = t as BXSchemeBase;
				if (scheme != null)
				{
					BXSchemeFieldBase[] sfs = scheme.GetDefaultFields();
					if (sfs.Length > 0)
					{
						if (baseScriptedFields == null)
						{
							baseScriptedFields = new List<BXSchemeFieldBase>();
						}
						foreach (BXSchemeFieldBase sf in sfs)
						{
							if (!baseScriptedFields.Contains(sf))
							{
								baseScriptedFields.Add(sf);
							}
						}
					}
				}
			}
			if (baseScriptedFields != null)
			{
				foreach (BXSchemeFieldBase field in baseScriptedFields)
				{
					items.Add(field);
				}
			}

			// With no root scheme, scheme expansion is the only preparation done, and this path
			// returns before _isPrepared is set.
			BXSchemeBase rootScheme = RootScheme;
			if (rootScheme == null)
			{
				return;
			}
			switch (_fieldPreparationMode)
			{
				case BXSelectFieldPreparationMode.None:
					// An empty list means all root default fields. Otherwise only scheme fields
					// are kept, with later duplicates dropped. For example, [A, B, A, scheme S
					// with defaults B, C] becomes [A, B, C].
					if (items.Count == 0)
					{
						BXSchemeFieldBase[] schemefields = rootScheme.GetDefaultFields();
						foreach (BXSchemeFieldBase field in schemefields)
						{
							items.Add(field);
						}
					}
					else
					{
						List<BXSchemeFieldBase> list = new List<BXSchemeFieldBase>();

						foreach (object t in items)
						{
							BXSchemeFieldBase field = t as BXSchemeFieldBase;
							if (field != null)
							{
								list.Add(field);
							}
						}

						for (int i = 0; i < list.Count - 1; i++)
						{
							BXSchemeFieldBase field = list[i];
							int index = -1;
							// Removes every later copy of list[i], so the first occurrence keeps
							// its position.
							while ((i + 1 < list.Count) && ((index = list.IndexOf(field, i + 1)) >= 0))
							{
								list.RemoveAt(index);
							}
						}

						items.Clear();
						foreach (BXSchemeFieldBase field in list)
						{
							items.Add(field);
						}
					}
					break;
				case BXSelectFieldPreparationMode.Subtract:
					{
						// Result is the root's defaults minus the listed fields. With defaults [A,
						// B, C] and items [B], the result is [A, C]. Listed fields that are not
						// defaults, and non-field objects, are dropped; an empty list yields all
						// defaults.
						BXSchemeFieldBase[] schemefields = rootScheme.GetDefaultFields();
						if (schemefields.Length == 0)
						{
							items.Clear();
						}
						else
						{
							if (items.Count == 0)
							{
								foreach (BXSchemeFieldBase filed in schemefields)
								{
									items.Add(filed);
								}
							}
							else
							{
								List<BXSchemeFieldBase> list = new List<BXSchemeFieldBase>(schemefields);

								foreach (object t in items)
								{
									BXSchemeFieldBase filed = t as BXSchemeFieldBase;
									if (filed != null)
									{
										int index = list.IndexOf(filed);
										if (index >= 0)
										{
											list.RemoveAt(index);
										}
									}
								}

								items.Clear();
								foreach (BXSchemeFieldBase filed in list)
								{
									items.Add(filed);
								}
							}
						}
					}
					break;
				case BXSelectFieldPreparationMode.Add:
					{
						// Appends each root default not already listed, so items [X, A] with
						// defaults [A, B] become [X, A, B]. Existing items, including non-field
						// objects and repeats, are left untouched.
						BXSchemeFieldBase[] schemefields = rootScheme.GetDefaultFields();
						if (schemefields.Length > 0)
						{
							List<BXSchemeFieldBase> list = new List<BXSchemeFieldBase>();

							foreach (object t in items)
							{
								BXSchemeFieldBase filed = t as BXSchemeFieldBase;
								if (filed != null)
								{
									list.Add(filed);
								}
							}

							foreach (BXSchemeFieldBase filed in schemefields)
							{
								if (!list.Contains(filed))
								{
									list.Add(filed);
									items.Add(filed);
								}
							}
						}
					}
					break;
			}
			
			_isPrepared = true;
		}

		private void BuildSelectSetString(object[] items, StringBuilder resultStr, IList<SqlParameter> resultParams)
		{
			// Returns before the argument checks, so empty input leaves the buffers untouched even
			// when they are null.
			if ((items == null) || (items.Length == 0))
			{
				return;
			}
			if (resultStr == null)
			{
				throw new ArgumentNullException("resultStr");
			}
			if (resultParams == null)
			{
				throw new ArgumentNullException("resultParams");
			}

			BXJoinedEntityMap joinedEntityMap = JoinedEntityMapInternal;
			// Cleared on every build so registrations from an earlier build do not carry over;
			// SelectTables reads the registrations made here.
			joinedEntityMap.Clear();
			BXSelectList selectList = new BXSelectList();

			foreach (object o in items)
			{
				BXSchemeFieldBase field = o as BXSchemeFieldBase;
				// Objects that are not scheme fields, and fields not usable in a select, are
				// skipped.
				if ((field != null) && (field.IsUsableInSelect))
				{
					BXCalculatedField cf = field as BXCalculatedField;
					// A calculated field with its own select method appends its raw SQL, which
					// names its own alias, before the regular list.
					if ((cf != null) && (cf.CustomSelectMethod != null))
					{
						KeyValuePair<string, SqlParameter[]> r = cf.CustomSelectMethod();
						if (resultStr.Length > 0)
						{
							resultStr.Append(", ");
						}
						resultStr.Append(r.Key);
						SqlParameter[] parameters = r.Value;
						if (parameters != null && parameters.Length > 0)
						{
							for (int i = 0; i < parameters.Length; i++)
							{
								resultParams.Add(parameters[i]);
							}
						}
					}
					else if (!joinedEntityMap.RegisterFieldforMapping(field))
					{
						selectList.Add(new BXSelectListItemField(field));
					}
				}
			}

			// The map adds its own items here. BXSelectList.Add throws when two items share an
			// alias, so a field listed twice fails at this point.
			joinedEntityMap.BuildSelectList(selectList);
			foreach (IBXSelectListItem item in selectList)
			{
				if (resultStr.Length > 0)
				{
					resultStr.Append(", ");
				}
				// Each item renders as "expression AS [alias]" and is comma-separated from any
				// text already in the buffer.
				resultStr.Append(item.Expression + " AS [" + item.Alias + "]");
			}
		}

		private void Run()
		{
			// selectString becomes non-null before any work, so the SelectString getter does not
			// call Run again even when no fields exist.
			selectString = string.Empty;
			selectParameter = null;

			Prepare();

			object[] fields = ToArray();
			// With no fields the select string is empty and selectParameter stays null, so each
			// SelectParameter read repeats Run and returns null.
			if (fields.Length == 0)
			{
				return;
			}

			List<SqlParameter> tempParameters = new List<SqlParameter>();
			StringBuilder tempSelectString = new StringBuilder();
			IDictionary<object, IDictionary<string, SqlParameter[]>> customBuilderResult = null;
			// A fresh object cannot equal any field, so it gives the builder a key of its own for
			// the root's own data.
			object otherAssignmentTag = new object(); // isn't matter relationships
			if (_customBuilder != null)
			{
				// The builder receives this select, the field snapshot and the tag, and may set
				// the result dictionary.
				_customBuilder(this, fields, out customBuilderResult, otherAssignmentTag);
			}

			if (customBuilderResult == null)
			{
				BuildSelectSetString(fields, tempSelectString, tempParameters);
				selectString = tempSelectString.ToString();
				selectParameter = tempParameters.ToArray();
			}
			else
			{
				// custom билдер имеет приоритеты, на своем уровне сам должен разруливать
				List<object> okItems = new List<object>();
				// A field absent from the builder's result is left for regular rendering. A field
				// present with a non-null map emits that map's fragments. A field present with
				// null is dropped entirely.
				for (int i = 0; i < fields.Length; i++)
				{
					object key = fields[i];
					IDictionary<string, SqlParameter[]> builderResult;
					if (!customBuilderResult.TryGetValue(key, out builderResult))
					{
						okItems.Add(key);
					}
					else if (builderResult != null)
					{
						foreach (KeyValuePair<string, SqlParameter[]> item in builderResult)
						{
							if (tempSelectString.Length > 0)
							{
								tempSelectString.Append(", ");
							}
							tempSelectString.Append(item.Key);
							SqlParameter[] parameters = item.Value;
							if (parameters != null)
							{
								tempParameters.AddRange(parameters);
							}
						}
					}
				}
				fields = okItems.ToArray();
				// Output order is the builder's per-field fragments, then the regularly rendered
				// fields, then the tag's entries.
				BuildSelectSetString(fields, tempSelectString, tempParameters);

				// обработка самого главного, своих данных без ассоциаций
				IDictionary<string, SqlParameter[]> regularResult;
				if (customBuilderResult.TryGetValue(otherAssignmentTag, out regularResult))
				{
					if (regularResult != null)
					{
						foreach (KeyValuePair<string, SqlParameter[]> item in regularResult)
						{
							if (tempSelectString.Length > 0)
							{
								tempSelectString.Append(", ");
							}
							tempSelectString.Append(item.Key);
							SqlParameter[] parameters = item.Value;
							if (parameters != null)
							{
								tempParameters.AddRange(parameters);
							}
						}
					}
				}

				selectString = tempSelectString.ToString();
				selectParameter = tempParameters.ToArray();
			}
		}

		/// <summary>
		/// Computed once and cached, so items added after the first read are not reflected.
		/// </summary>
		public string SelectString
		{
			get
			{
				if (selectString == null)
				{
					Run();
				}
				return selectString;
			}
		}

		public SqlParameter[] SelectParameter
		{
			get
			{
				if (selectParameter == null)
				{
					Run();
				}
				return selectParameter;
			}
		}

		/// <summary>
		/// Корневая сущность (смежные поля к ней не содержат связок с ней самой)
		/// </summary>
		public BXSchemeBase RootScheme
		{
			get { return _rootScheme; }
			// Keeps an already created map in step; a map created later picks up the value itself.
			set
			{
				_rootScheme = value;
				if (_map != null)
				{
					_map.RootScheme = _rootScheme;
				}
			}
		}

		public bool EnableMultipleJoinedEntityFieldsContainerization
		{
			get { return _enableMultipleJoinedEntityFieldsContainerization; }
			set { _enableMultipleJoinedEntityFieldsContainerization = value; }
		}

		/// <summary>
		/// Returns true only when the field's last assignment starts from a relationship field of
		/// the root scheme whose relationship is one-to-many or many-to-many. It returns false when
		/// the feature is off, when the field has no assignments, or when the key does not resolve
		/// to a relationship field. The root-scheme check comes after those two early exits.
		/// </summary>
		protected bool AboutFieldContainerization(BXSchemeFieldBase field)
		{
			if (!_enableMultipleJoinedEntityFieldsContainerization || field.AssignTo.Count == 0)
			{
				return false;
			}

			if (_rootScheme == null)
			{
				throw new InvalidOperationException("Root scheme is not found!");
			}

			BXSchemeFieldBase.BXAssignField lastAssign = field.AssignTo[field.AssignTo.Count - 1];
			BXSchemeRelationshipField rootRelshipFirstField = _rootScheme.GetRawFieldByKey(lastAssign.GetOriginFieldKey()) as BXSchemeRelationshipField;

			if (rootRelshipFirstField == null)
			{
				return false;
			}

			BXSchemeRelationship reltype = rootRelshipFirstField.GetRelationship();
			return (reltype == BXSchemeRelationship.OneToMany || reltype == BXSchemeRelationship.ManyToMany);
		}

		public List<BXFrom> SelectTables
		{
			// Does not call Prepare, so schemes are not expanded here. Map registrations come from
			// the latest BuildSelectSetString, so the result depends on whether SelectString or
			// SelectParameter has already been read.
			get
			{
				List<BXFrom> froms = new List<BXFrom>();
				foreach (object item in this)
				{
					BXSchemeFieldBase field = item as BXSchemeFieldBase;
					// Only joined fields the map did not take get FROM entries here; their entries
					// are de-duplicated with Contains.
					if (field != null && field.IsUsableInSelect && field.AssignTo.Count > 0 && !JoinedEntityMapInternal.IsFieldRegisteredForMapping(field))
					{
						List<BXFrom> localFroms = BXFrom.GetFrom(field);
						foreach (BXFrom localFrom in localFroms)
						{
							if (!froms.Contains(localFrom))
							{
								froms.Add(localFrom);
							}
						}
					}
				}
				// The map then adds the FROM entries for the fields it took.
				JoinedEntityMapInternal.BuildFromList(froms);
				return froms;
			}
		}
	}
}
