/*
 * Loads one-to-many and many-to-many joined rows as XML. While fields are registered, the mapper
 * builds a tree of BXSelectForXmlQuery objects, one per path component, whose Build emits a
 * correlated SELECT with FOR XML PATH. BXSelectListItemXmlQuery puts that subquery into the
 * parent's select list under the column alias path + "_JoinedEntityXml". After loading, Map parses
 * that column into child entities: fields come from attributes, and nested elements are buffered
 * in the child's values under their own alias, with a new mapper, so a later Map on the child can
 * unpack the next level.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXJoinedEntityStateXmlMapper : BXJoinedEntityMapper
	{
		/// <summary>
		/// Column alias suffix; for the path "Items" the XML column is "Items_JoinedEntityXml", and
		/// child buffers use the element name plus this suffix.
		/// </summary>
		protected static readonly string _aliasSuffix = "_JoinedEntityXml";
		private BXSelectForXmlQuery _query = null;
		/// <summary>
		/// Stays one-to-many unless the two-argument constructor sets it.
		/// </summary>
		private BXSchemeRelationship _relationship = BXSchemeRelationship.OneToMany;

		public BXJoinedEntityStateXmlMapper(string path)
			: base(path)
		{
		}

		public BXJoinedEntityStateXmlMapper(string path, BXSchemeRelationship relationship)
			: base(path)
		{
			// One-to-one joins are read into the parent row by another mapper, so only the two
			// multi-row kinds are accepted.
			if (relationship != BXSchemeRelationship.OneToMany && relationship != BXSchemeRelationship.ManyToMany)
				throw new System.NotSupportedException(
					string.Format("BXSchemeRelationship '{0}' is not supported in current context!", relationship.ToString("G"))
				);

			_relationship = relationship;
		}

		public override BXSchemeRelationship Relationship
		{
			get { return _relationship; }
		}

		/// <summary>
		/// Returns false when the reader is not on an element named exactly like this mapper's path
		/// (ignoring case); otherwise fills the entity from the element's attributes and returns
		/// true.
		/// </summary>
		protected bool TryReadEntityFromXml(XmlReader xr, BXEntity entity, BXSchemeBase scheme)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			if (entity == null)
				throw new ArgumentNullException("entity");
			if (scheme == null)
				throw new ArgumentNullException("scheme");

			// Build writes fields as "AS [@Key]", so each field arrives as an attribute named
			// after the scheme key.
			if (xr.NodeType != XmlNodeType.Element || !string.Equals(xr.Name, this._path, StringComparison.InvariantCultureIgnoreCase))
				return false;

			if (!xr.HasAttributes)
				return true;

			IDictionary<string, object> values = entity.GetValues();
			while (xr.MoveToNextAttribute())
			{
				string name = xr.Name;
				// Attributes that are not keys of the scheme are ignored.
				if (scheme.ContainsKey(name))
				{
					BXSchemeFieldBase field = scheme[name];
					if (field == null)
						throw new InvalidOperationException(string.Format("Scheme field for key '{0}' is null!", name));

					object value = xr.Value;
					
					Type dataType = field.DataType;
					// Fields typed as object keep the raw attribute string.
					if (!object.Equals(dataType, typeof(object)))
					{
						try
						{
							// something wrong with boolean conversion
							// "false" for "0" wouldn't parse
							if (dataType == typeof(bool))
							{
								bool bvalue;
								if (bool.TryParse((string)value, out bvalue))
								{
									value = bvalue;
								}
								else
								{
									int ivalue;
									if (int.TryParse((string)value, out ivalue))
									{
										value = ivalue > 0;
									}
								}
							}
							// If conversion fails with InvalidCastException or ArgumentException,
							// the raw string is stored instead.
							value = Convert.ChangeType(value, dataType);
						}
						catch (InvalidCastException)
						{
						}
						catch (ArgumentException)
						{
						}
					}

					values[name] = value;
				}
			}
			// Returns from the attributes to the element, so the caller can check IsEmptyElement
			// and Depth.
			xr.MoveToElement();

			return true;
		}

		/// <summary>
		/// Buffers one child element of a joined row for the next level: the element's outer XML is
		/// appended to a StringBuilder stored under name + suffix, and the entity gets an XML
		/// mapper for that name reading that value.
		/// </summary>
		protected void ReadEntityChildrenFromXml(XmlReader xr, BXEntity entity)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			if (entity == null)
				throw new ArgumentNullException("entity");

			IDictionary<string, object> values = entity.GetValues();
			string fieldName = xr.Name;
			string fieldAlias = fieldName + _aliasSuffix;
			StringBuilder result = null;
			object tmpObj;
			if (values.TryGetValue(fieldAlias, out tmpObj))
				result = tmpObj as StringBuilder;
			// A missing key leaves tmpObj null, so the buffer is created here; repeated elements
			// of the same name append to one buffer.
			if (tmpObj == null)
			{
				result = new StringBuilder();

				values[fieldAlias] = result;
			}

			// Reading the subtree consumes the element; when the subtree reader is disposed, the
			// outer reader rests on its end tag, and the caller's Read moves past it.
			using (XmlReader nestedxr = xr.ReadSubtree())
			{
				if(nestedxr.MoveToContent() != XmlNodeType.None)
				{
					if(entity.JoinedEntityMap == null)
						entity.JoinedEntityMap = new BXJoinedEntityMap();

					IBXJoinedEntityMapper mapper = entity.JoinedEntityMap.FindByPath(fieldName);
					if(mapper == null)
					{
						mapper = new BXJoinedEntityStateXmlMapper(fieldName);
						// Maps the element name to the buffer's alias, the pair that Map later
						// looks up in the entity's values.
						mapper.AddMapping(fieldName, fieldAlias);

						entity.JoinedEntityMap.Add(mapper);
					}

					result.Append(nestedxr.ReadOuterXml());
				}
			}
		}

		/// <summary>
		/// Builds the joined entities from the XML loaded with the parent: one entity for each
		/// element named after the path, with its child elements kept for deeper joins. A NULL
		/// column (no joined rows) gives no entity.
		/// </summary>
		public override BXEntity[] Map<E, C, S>()
		{
			if (this.Parent == null)
				throw new InvalidOperationException("Parent entity is not found!");

			// Each mapping pairs a tag name with the column alias holding the XML, as set up in
			// RegisterField or ReadEntityChildrenFromXml.
			IDictionary<string, object> values = this.Parent.GetValues();
			List<BXEntity> result = null;
			foreach (KeyValuePair<string, string> mapping in this.Mappings)
			{
				object source;
				if (!values.TryGetValue(mapping.Value, out source))
					continue;
				// The list is made before the null check, so a present but NULL or empty column
				// gives an empty array, while a missing column gives null.
				if (result == null)
					result = new List<BXEntity>();

				// The column comes as a string, or as a StringBuilder when it was buffered by
				// ReadEntityChildrenFromXml.
				string xml = source != null ? source.ToString() : null;
				if (string.IsNullOrEmpty(xml))
					continue;

				XmlReaderSettings settings = new XmlReaderSettings();
				// FOR XML PATH yields one root element per row, so the text is read as a fragment
				// with several top-level elements.
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				using (XmlReader xr = XmlReader.Create(new StringReader(xml), settings))
				{
					xr.MoveToContent();
					while (!xr.EOF)
					{
						if (xr.NodeType != XmlNodeType.Element)
						{
							xr.Read();
							continue;
						}

						E entity = new E();
						// Elements named otherwise are skipped with their whole subtree.
						if (!TryReadEntityFromXml(xr, entity, BXEntity<E, C, S>.Fields))
						{
							xr.Skip();
							continue;
						}

						if (!xr.IsEmptyElement)
						{
							// Child elements are the nested subqueries' XML; each one below this
							// entity's depth is buffered, and text nodes are passed over by Read.
							int depth = xr.Depth;
							xr.Read();
							while (!xr.EOF && xr.Depth > depth)
							{
								if (xr.NodeType == XmlNodeType.Element)
									ReadEntityChildrenFromXml(xr, entity);
								xr.Read();
							}
						}

						entity.IsNew = false;
						entity.TextEncoder = this.Parent.TextEncoder;
						result.Add(entity);
						// Moves past this element (its end tag, or the empty element itself) to
						// the next row.
						xr.Read();
					}
				}
			}

			return result == null ? null : result.ToArray();
		}

		public string GetQueryAlias()
		{
			return _path + _aliasSuffix;
		}
		#region BXJoinedEntityMapper members
		/// <summary>
		/// Adds the field to the query tree: fieldPath is the field's full table path, which must
		/// begin with this mapper's path; each extra component becomes a nested subquery.
		/// </summary>
		public override void RegisterField(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			if (string.IsNullOrEmpty(fieldPath))
				throw new ArgumentException("Is not specified!", "fieldPath");

			// The prefix check is case-sensitive, unlike the path comparisons in
			// BXJoinedEntityMap.
			if (!fieldPath.StartsWith(this._path))
				throw new InvalidOperationException(
					string.Format("JoinedEntityStateXmlMapper '{0}' could not process field with path '{1}'!",
					this._path, fieldPath));

			BXJoinedEntityPath path = BXJoinedEntityPath.Parse(this._path);
			BXJoinedEntityPath myFieldPath = BXJoinedEntityPath.Parse(fieldPath);

			if (myFieldPath.Length == 0)
				throw new InvalidOperationException(
					string.Format("Field path '{0}' is invalid!", fieldPath));

			if (path.Length == 0)
				throw new InvalidOperationException(
					string.Format("JoinedEntityStateXmlMapper path '{0}' is invalid!", this._path));

			BXSchemeBase rootScheme = this.RootScheme;
			if (rootScheme == null)
				throw new InvalidOperationException("Could not find root scheme!");

			// create queries
			if (this._query == null)
			{
				this._query = new BXSelectForXmlQuery(path[path.Length - 1]);
				this._query.RootScheme = rootScheme;
				this._query.Path = this._path;
				this._query.Alias = GetQueryAlias();
				// BXSelectListItemXmlQuery supplies the alias, so Build must not add an "AS" of
				// its own.
				this._query.EnableAliasOutput = false;
				
				// make mapping easier
				this.AddMapping(this._query.TagName, this._query.Alias);

				BXSchemeBase scheme = rootScheme.GetNestedScheme(this._query.Path);
				if (scheme == null)
					throw new InvalidOperationException(string.Format("Could not find scheme for path '{0}'!", this._query.Path));

				// The joined table's own join column is always selected so Build's join conditions
				// can match it.
				BXSchemeFieldBase.BXAssignField relationship = scheme.AssignField.Length != 0 ? scheme.AssignField[0] : null;
				if (relationship == null)
					throw new InvalidOperationException(string.Format("Could not find join info in joined scheme '{0}'!", this._query.Path));
				BXSchemeFieldBase joinField = scheme.GetFieldByName(relationship.JoinField);
				if (joinField == null)
					throw new InvalidOperationException(string.Format("Could not find field '{0}' in joined scheme '{1}'!", relationship.JoinField, this._query.Path));

				if (!this._query.ContainsField(joinField.Key))
					this._query.AddField(joinField);
			}

			// build select node
			BXSelectForXmlQuery lastQuery = this._query;
			// For mapper path "Items" and field path "Items/Product", idx runs once: a subquery
			// tagged "Product" with Path "Items/Product" is found or created under the root query,
			// and the field goes there.
			for (int idx = path.Length; idx < myFieldPath.Length; idx++)
			{
				string pathItem = myFieldPath[idx];
				BXSelectForXmlQuery itemQuery = lastQuery.FindSubQueryByTagName(pathItem);
				if (itemQuery == null)
				{
					itemQuery = new BXSelectForXmlQuery(pathItem);

					itemQuery.Path = myFieldPath.ToString(idx + 1);
					lastQuery.AddSubQuery(itemQuery);

					BXSchemeBase scheme = rootScheme.GetNestedScheme(myFieldPath.ToString(idx + 1));
					if (scheme == null)
						throw new InvalidOperationException(string.Format("Could not find scheme for path '{0}'!", myFieldPath.ToString(idx + 1)));
					BXSchemeFieldBase.BXAssignField relationship = scheme.AssignField.Length != 0 ? scheme.AssignField[0] : null;
					if (relationship == null)
						throw new InvalidOperationException(string.Format("Could not find join info in joined scheme '{0}'!", myFieldPath.ToString(idx + 1)));
					BXSchemeFieldBase joinField = scheme.GetFieldByName(relationship.JoinField);
					if (joinField == null)
						throw new InvalidOperationException(string.Format("Could not find field '{0}' in joined scheme '{1}'!", relationship.JoinField, myFieldPath.ToString(idx + 1)));

					if (!itemQuery.ContainsField(joinField.Key))
						itemQuery.AddField(joinField);
				}

				lastQuery = itemQuery;
			}

			// AddField throws on a duplicate key, so registering the same field twice is a no-op.
			if (!lastQuery.ContainsField(field.Key))
				lastQuery.AddField(field);
		}

		/// <summary>
		/// The same walk as RegisterField without creating anything; false when the prefix or any
		/// subquery is missing.
		/// </summary>
		public override bool IsFieldRegistered(BXSchemeFieldBase field, string fieldPath)
		{
			if (field == null)
				throw new ArgumentNullException("field");
			if (string.IsNullOrEmpty(fieldPath))
				throw new ArgumentException("Is not specified!", "fieldPath");

			if (!fieldPath.StartsWith(this._path))
				return false;

			BXJoinedEntityPath path = BXJoinedEntityPath.Parse(this._path);
			BXJoinedEntityPath myFieldPath = BXJoinedEntityPath.Parse(fieldPath);

			if (myFieldPath.Length == 0)
				throw new InvalidOperationException(
					string.Format("Field path '{0}' is invalid!", fieldPath));

			if (path.Length == 0)
				throw new InvalidOperationException(
					string.Format("JoinedEntityStateXmlMapper path '{0}' is invalid!", this._path));

			BXSchemeBase rootScheme = this.RootScheme;
			if (rootScheme == null)
				throw new InvalidOperationException("Could not find root scheme!");

			BXSelectForXmlQuery lastQuery = this._query;
			for (int idx = path.Length; lastQuery != null && idx < myFieldPath.Length; idx++)
				lastQuery = lastQuery.FindSubQueryByTagName(myFieldPath[idx]);

			return lastQuery != null && lastQuery.ContainsField(field.Key);
		}

		public override void BuildSelectList(BXSelectList list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			if (this._query == null)
				return;

			// Two mappers with the same query alias would produce duplicate column names, so this
			// is an error.
			if (list.Contains(BXSelectListItemXmlQuery.GetAlias(this._query)))
				throw new InvalidOperationException(
					string.Format("Could not add select item '{0}': Alias already is used!",
					BXSelectListItemXmlQuery.GetAlias(this._query)));

			list.Add(new BXSelectListItemXmlQuery(this._query));
		}

		/// <summary>
		/// Adds nothing: the joined rows come from the subquery in the select list.
		/// </summary>
		public override void BuildFromList(IList<BXFrom> list)
		{
		}

		public override object Clone()
		{
			BXJoinedEntityStateXmlMapper mapper =
				new BXJoinedEntityStateXmlMapper(this._path);
			CopyTo(mapper);

			return mapper;
		}
		#endregion
	}

	/// <summary>
	/// One level of a FOR XML query: the fields selected from the scheme at Path, nested child
	/// queries, and the join chain that ties this level to the root table or an enclosing level.
	/// </summary>
	class BXSelectForXmlQuery
	{
		private BXSchemeBase _rootScheme = null;
		private string _path = string.Empty;
		private string _tagName = string.Empty;
		private string _alias = string.Empty;
		private bool _enableAliasOutput = true;
		private Dictionary<string, BXSchemeFieldBase> _fields = null;
		private List<BXSelectForXmlQuery> _subQueries = null;
		private BXSelectForXmlQuery _parent = null;

		private string _tableName = string.Empty;
		private string _tableAlias = string.Empty;

		public BXSelectForXmlQuery(string tagName)
		{
			this.TagName = tagName;
		}

		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}

		public string TagName
		{
			get { return _tagName; }
			set { _tagName = value; }
		}

		public string Alias
		{
			get { return _alias; }
			set { _alias = value; }
		}

		public bool EnableAliasOutput
		{
			get { return _enableAliasOutput; }
			set { _enableAliasOutput = value; }
		}

		public BXSchemeBase RootScheme
		{
			// Only the top query stores the root scheme; nested queries read it through their
			// parent chain.
			get { return _parent == null ? _rootScheme : _parent.RootScheme; }
			set { _rootScheme = value; }
		}

		public BXSchemeBase GetScheme()
		{
			BXSchemeBase rootScheme = this.RootScheme;
			if (rootScheme == null)
				return null;

			if (string.IsNullOrEmpty(this._path))
				return rootScheme;

			return rootScheme.GetNestedScheme(this._path);
		}

		public BXSelectForXmlQuery AddField(BXSchemeFieldBase field)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			if (this._fields == null)
				this._fields = new Dictionary<string,BXSchemeFieldBase>();

			// Duplicates throw, so callers check ContainsField first.
			if (this._fields.ContainsKey(field.Key))
				throw new ArgumentException(string.Format("Field '{0}' already exists!", field.Key));

			this._fields.Add(field.Key, field);
			return this;
		}

		public BXSelectForXmlQuery RemoveField(string fieldKey)
		{
			if (string.IsNullOrEmpty(fieldKey) || this._fields == null || this._fields.Count == 0)
				return this;

			this._fields.Remove(fieldKey);
			return this;
		}

		public bool ContainsField(string fieldKey)
		{
			return this._fields == null ? false : this._fields.ContainsKey(fieldKey);
		}

		public BXSelectForXmlQuery AddSubQuery(BXSelectForXmlQuery subQuery)
		{
			if (subQuery == null)
				throw new ArgumentNullException("subQuery");

			if (this._subQueries == null)
				this._subQueries = new List<BXSelectForXmlQuery>();

			this._subQueries.Add(subQuery);
			subQuery.Parent = this;
			return this;
		}

		/// <summary>
		/// Returns the first child whose tag matches, ignoring case, or null.
		/// </summary>
		public BXSelectForXmlQuery FindSubQueryByTagName(string tagName)
		{
			if (this._subQueries == null || this._subQueries.Count == 0)
				return null;

			int findIdx = this._subQueries.FindIndex(
					delegate(BXSelectForXmlQuery obj)
					{
						return string.Equals(obj.TagName, tagName,
							StringComparison.InvariantCultureIgnoreCase);
					}
				);
			if (findIdx < 0)
				return null;

			return this._subQueries[findIdx];
		}

		public BXSelectForXmlQuery RemoveSubQuery(BXSelectForXmlQuery subQuery)
		{
			if (subQuery == null || this._subQueries == null || this._subQueries.Count == 0)
				return this;

			int findIdx = this._subQueries.IndexOf(subQuery);
			if(findIdx >= 0)
				this._subQueries.RemoveAt(findIdx);

			subQuery.Parent = null;
			return this;
		}

		public BXSelectForXmlQuery Parent
		{
			get { return _parent; }
			private set { _parent = value; }
		}

		/// <summary>
		/// Searches the ancestors only, not this query; an ancestor's TableName is set at the start
		/// of its own Build, before its children are built.
		/// </summary>
		private BXSelectForXmlQuery FindParentByTableName(string tableName)
		{
			if (string.IsNullOrEmpty(tableName))
				return null;

			BXSelectForXmlQuery result = this._parent;
			while(result != null)
			{
				if(string.Equals(result.TableName, tableName, StringComparison.InvariantCultureIgnoreCase))
					break;
				result = result.Parent;
			}

			return result;
		}

		public string TableName
		{
			get { return _tableName; }
			private set { _tableName = value; }
		}

		public string TableAlias
		{
			get { return _tableAlias; }
			private set { _tableAlias = value; }
		}

		/// <summary>
		/// Builds each child and returns the number of non-empty results; the children's SQL is
		/// joined with commas.
		/// </summary>
		private int BuildSubQueries(out string subQueries)
		{
			if (this._subQueries == null || this._subQueries.Count == 0)
			{
				subQueries = string.Empty;
				return 0;
			}

			StringBuilder sb = new StringBuilder();
			int count = 0;
			for (int idx = 0; idx < this._subQueries.Count; idx++)
			{
				string subQuery = this._subQueries[idx].Build();
				if (!string.IsNullOrEmpty(subQuery))
				{
					if (idx > 0)
						sb.Append(", ");

					sb.Append(subQuery);
					count++;
				}
			}
			subQueries = sb.ToString();
			
			return count;
		}

		/// <summary>
		/// Produces the SQL for this level: the selected columns and child subqueries, the FROM
		/// table, the join chain up to the root, and the FOR XML suffix.
		/// </summary>
		public string Build()
		{
			int fieldCount = 0;
			bool usePath = !string.IsNullOrEmpty(this._tagName);
			StringBuilder query = new StringBuilder();

			BXSchemeBase scheme = this.GetScheme();
			if (scheme == null)
				throw new InvalidOperationException(string.Format("Could not find scheme for path '{0}'", this._path));

			// Set before the children are built so their FindParentByTableName can see this
			// level's table.
			this.TableName = scheme.FieldsTable;
			this.TableAlias = scheme.FieldsTableAlias;

			// build select expression
			if (this._fields != null)
			{
				foreach (KeyValuePair<string, BXSchemeFieldBase> f in this._fields)
				{
					BXTableField field = f.Value as BXTableField;
					if (field != null)
					{
						if (query.Length > 0)
							query.Append(", ");

						string name = field.Name;
						// A column named "[Default]" is written as "Default" (characters 1 to 7),
						// since the name is wrapped in brackets again below.
						if (string.Equals(field.Name.ToUpperInvariant(), "[DEFAULT]", StringComparison.Ordinal))
							name = name.Substring(1, 7);

						// In path mode the alias "[@Key]" makes the column an XML attribute, which
						// TryReadEntityFromXml reads back by key.
						query.AppendFormat(
							usePath ? "[{0}].[{1}] AS [@{2}]" : "[{0}].[{1}] AS [{2}]",
							this.TableAlias, name, field.Key
						);
						fieldCount++;
					}
				}
			}

			// build childs
			string subQueries;
			int subQueryCount = this.BuildSubQueries(out subQueries);

			if (subQueryCount > 0)
			{
				if (fieldCount > 0)
					query.Append(", ");

				query.Append(subQueries);
				fieldCount += subQueryCount;
			}

			// build from expression
			if (fieldCount > 0)
				query.Append(" FROM [" + this.TableName + "] " + this.TableAlias);

			// A path-mode query with nothing selected still yields an empty element per row;
			// without path mode it would be invalid.
			if (fieldCount == 0 && !usePath)
				throw new InvalidOperationException("Path mode is required!");

			query.Insert(0, "SELECT ");

			if (fieldCount > 0)
			{
				// build full join
				List<BXSchemeFieldBase.BXAssignField> assignments =
					new List<BXSchemeFieldBase.BXAssignField>(scheme.AssignField);

				BXSchemeFieldBase.BXAssignField prevAssignment = assignments.Count > 0 ? assignments[0] : null;
				BXSchemeFieldBase.BXAssignField previousAssignment = null;
				if (prevAssignment == null)
					throw new InvalidOperationException("Could not find root join!");

				// The join chain climbs from this table: each assignment names the parent-side
				// field, and that field's own first assignment gives the next step.
				BXSchemeFieldBase assignField = prevAssignment.AssignTo;
				if(assignField == null)
					throw new InvalidOperationException("Could not find root assign field!");

				BXSchemeBase rootScheme = this.RootScheme;
				string prevTableAlias = this.TableAlias;
				while (prevAssignment != null && assignField != null)
				{
					if (prevAssignment.JoinType == BXSchemeJoinType.Cross)
						throw new NotSupportedException("Cross joins are not supported!");

					bool suppressJoin = rootScheme != null && string.Equals(rootScheme.FieldsTable, assignField.Table, StringComparison.InvariantCultureIgnoreCase);
					BXSelectForXmlQuery existingParent = this.FindParentByTableName(assignField.Table);
					if (existingParent == null)
					{
						if (!suppressJoin)
							query.AppendFormat(" {0} [{1}] ON [{1}].[{2}] = [{3}].[{4}]",
								BXSchemeFieldBase.BXAssignField.GetJoinType(prevAssignment.JoinType),
								assignField.Table, assignField.Name, prevTableAlias, prevAssignment.JoinField
							);
						else
							query.AppendFormat(" {0} [{1}].[{2}] = [{3}].[{4}]",
								previousAssignment != null ? "AND" : "WHERE",
								rootScheme.FieldsTableAlias, assignField.Name, prevTableAlias, prevAssignment.JoinField
							);
					}
					else
					{
						// An ancestor subquery already reads this table, so it is joined here and
						// then tied to the ancestor's row by the extra AND condition.
						query.AppendFormat(" {0} [{1}] ON [{1}].[{2}] = [{3}].[{4}]",
							BXSchemeFieldBase.BXAssignField.GetJoinType(prevAssignment.JoinType),
							assignField.Table, assignField.Name, prevTableAlias, prevAssignment.JoinField
						);

						if (suppressJoin)
							query.AppendFormat(
								" AND [{0}].[{1}] = [{2}].[{1}]",
								rootScheme.FieldsTableAlias, assignField.Name, rootScheme.FieldsTable
							);
						else if (existingParent != null)
							query.AppendFormat(
								" AND [{0}].[{1}] = [{2}].[{1}]",
								existingParent.TableAlias, assignField.Name, existingParent.TableName
							);
					}

					// Later conditions refer to the table by name, as the join above introduced it
					// without an alias.
					prevTableAlias = assignField.Table;
					previousAssignment = prevAssignment;
					prevAssignment = assignField.AssignTo.Count > 0 ? assignField.AssignTo[0] : null;
					assignField = prevAssignment != null ? prevAssignment.AssignTo : null;
				}
			}

			if(usePath)
				query.Append(" FOR XML PATH ('").Append(this._tagName).Append("')");
			else
				query.Append(" FOR XML AUTO");
			// TYPE and ELEMENTS make a nested result arrive as typed XML, embedded as child
			// elements of the parent row's element.
			if (this._parent != null)
				query.Append(", TYPE, ELEMENTS");

			// Only the top query can add its own column alias; the mapper turns this off because
			// BXSelectListItemXmlQuery supplies the alias.
			if (this._parent == null && !string.IsNullOrEmpty(this._alias) && this._enableAliasOutput)
				query.Insert(0, "(").Append(") AS [").Append(this._alias).Append("]");
			if (this._parent != null)
				return query.Insert(0, "(").Append(")").ToString();

			return query.ToString();
		}
	}

	/// <summary>
	/// Adapts a top-level FOR XML query to a select-list column named by the query's alias.
	/// </summary>
	class BXSelectListItemXmlQuery : IBXSelectListItem
	{
		BXSelectForXmlQuery _query = null;

		public BXSelectListItemXmlQuery(BXSelectForXmlQuery query)
		{
			this.Query = query;
		}

		public BXSelectForXmlQuery Query
		{
			get { return this._query; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				this._query = value;
			}
		}

		public static string GetAlias(BXSelectForXmlQuery query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			return query.Alias;
		}

		#region IBXSelectListItem
		public string Alias
		{
			get { return this._query.Alias; }
		}

		public string Expression
		{
			// Build runs on each read, so the expression reflects the fields registered up to that
			// moment.
			get { return "(" + this._query.Build() + ")"; }
		}
		#endregion
	}
}
