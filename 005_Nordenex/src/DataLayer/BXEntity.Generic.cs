using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;

using Nordenex;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Services.Js;

namespace Nordenex.DataLayer
{
#pragma warning disable 0660, 0661
	[Serializable()]
	public abstract class BXEntity<EntityType, EntityCollectionType, EntryScheme> : BXEntity
		where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntryScheme : BXScheme<EntryScheme>, new()
	{
		private bool readOnly = false;
		private IBXTextEncoder textEncoder = null;

		/// <summary>
		/// Identifier of the module the entity belongs to.
		/// </summary>
		public abstract string ModuleId
		{
			get;
		}

		/// <summary>
		/// Identifier of the entity inside its module.
		/// </summary>
		public abstract string EntityId
		{
			get;
		}

		#region Entry point scheme

		/// <summary>
		/// A special collection of fields. The elements in the collection are of 
		/// the BXSchemeFieldBase type, where the Key field is the key for a dictionary that
		/// holds the value of a field, and the Expression field describes the filter, or in
		/// case of join, the left side of the expression. 
		/// </summary>
		public static EntryScheme Fields
		{
			// Static fields in a generic class exist once per closed type, so each entity class
			// gets its own scheme and singleton.
			get { return fields; }
		}
		private static EntryScheme fields = new EntryScheme();

		internal static IBXJoinedEntityAdapter CreateJoinStateAdapter(string joinName)
		{
			return new BXJoinedEntityStateAdapter<EntityType, EntityCollectionType, EntryScheme>(joinName);
		}

		#endregion

		#region Entity singleton

		/// <summary>
		/// A singleton of an entity, which doesn't include any values or connection to a particular entry.
		/// This singleton is used only when a static method is used, it's necessary to describe field tables,
		/// primary keys, the entity collection type, and so on. 
		/// </summary>
		protected static EntityType EntitySingleton 
		{ 
			// The singleton carries no row data. Static methods use it only to reach the virtual,
			// scheme-dependent members.
			get { return entitySingleton; } 
		}
		private static EntityType entitySingleton = new EntityType();

		#endregion

		#region ReadOnly

		/// <summary>
		/// Indicates whether an entity is in the read-only mode. Only read operations are allowed in this mode,
		/// attempts to change the data or database in any other way will end with exceptions.
		/// </summary>
		public bool IsReadOnly
		{
			get { return readOnly; }
		}

		/// <summary>
		/// Locks the entity into the read-only mode. The best practice is to make an entity read only each time
		/// you have allocated an entity collection in memory, either through one of the GetList, GetById or Post methods,
		/// or anyway else. This method may come handy if you are going to use an entity collection for reading objects only,
		/// meaning that changing the data through various instances of an entity indivitually is unwanted.
		/// </summary>
		public void SetReadOnly()
		{
			readOnly = true;
		}
		#endregion

		#region TextEncoder

        /// <summary>
        /// Text encoder that can be specified globally. If specified as NULL, then BXTextEncoder.DefaultEncoder is used instead.
        /// </summary>
        public override IBXTextEncoder TextEncoder 
		{
			get
			{
                // A null encoder, for example the null assigned by ExecuteSql when no encoder was
                // passed, is replaced by the default encoder on first read and kept from then on.
                if (textEncoder == null)
                {
                    textEncoder = BXTextEncoder.DefaultEncoder;
                }

                return textEncoder;

			}
            protected internal set
            {
                textEncoder = value;
            }
        }

		#endregion

		#region Initialization

        public BXEntity()
            : this(null)
        {
		}

		protected Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
		protected bool isNew = true;

		/// <param name="textEncoder">Specifies an instance of the text encoder that will be used to encode field values before they are returned. Passing a null reference in this argument will restore the default encoder, that encodes field values for direct output to HTML.</param>
		public BXEntity(IBXTextEncoder textEncoder)
		{
			if(textEncoder == null)
			{
				textEncoder = BXTextEncoder.DefaultEncoder;
			}
			this.textEncoder = textEncoder;
		}

		/// <summary>
		/// Indicates whether this instance of the Entity class contains data for an existing instance in the database.
		/// For example, if an instance of the Entity class previously was initialized from a database, or was created 
		/// by using the "Create" method of this instance, the IsNew property will return false. 
		/// </summary>
		public virtual bool IsNew
		{
			get { return isNew; }
			protected internal set { isNew = value; }
		}
        
        protected bool _isDirty = false; 
        
        /// <summary>
        /// Indicates that the entity has been changed after it was loaded. Forces joined entities to be reloaded instead of being taken from a join. 
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            protected internal set { _isDirty = value; }
        }

        /// <summary>
        /// Provides an access to the internal value dictionary. The field values must
        /// be accessed through instance properties or through the GetValue(...) and SetValue(...) methods.
        /// </summary>
        public Dictionary<string, object> Values
		{
			get { return values; }
		}

        public override IDictionary<string, object> GetValues()
        {
            return values;
        }
		

		/// <summary>
		/// Retrieves a typified value from a dictionary with entity values. To retrieve a non-typified value, please 
		/// use the GetValue(string columnName) method that doesn't require a type specifier.
		/// </summary>
        /// 
        /// <remarks>
        /// This method returns default(T) value for T if this instance hasn't been initialized with a database data or if this
        /// value is NULL.
        /// </remarks>
		public T GetValue<T>(string columnName)
		{
			object value;
			// A missing key, null and DBNull all give default(T). Any other value is cast
			// directly, so a stored type that differs from T throws InvalidCastException.
			if (!values.TryGetValue(columnName, out value) || value == null || value == DBNull.Value)
				return default(T);
			return (T)value;
		}

        /// <summary>
        /// Retrieves a typified value from a dictionary with entity values or returns a default value. 
        /// </summary>
        public T GetValueOrDefault<T>(string columnName, T defaultValue)
        {
            object value;
            if (!values.TryGetValue(columnName, out value) || value == null || value == DBNull.Value)
                return defaultValue;
            return (T)value;
        }

        public T GetValueOfEnumOrDefault<T>(string columnName, T defaultValue, bool isFlags)
        {
            Type type = typeof(T);
            if (!type.IsEnum)
                new System.ArgumentException(string.Format("'{0}' is not a Enum type!", type.Name));

            object value;
            if (!values.TryGetValue(columnName, out value) || value == null)
                return defaultValue;

            try
            {
                // Flags enums skip the IsDefined check, because a combined value such as 1|4 is
                // not itself a defined member. A value that cannot be converted falls back to
                // defaultValue.
                return isFlags || Enum.IsDefined(type, value)
                    ? (T)Enum.ToObject(type, value)
                    : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

		/// <summary>
		/// Retrieves an non-typified value from a dictionary with entity values. To retrieve a typified value, please use the 
		/// GetValue&lt;T&gt;(string columnName) method.
		/// </summary>
        /// 
        /// <remarks>
        /// If this instance hasn't been initialized with a database data, then this method will still try to find
        /// the value in the dictionary by the passed key, and return what it finds, therefore returning null when the key isn't found. 
        /// </remarks>
		public object GetValue(string columnName)
		{
			object value;
			if(!values.TryGetValue(columnName, out value))
				return null;
			return value;
		}

		/// <summary>
		/// Sets the entry value.
		/// </summary>
		protected internal void SetValue(string columnName, object value)
		{
			SetValue(columnName, value, false);
		}

		/// <summary>
		/// Sets the entry value and marks whether the value has changed or not.
		/// </summary>
		protected internal void SetValue(string columnName, object value, bool markAsDirty)
		{
			// Before attempting to write values to the dictionary, check whether it 
			// is going to be necessary at all. If those columns are already equals, then
			// actually there is no need to perform any writes, as the old value will remain.

            //If the value already exists and new value is similar to the old, just exit
            object oldValue;
            // Writing a value equal to the stored one does nothing, so the dirty flag stays
            // unchanged. A null column name is silently ignored.
            if ( (columnName == null) || (values.TryGetValue(columnName, out oldValue) && object.Equals(oldValue, value)) )
				return;

			values[columnName] = value;

			if (markAsDirty)
            {
                // Only entities loaded from the database can become dirty. Changes on a new entity
                // never set IsDirty.
                if (!IsNew && !IsDirty)
                {
                    IsDirty = true;
                }
            }
		}

		/// <summary>
		/// Retrieves a linked typified value from a dictionary with entity values.
		/// </summary>
		protected T GetLinkedValue<T>(string key)
			where T : new()
		{
			if (String.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

			if (!values.ContainsKey(key))
			{
				BXLinkedField linkedField = null;
				// The first scheme entry whose key matches, ignoring case, decides the linked
				// field. An entry that is not a BXLinkedField leaves linkedField null.
				foreach (var fields in Fields) 
				{
					if (fields.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase))
					{
						linkedField = fields.Value as BXLinkedField;
						break; 
					}
				}

				// Linked data is fetched only for stored entities with a linked field. Otherwise
				// an empty value is cached so that later calls do not search again.
				if (linkedField != null & !IsNew)
					values.Add(key, linkedField.GetLinkedList<T>(values, TextEncoder));
				else
					values.Add(key, default(T) != null ? default(T) : new T());
			}

			return (T)values[key];
		}

		protected TLECollection GetLinkedValue<TLEClass, TLECollection, TLEScheme>(string key)
			where TLEClass : BXLinkedEntity<TLEClass, TLECollection, TLEScheme>, new()
			where TLECollection : BXEntityCollection<TLEClass, TLECollection, TLEScheme>, new()
			where TLEScheme : BXScheme<TLEScheme>, new()
		{
			if (String.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

			if (!values.ContainsKey(key))
			{
				BXLinkedField linkedField = null;
				foreach (var fields in Fields)
				{
					if (fields.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase))
					{
						linkedField = fields.Value as BXLinkedField;
						break;
					}
				}

				TLECollection collection;
				// Linked rows are queried only for stored entities. A new entity gets an empty
				// collection, which Create later saves with the main key filled in.
				if (linkedField != null && !IsNew)
				{
					collection = BXLinkedEntity<TLEClass, TLECollection, TLEScheme>.GetList(
						new BXFilter(new BXFilterItem(linkedField.LinkedField, BXSqlFilterOperators.Equal, values[linkedField.MainFieldKey])), null, null, null, textEncoder);

					values.Add(key, collection);
				}
				else
					values.Add(key, new TLECollection());
			}

			return (TLECollection)values[key];
		}

		protected JoinedEntityLinkCollectionType GetLinkedValueCollection<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>(string key, string path)
			where JoinedEntityLinkType : BXLinkedEntity<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>, new()
			where JoinedEntityLinkCollectionType : BXEntityCollection<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>, new()
			where JoinedEntityLinkSchemeType : BXScheme<JoinedEntityLinkSchemeType>, new()
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");

			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined!", "path");

			object currentValue;

			if (values.TryGetValue(key, out currentValue))
			{
				// A cached null is returned as is, so an empty result is not queried again until
				// the key is removed from values.
				if (currentValue == null)
					return default(JoinedEntityLinkCollectionType);

				return currentValue as JoinedEntityLinkCollectionType;	
			}

			var joinedCollection = default(JoinedEntityLinkCollectionType);
			
			// If we're creating an entity or forced to reload, reload should be done
			// explicitly and not via join, because join may restore the exact state of
			// an entity before it's been saved to database, which overrides the user choice.
			
			if (IsNew || IsDirty || false == TryResolveMultipleJoin<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>(path, out joinedCollection))
			{
				// This path is taken for new or dirty entities and when the join cannot be
				// resolved from the loaded data. It issues a separate query keyed on the linked
				// field.
				joinedCollection = GetLinkedValue<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>(path);
			}
			values[key] = joinedCollection;
			return joinedCollection;
		}

		protected bool TryResolveMultipleJoin<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(string path, out JoinedEntityCollectionType result)
				where JoinedEntityType : BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
				where JoinedEntityCollectionType : BXEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
				where JoinedEntitySchemeType : BXScheme<JoinedEntitySchemeType>, new()
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Path is not defined!");

			IBXJoinedEntityAdapter adapter;
			adapter = Fields.CreateJoinStateAdapter(path);
			adapter.Parent = this;


			if (adapter.Execute())
			{
				result = new JoinedEntityCollectionType();
				result.AddRange(adapter.GetResult<JoinedEntityType>());
				return true;
			}
			result = default(JoinedEntityCollectionType);
			return false;
		}

		protected bool TryResolveSingleJoin<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(string path, out JoinedEntityType result)
				where JoinedEntityType : BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
				where JoinedEntityCollectionType : BXEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
				where JoinedEntitySchemeType : BXScheme<JoinedEntitySchemeType>, new()
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined!", "path");

			IBXJoinedEntityAdapter adapter;
			adapter = Fields.CreateJoinStateAdapter(path);

			adapter.Parent = this;

			if (adapter.Execute())
			{
				JoinedEntityType[] entities = adapter.GetResult<JoinedEntityType>();

				// An executed join with no rows still counts as resolved and yields null.
				// GetJoinedEntity then caches that null and does not fall back to GetById.
				result = entities.Length == 0 ? default(JoinedEntityType) : entities[0];
				return true;
			}

			result = default(JoinedEntityType);
			return false;
		}

		/// <param name="key">the key under which the joined entity is stored in the values</param>
		/// <param name="path">the name of scheme join</param>
		/// <param name="criterionKey">the columnName which is linked to joined entity</param>
		protected JoinedEntityType GetJoinedEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(string key, string path, string criterionKey)
			where JoinedEntityType : BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntityCollectionType : BXEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntitySchemeType : BXScheme<JoinedEntitySchemeType>, new()
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", key);

			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Is not defined!", path);

			object currentValue;

			if (values.TryGetValue(key, out currentValue))
			{
				// A key present with a null value means the lookup already ran and found nothing,
				// so no new query is made.
				if (currentValue == null)
					return default(JoinedEntityType);

				return currentValue as JoinedEntityType;
			}
			
			var joinedEntity = default(JoinedEntityType);
			
			// If we're creating an entity or forced to reload, reload should be done
			// explicitly and not via join, because join may restore the exact state of
			// an entity before it's been saved to database, which overrides the user choice.

			if (IsNew || IsDirty || false == TryResolveSingleJoin<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(path, out joinedEntity))
			{
				if (string.IsNullOrEmpty(criterionKey))
					throw new ArgumentException("Is not defined!", criterionKey);

				// Criterion value should be taken not from the GetValue("criterionKey"),
				// but should be calculated somehow if it's impossible to do this with a join.
				// Thus, the code below is just for the fallback.
				object criterion = this.GetValue(criterionKey);

				// A null criterion leaves the joined entity null, and that null is cached under
				// key.
				if (criterion != null)
				{
					joinedEntity = BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>.GetById(criterion, this.TextEncoder);
				}
			}
			values[key] = joinedEntity;

			return joinedEntity;
		}

		protected JoinedEntityCollectionType GetJoinedEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType, JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>(string key, string path, string linkKey)
			where JoinedEntityType : BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntityCollectionType : BXEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntitySchemeType : BXScheme<JoinedEntitySchemeType>, new()
			where JoinedEntityLinkType : BXLinkedEntity<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>, new()
			where JoinedEntityLinkCollectionType : BXEntityCollection<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>, new()
			where JoinedEntityLinkSchemeType : BXScheme<JoinedEntityLinkSchemeType>, new()
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Key is not defined!");

			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Path is not defined!");
			
			object currentValue;

			if (values.TryGetValue(key, out currentValue))
			{
				if (currentValue == null)
					return default(JoinedEntityCollectionType);
				return currentValue as JoinedEntityCollectionType;
			}

			var joinedCollection = default(JoinedEntityCollectionType);
			
			// If we're creating an entity or forced to reload, reload should be done
			// explicitly and not via join, because join may restore the exact state of
			// an entity before it's been saved to database, which overrides the user choice.
			if (IsNew || IsDirty || false == TryResolveMultipleJoin<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(path, out joinedCollection))
			{
				if (string.IsNullOrEmpty(linkKey))
					throw new ArgumentException("Key is not defined!", "linkKey");

				// Only the first segment of the join path names the link collection. For example,
				// "Links/Target" loads the links stored under "Links".
				string tempPath = path.Split('/')[0];

				var links = this.GetLinkedValue<JoinedEntityLinkType, JoinedEntityLinkCollectionType, JoinedEntityLinkSchemeType>(tempPath);

				foreach (var link in links)
				{
					// Each link row is read by its linkKey. Every non-null criterion costs one
					// GetById query, and ids that find no row still add a null entry to the
					// collection.
					object criterion = link.Values[linkKey];

					// Criterion value should be taken not from the GetValue("criterionKey"),
					// but should be calculated somehow if it's impossible to do this with a join.
					// Thus, the code below is just for the fallback.

					if (criterion != null)
					{
						if (joinedCollection == null)
							joinedCollection = new JoinedEntityCollectionType();

						// This lookup passes no encoder, so the joined entities use the default
						// encoder and not this entity's encoder.
						joinedCollection.Add(BXEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>.GetById(criterion));
					}
				}
			}
			values[key] = joinedCollection;
			return joinedCollection;
		}
		
		protected JoinedEntityCollectionType GetJoinedEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(string key, string path)
			where JoinedEntityType : BXLinkedEntity<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntityCollectionType : BXEntityCollection<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>, new()
			where JoinedEntitySchemeType : BXScheme<JoinedEntitySchemeType>, new()
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Key is not defined!");

			if (String.IsNullOrEmpty(path))
				throw new ArgumentException("Path is not defined!");

			object currentValue;

			if (values.TryGetValue(key, out currentValue))
			{
				if (currentValue == null)
					return default(JoinedEntityCollectionType);
				return currentValue as JoinedEntityCollectionType;
			}

			var joinedCollection = default(JoinedEntityCollectionType);

			// If we're creating an entity or forced to reload, reload should be done
			// explicitly and not via join, because join may restore the exact state of
			// an entity before it's been saved to database, which overrides the user choice.
			if (IsNew || IsDirty || false == TryResolveMultipleJoin<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(path, out joinedCollection))
			{
				joinedCollection = GetLinkedValue<JoinedEntityType, JoinedEntityCollectionType, JoinedEntitySchemeType>(path);
			}
			values[key] = joinedCollection;
			return joinedCollection;
		}

		/// <summary>
		/// Returns custom fields. A custom field information is always retrieved from database,
		/// no matter whether this entity is initialized from database data or not.
		/// </summary>
		public virtual BXCustomFieldCollection CustomFields
		{
			get
			{
				// The result is cached after the first successful load. A null result, for example
				// with no key, is retried on every access.
				if(customFields == null)
				{
					string key = CustomFieldsKey;
					if(!string.IsNullOrEmpty(key))
					{
						customFields = BXCustomEntityManager.GetFields(key);
					}
				}
				return customFields;
			}
		}
		private BXCustomFieldCollection customFields = null;

		public virtual BXCustomPropertyCollection CustomValues
		{
			get
			{
				if(customValues == null)
				{
					string key = CustomFieldsKey;
					object entityKey = EntityKey;
					int entityId;
					// Custom values are loaded only when a custom-fields key exists and the entity
					// key parses as an integer. A new entity with no key gets null.
					if (!string.IsNullOrEmpty(key) && entityKey != null && int.TryParse(entityKey.ToString(), out entityId))
					{
						customValues = BXCustomEntityManager.GetProperties(key, entityId);
					}
				}
				return customValues;
			}
		}
		private BXCustomPropertyCollection customValues = null;

		/// <summary>
		/// Returns a key part for retrieval of custom fields through the CustomFields property.
		/// </summary>
		protected virtual string CustomFieldsKey
		{
			get { return null; }
		}

		protected virtual string GetCustomFieldsKeyInternal(string id)
		{
			return null;
		}

		/// <summary>
		/// Returns a key part for retrieval of custom fields through the CustomFields property.
		/// This key part is retrieved from the current entity singleton, independently from whether
		/// this entity is initialized or not. Therefore, it won't return the actual key part depending on
		/// the one which depends upon the current entry, if there is any, and this is particularly true
		/// in the case of person types, sections and other decisive fields.
		/// This method can come handy to retrieve a list of custom fields of an entity before 
		/// that entity has been created actually in the database. Therefore this method
		/// can be called from the "CreateForm" method of any descendant class.
		/// </summary>
		public static string GetCustomFieldsKey()
		{
			// The key is computed on the singleton with no id, so it is the same regardless of any
			// loaded row. This allows custom fields to be listed before an entity exists.
			return EntitySingleton.GetCustomFieldsKeyInternal(null);
		}

		public static string GetCustomFieldsKey(int id)
		{
			return EntitySingleton.GetCustomFieldsKeyInternal(id.ToString());
		}

		public static string GetCustomFieldsKey(string id)
		{
			return EntitySingleton.GetCustomFieldsKeyInternal(id);
		}

		protected virtual object EntityKey
		{
			get
			{ 
				object entityKey = null;

                BXTableField tableField = null;
                foreach (var field in Fields)
                { 
                    tableField = field.Value as BXTableField;
                    // The loop does not stop at the first match, so with several primary-key
                    // fields the last one in scheme order that has a non-null value becomes the
                    // key.
                    if (field.Value.IsTableField && tableField != null && tableField.IsPrimaryKey && values.ContainsKey(field.Key) && values[field.Key] != null)
                    {
                        entityKey = values[field.Key];
                    }
                }
				return entityKey;
			}
		}

		#endregion

		#region GetList

		protected virtual void PrepareSelectForGetList(ref BXSelect select)
		{
			if (select == null)
			{
				select = new BXSelect(BXSelectFieldPreparationMode.Normal);
			}
		}

		/// <summary>
		/// Builds the "FROM" clause section of a SQL query, ready to be appended to the "WHERE" clause in a SQL command text. 
		/// </summary>
		protected virtual string PrepareFromForGetList(string key, BXSchemeBase scheme, BXFilter filter, BXOrderBy orderBy, BXSelect select)
		{
			List<BXFrom> listFrom = new List<BXFrom>();

			// Tables found in the select and order by sections are added only when the key is empty,
			// i.e. for the root query. Tables found in the filter are added for the requested key.

			// searching for tables in select query
			if (string.IsNullOrEmpty(key) && select != null)
			{
				foreach (BXFrom from in select.SelectTables)
				{
					if (!listFrom.Contains(from))
					{
						listFrom.Add(from);
					}
				}
			}
			// searching for tables in filter query
			if (filter != null && filter.FilterTables.ContainsKey(key))
			{
				foreach (BXFrom from in filter.FilterTables[key])
				{
					if (!listFrom.Contains(from))
					{
						listFrom.Add(from);
					}
				}
			}
			// searching for tables in order by query
			if (string.IsNullOrEmpty(key) && orderBy != null)
			{
				foreach (BXFrom from in orderBy.OrderByTables)
				{
					if (!listFrom.Contains(from))
					{
						listFrom.Add(from);
					}
				}
			}
            StringBuilder sbFrom = new StringBuilder();

            // building FROM
            if (listFrom.Count <= 0)
            {
                sbFrom.AppendLine(string.Format(@"FROM {0} {1}", scheme.FieldsTable, scheme.FieldsTableAlias));
            }
            else
            {
                List<string> tableList = new List<string>();

                // For the root query (empty key), the FROM starts at the BXFrom whose source table
                // is the scheme table. For a sub-key it starts at the BXFrom whose target is the
                // scheme table. If neither is found, tableList stays empty and no joins can
                // attach.
                if (string.IsNullOrEmpty(key))
                {
                    foreach (BXFrom from in listFrom)
                    {
                        if (from.TableFrom.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
                        {
                            sbFrom.AppendLine(string.Format(@"FROM {0} {1}", from.TableFrom, from.TableAliasFrom));
                            tableList.Add(string.Format("{0}.{1}", from.TableFrom, from.TableAliasFrom));
                            break;
                        }
                    }
                }
                else
                {
                    foreach (BXFrom from in listFrom)
                    {
                        if (from.TableTo.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
                        {
                            sbFrom.AppendLine(string.Format(@"FROM {0} {1}", from.TableTo, from.TableAliasTo));
                            tableList.Add(string.Format("{0}.{1}", from.TableTo, from.TableAliasTo));
                            break;
                        }
                    }
                }

                // FROM tree is built through the following algorithm:
                // iteration of a list with objects containing concatenation procedures, 
                // iteration interrupted when there's no more items in that list,
                // otherwise it's processed until the finish condition is met.

                bool finish = false;
                // The joins are chained outward from the root table. On each pass, every BXFrom
                // whose source table.alias is already in the tree is appended as a JOIN and its
                // target is added to the tree; the rest wait for the next pass. Example: with A→B
                // and B→C given in the order B→C, A→B, the first pass attaches A→B and the second
                // attaches B→C. A pass that attaches nothing ends the loop, and any BXFrom still
                // waiting is left out of the FROM clause.
                while (!finish)
                {
                    if (listFrom.Count <= 0)
                        break;

                    finish = true;
                    List<BXFrom> tempListFrom = new List<BXFrom>();

                    foreach (BXFrom from in listFrom)
                    {
                        if (tableList.Contains(string.Format("{0}.{1}", from.TableFrom, from.TableAliasFrom)))
                        {
                            finish = false;
                            // The output has the form " {JoinType} {TableTo} {AliasTo} ON
                            // ({AliasFrom}.{FieldFrom} = {AliasTo}.{FieldTo})". Table and field
                            // names are placed into the SQL text directly, so they come from the
                            // scheme and never from user input.
                            sbFrom.AppendLine(string.Format(@" {5} {0} {1} ON ({4}.{2} = {1}.{3})", from.TableTo, from.TableAliasTo, from.FieldFrom, from.FieldTo, from.TableAliasFrom, from.JoinType));
                            tableList.Add(string.Format("{0}.{1}", from.TableTo, from.TableAliasTo));
                        }
                        else
                        {
                            // if certain instance of the BXFrom object wasn't able to attach itself to the
                            // tree, then it is saved in the temporary list that will become a now list 
                            // to iterate, on top of which iteration is processed again and again until 
                            // the master list of all such objects is empty.
                            tempListFrom.Add(from);
                        }
                    }

                    // not more pending items, by now all of them are containing items already included in the tree.
                    listFrom = tempListFrom;
                }
            }

            return sbFrom.ToString();
		}

		/// <summary>
		/// Retrieves all parameters that are to be send to server during execution, 
		/// and returns them in a form of a ready to use array required by the BXSqlCommand class.
		/// </summary>
		protected virtual SqlParameter[] PrepareParametersForGetList(BXFilter filter, BXOrderBy orderBy, BXSelect select)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			if (select != null && select.SelectParameter != null)
			{
				foreach (SqlParameter param in select.SelectParameter)
				{
					parameters.Add(param);
				}
			}
			if (filter != null && filter.FilterParameter != null)
			{
				foreach (SqlParameter param in filter.FilterParameter)
				{
					parameters.Add(param);
				}
			}
			if (orderBy != null && orderBy.OrderByParameter != null)
			{
				foreach (SqlParameter param in orderBy.OrderByParameter)
				{
					parameters.Add(param);
				}
			}
			
			return parameters.ToArray();
		}

		#region Joined entity map

        protected internal override IBXJoinedEntityMap JoinedEntityMap
        {
            get { return _map; }
            set { _map = value; }
        }

        protected IBXJoinedEntityMap _map = null;
		#endregion

		protected virtual EntityCollectionType GetListInternal(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			PrepareSelectForGetList(ref select);

			// Automatic paging is rewritten to Discrete on the caller's own BXQueryParams object,
			// so the caller sees the change afterwards. Because of the rewrite, the Automatic
			// branches in ExecuteSql are reached only when ExecuteSql is called directly.
			if (queryParams != null && queryParams.PagingType == BXPagingType.Automatic)
			{
				queryParams.PagingType = BXPagingType.Discrete;
			}

			// The root scheme must be set before Prepare, so that the filter can resolve its
			// fields and tables against this entity's scheme.
			select.RootScheme = Fields;

			if (filter != null)
			{
				filter.RootScheme = Fields;
			}
			// OrderBy and paging are handed to the filter before Prepare, because the filter may
			// produce the ORDER BY itself. In that case AboutOrderByOutput suppresses the outer
			// ORDER BY below.
			if (filter != null)
			{
				filter.OrderBy = orderBy;
				filter.QueryParams = queryParams;
				filter.Prepare();
			}

			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("SELECT ");
			// TOP is emitted only when there is no filter or paging is Continuous. In both cases
			// rows before the start index are skipped while reading, so TOP must cover start plus
			// count. Example: start 20, count 10 gives TOP 30; rows 1 to 20 are read and dropped,
			// and rows 21 to 30 are kept.
			if (queryParams != null && queryParams.AllowPaging && (filter == null || queryParams.PagingType == BXPagingType.Continuous))
            {
				int limit = queryParams.PagingStartIndex + queryParams.PagingRecordCount;
				if (limit > 0)
					sbSql.Append(string.Format("TOP {0} ", limit));
            }
			sbSql.AppendLine(select.SelectString);
			sbSql.Append(PrepareFromForGetList(string.Empty, Fields, filter, orderBy, select));
			// The empty key holds the WHERE text for the root query. Other keys belong to joined
			// sub-queries.
			if (filter != null && filter.FilterString.ContainsKey(string.Empty))
			{
				sbSql.AppendLine(string.Format(@"WHERE {0}", filter.FilterString[string.Empty]));

				string[] cteExpressions = filter.GetCommonTableExpressions();

				if (cteExpressions.Length > 0)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("WITH");
					for (int i = 0; i < cteExpressions.Length; i++)
					{
						if (i > 0)
							sb.Append(",");
						sb.Append(" " + cteExpressions[i]);
					}

					// The WITH clause is built only after the WHERE text exists, because the
					// filter produces its common table expressions while preparing that text. It
					// is prefixed to the whole query so the CTEs come before SELECT.
					sbSql.Insert(0, sb.ToString() + "\r\n");
				}
			}
			if (filter == null || filter.AboutOrderByOutput == false)
			{
				if (orderBy != null && !string.IsNullOrEmpty(orderBy.OrderByString))
				{
					sbSql.AppendLine(string.Format(@"ORDER BY {0}", orderBy.OrderByString));
				}
			}

			SqlParameter[] parameters = PrepareParametersForGetList(filter, orderBy, select);

			// a SET NOCOUNT ON is inserted in the head of the query to avoid receiving RowsAffected.
			// SET NOCOUNT must be the first statement in a batch.
			sbSql.Insert(0, "SET NOCOUNT ON;\r\n");

			// Without a filter nothing pages the rows in SQL, so Discrete paging is read as
			// Continuous for this query and the caller's setting is put back afterwards.
			bool emulatePaging = queryParams != null && filter == null && queryParams.PagingType == BXPagingType.Discrete;
			if (emulatePaging)
				queryParams.PagingType = BXPagingType.Continuous;

			EntityCollectionType collection = ExecuteSql(sbSql.ToString(), parameters, queryParams, textEncoder);

			if (emulatePaging)
				queryParams.PagingType = BXPagingType.Discrete;

			// Every loaded entity shares the select's joined-entity map, and the join adapters
			// later resolve joined values from it without new queries.
			if (select.JoinedEntityMap != null)
			{
				foreach (EntityType entity in collection)
				{
					entity._map = select.JoinedEntityMap;
				}
			}


			return collection;
		}

        /// <summary>Returns all rows, unsorted.</summary>
        public static EntityCollectionType GetList()
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetListInternal(null, null, null, null, null);
		}

        /// <summary>Specifies a filter that will effect the number of returned rows. </summary>
        public static EntityCollectionType GetList(BXFilter filter)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetListInternal(filter, null, null, null, null);
		}

        /// <summary>Specifies a filter that will effect the number of returned rows. </summary>
        public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetListInternal(filter, orderBy, null, null, null);
		}

        /// <summary>Specifies a filter that will effect the number of returned rows. </summary>
        public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetListInternal(filter, orderBy, select, queryParams, null);
		}

		/// <param name="textEncoder">Specifies an instance of the text encoder that will be used to encode field values before they are returned. Passing a null reference in this argument will restore the default encoder, that encodes field values for direct output to HTML.</param>
		public static EntityCollectionType GetList(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetListInternal(filter, orderBy, select, queryParams, textEncoder);
		}

		protected virtual int CountInternal(BXFilter filter)
		{
			StringBuilder builder = new StringBuilder();
			if(filter != null)
			{
				filter.RootScheme = Fields;
				builder.Append(filter.BuildCountSql());
			}
			else
			{
				builder.AppendLine("SELECT COUNT('x')");
				builder.Append(PrepareFromForGetList(string.Empty, Fields, filter, null, null));
				if (filter != null && filter.FilterString.ContainsKey(string.Empty))
				{
					builder.AppendLine(string.Format(@"WHERE {0}", filter.FilterString[string.Empty]));
					
					string[] cteExpressions = filter.GetCommonTableExpressions();

					if (cteExpressions.Length > 0)
					{
						StringBuilder sb = new StringBuilder();
						sb.Append("WITH");
						for (int i = 0; i < cteExpressions.Length; i++)
						{
							if (i > 0)
								sb.Append(",");
							sb.Append(" " + cteExpressions[i]);
						}
						builder.Insert(0, sb.ToString());
					}
				}
			}

			SqlParameter[] parameters = PrepareParametersForGetList(filter, null, null);

			return ExecuteSqlScalar(builder.ToString(), parameters);
		}

		public static int Count(BXFilter filter)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.CountInternal(filter);
		}

		#endregion

		#region GetById

		protected virtual EntityType GetByIdInternal(object id, IBXTextEncoder textEncoder)
		{
			if (id == null)
				throw new ArgumentNullException("id");

			EntityType result = default(EntityType);

			BXTableField primaryKey = null;

            BXTableField tableField = null;
            foreach (var field in Fields)
            {
                // The first primary-key table field in scheme order is used. An entity with no
                // such field cannot be fetched by id and throws NotSupportedException.
                if (!(field.Value.IsTableField && field.Value is BXTableField))
                    continue;

                tableField = field.Value as BXTableField;
                if (!tableField.IsPrimaryKey)
                    continue;

                primaryKey = tableField;
                break;
            }

			if (primaryKey == null)
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));

			// GetById is an equality filter on the primary key, and the first row returned is
			// used. No match gives null.
			EntityCollectionType collection = GetListInternal(new BXFilter(new BXFilterItem(primaryKey, BXSqlFilterOperators.Equal, id)), null, null, null, textEncoder);

			if (collection.Count > 0)
				result = collection[0];

			return result;
		}

		public static EntityType GetById(object id)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetByIdInternal(id, null);
		}

		/// <param name="textEncoder">Specifies an instance of the text encoder that will be used to encode field values before they are returned. Passing a null reference in this argument will restore the default encoder, that encodes field values for direct output to HTML.</param>
		public static EntityType GetById(object id, IBXTextEncoder textEncoder)
		{
			EntityType tempObject = EntitySingleton;

			return tempObject.GetByIdInternal(id, textEncoder);
		}

		#endregion

		#region Execute SQL

		protected static EntityCollectionType ExecuteSql(string commandText, SqlParameter[] parameters, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			if (string.IsNullOrEmpty(commandText))
				throw new ArgumentNullException("commandText");

			EntityCollectionType collection = new EntityCollectionType();

			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				// Reads join the caller's transaction when one is supplied, so they see that
				// transaction's uncommitted changes.
				if (queryParams != null && queryParams.Transaction != null)
				{
					sqlCommand.InTransaction(queryParams.Transaction);
				}

				sqlCommand.CommandText = commandText;

				if (parameters != null)
				{
					foreach (SqlParameter param in parameters)
					{
						// Each parameter is cloned because a SqlParameter can belong to only one
						// SqlParameterCollection at a time. Cloning lets the same filter, select
						// and order-by parameters be reused by later commands without the "already
						// contained by another collection" error.
						sqlCommand.Parameters.Add((SqlParameter)((ICloneable)param).Clone());
					}
				}

                // Paging over the rows is emulated while reading.
				int readCount = -1;
				using (BXSqlDataReader reader = sqlCommand.ExecuteReader())
				{
					readCount = 0;
					while (reader.Read())
					{
						readCount++;

						// readCount is 1-based, so a row is dropped while readCount is at or below
						// PagingStartIndex. With a start index of 20, rows 1 through 20 are
						// skipped and row 21 is the first one materialized.
						if ((queryParams != null) && queryParams.AllowPaging 
							&& (queryParams.PagingType == BXPagingType.Continuous ||
                            queryParams.PagingType == BXPagingType.Automatic)
                            && readCount <= queryParams.PagingStartIndex )
                        {
                            // Skip this row.
                            continue;
                        }

						EntityType entity = new EntityType();
						// The encoder passed in may be null. The TextEncoder getter later
						// substitutes the default.
						entity.textEncoder = textEncoder;
						entity.InitializeFromReader(reader);
						collection.Add(entity);

						// if PagingRecordCount is 0, we will consider it as "Skip all records"
						if ((queryParams != null) && queryParams.AllowPaging 
							&& (queryParams.PagingType == BXPagingType.Continuous || 
                            queryParams.PagingType == BXPagingType.Automatic)
                            && ((readCount >= queryParams.PagingRecordCount + queryParams.PagingStartIndex  )) )
                        {
                            // No more rows after this one.
							break;
						}
					}
				}
			}
			return collection;
		}

		protected static int ExecuteSqlScalar(string commandText, SqlParameter[] parameters)
		{
			if (string.IsNullOrEmpty(commandText))
				throw new ArgumentNullException("commandText");

			int result = 0;

			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				sqlCommand.CommandText = commandText;

				if (parameters != null)
				{
					foreach (SqlParameter param in parameters)
					{
						sqlCommand.Parameters.Add((SqlParameter)((ICloneable)param).Clone());
					}
				}

				// The scalar is cast straight to int, which matches SQL Server's COUNT. A query
				// returning NULL or a bigint would throw at this cast.
				result = (int)sqlCommand.ExecuteScalar();
			}
			return result;
		}

		protected static void ExecuteSqlNonQuery(string commandText, SqlParameter[] parameters)
		{
			ExecuteSqlNonQuery(commandText, parameters, (BXSqlTransaction)null);
		}

		protected static void ExecuteSqlNonQuery(string commandText, SqlParameter[] parameters, BXSqlTransaction tran)
		{
			if (string.IsNullOrEmpty(commandText))
				throw new ArgumentNullException("commandText");

			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				sqlCommand.InTransaction(tran);
				sqlCommand.CommandText = commandText;

				if (parameters != null)
					sqlCommand.Parameters.AddRange(parameters);

				sqlCommand.ExecuteNonQuery();
			}
		}

		#endregion

		#region ObjectState related methods

		/// <summary>
		/// Initializes an entity with the data read from a database.
		/// </summary>
		protected void InitializeFromReader(BXSqlDataReader reader)
		{
			// Loaded values go through SetValue without marking the entity dirty, and isNew is
			// cleared only after every column is stored. As a result a freshly read entity is
			// never dirty.
			for (int field = 0; field < reader.FieldCount; field++)
				SetValue(reader.GetName(field), reader.IsDBNull(field) ? null : reader[field]);

			isNew = false;
            
            OnInit();
        }

		/// <summary>
		/// Raised each time after an entity has been initialized, for example, from database data.
		/// </summary>
		protected virtual void OnInit()
		{ }

		/// <summary>
		/// Tries to update the values of an entity while verifying a specified key prefix.
		/// </summary>
		public override bool TrySetValues(BXEntity sourceEntity, string sourceKeyPrefix)
		{
            if (sourceEntity == null)
                throw new ArgumentNullException("sourceEntity");

			IDictionary<string, object> sourceValues = sourceEntity.GetValues();

			if (sourceValues == null)
				return false;

			bool checkNameForPrefix = !string.IsNullOrEmpty(sourceKeyPrefix);
			int readedValues = 0;

			// In order to read data as it is meant to be, and because some columns
			// contain primitive unsigned data types, we request data to be 
			// read accordingly to the type that is sent from the form. Most often
			// it will be sent in the original form, however in some cases it's important
			// to leave that facility for controls to send the value as they wish.

			foreach (var fields in Fields)
			{
				BXSchemeFieldBase meta = fields.Value;

				if (meta == null || !meta.IsTableField)
					continue;

				// With a prefix, the source key is prefix, an underscore and the field key. For
				// example, prefix "Form" and key "Name" read "Form_Name". The value is stored
				// under the unprefixed key.
				string key = checkNameForPrefix ? (sourceKeyPrefix + "_" + meta.Key) : meta.Key;

				object value;
				if (sourceValues.TryGetValue(key, out value))
				{
					// The value is written straight into values, so IsDirty is not changed and no
					// equality check is made.
					values[meta.Key] = value;
					readedValues++;
				}
			}

			// The method reports success when at least one table field was found in the source.
			return readedValues > 0;
		}

		private string GetErrorMessage(string errorCode, string key)
		{
			if (String.IsNullOrEmpty(errorCode))
				throw new ArgumentNullException("errorCode");

			// The message key is "{errorCode}.{EntityId}.{key}", looked up in this entity's
			// module. For example, "Validation.ArgumentNull" and field "Name" give
			// "Validation.ArgumentNull.{EntityId}.Name".
			return BXLoc.GetModuleMessage(ModuleId, string.Format("{0}.{1}.{2}", errorCode, EntityId, key));
		}

		/// <summary>
		/// Verifies the integrity of an entity before it is saved into the database.
		/// </summary>
		protected virtual BXModifyStatus VerifyEntry()
		{
			BXModifyStatus result = new BXModifyStatus(BXModifyStatusResult.Success);

			if (IsNew)
			{
                foreach (var field in Fields)
                {
                    if (!(field.Value.IsTableField && field.Value is BXTableField))
                        continue;

                    BXTableField tableField = field.Value as BXTableField;
                    if (tableField.IsPrimaryKey) // Primary
                    {
                        if (tableField.IsIdentity)
                        {
                            // if it's an identity, then it MUST be missing
                            if (values.ContainsKey(field.Key))
                            {
                                result.AddException(BXModifyStatusResult.Error, new ArgumentNullException(field.Key, GetErrorMessage("Validation.ArgumentNull", field.Key)));
                            }
                        }
                        else if (!values.ContainsKey(field.Key) || values[field.Key] == null)
                        {
                            result.AddException(BXModifyStatusResult.Error, new ArgumentNullException(field.Key, GetErrorMessage("Validation.ArgumentNull", field.Key)));
                        }
                    }
                    else if (!tableField.AllowNull)
                    {
                        // A missing or null required field is filled with the scheme default
                        // before it is checked. This writes into values, so the default is also
                        // part of the INSERT.
                        if (!values.ContainsKey(field.Key) || values[field.Key] == null)
                            if (tableField.DefaultValue != null)
                                values[field.Key] = tableField.DefaultValue;

                        if (!values.ContainsKey(field.Key) || values[field.Key] == null)
                            result.AddException(BXModifyStatusResult.Error, new ArgumentNullException(field.Key, GetErrorMessage("Validation.ArgumentNull", field.Key)));
                    }
                }
            }
			else
			{
                foreach (var field in Fields)
                {
                    if (!(field.Value.IsTableField && field.Value is BXTableField))
                        continue;

                    BXTableField tableField = field.Value as BXTableField;
                    if (tableField.IsPrimaryKey && (!values.ContainsKey(field.Key) || values[field.Key] == null))
                    {
                        // primary key is required
                        result.AddException(BXModifyStatusResult.Error, new ArgumentNullException(field.Key, GetErrorMessage("Validation.ArgumentNull", field.Key)));
                    }
                }
            }

			// after that "default" values are known, TEXT fields may be checked
			// for allowed lengths.
            foreach (var field in Fields)
            {
                if (!(field.Value.IsTableField && field.Value is BXTableField))
                    continue;

                BXTableField tableField = field.Value as BXTableField;
                if (values.ContainsKey(field.Key) && values[field.Key] != null)
                {
                    switch (tableField.Type)
                    {
                        case SqlDbType.Text:
                        case SqlDbType.VarChar:
                        case SqlDbType.NChar:
                        case SqlDbType.Char:
                        case SqlDbType.NText:
                        case SqlDbType.NVarChar:
                            // A Length of 0 or less means no limit. The value is cast to string,
                            // so a non-string value in a text column throws here instead of being
                            // reported as a validation error.
                            if ((tableField.Length > 0) && (((string)values[field.Key]).Length > tableField.Length))
                                result.AddException(BXModifyStatusResult.Error,
                                    new ArgumentOutOfRangeException(field.Key, GetErrorMessage("Validation.ArgumentOutOfRange", field.Key)));
                            break;
                    }
                }
            }

			return result;
		}

		/// <param name="commandType">One of the ready commands supplied with a sample module template or created manually. Below list typical commands that are found in sample templates:
		/// Create, Delete, Update
		/// </param>
		protected void SendOnBeforeActionCommand(string commandType, Dictionary<string, object> commandParams)
		{
			if (string.IsNullOrEmpty(commandType))
				throw new ArgumentNullException("commandType");
			
			var errors = new List<string>();

			// The event name has the form "Nordenex.{ModuleId}.{EntityId}.OnBefore{commandType}",
			// for example "...OnBeforeCreate". The On and OnAfter variants differ only in that
			// prefix.
			BXCommand cmd = new BXCommand(String.Format("Nordenex.{0}.{1}.OnBefore{2}", ModuleId, EntityId, commandType));

			cmd.Parameters.Add("Entity", this);
			cmd.Parameters.Add("EntityValues", values);

			if (commandParams != null)
			{
				foreach (KeyValuePair<string, object> item in commandParams)
				{
					cmd.Parameters.Add(item.Key, item.Value);
				}
			}

			cmd.Send();

			foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
			{
				// In the before phase only Cancel results abort the operation. In the On and
				// OnAfter phases only Error results do, and all collected messages are thrown
				// together as one BXEventException.
				if (item.Value.CommandResult == BXCommandResultType.Cancel)
				{
					errors.Add(item.Value.Result.ToString());
				}
			}
			if (errors.Count > 0)
			{
				throw new BXEventException(errors);
			}
		}

		/// <param name="commandType">One of the ready commands supplied with a sample module template or created manually. Below list typical commands that are found in sample templates:
		/// Create, Delete, Update
		/// </param>
		protected void SendOnActionCommand(string commandType, Dictionary<string, object> commandParams)
		{
			if (string.IsNullOrEmpty(commandType))
				throw new ArgumentNullException("commandType");
			
			var errors = new List<string>();

			BXCommand cmd = new BXCommand(String.Format("Nordenex.{0}.{1}.On{2}", ModuleId, EntityId, commandType));

			cmd.Parameters.Add("Entity", this);
			// OnBefore handlers receive the live values dictionary and can change what gets
			// verified and saved. The On and OnAfter handlers receive a copy, so anything they
			// change there never reaches the entity.
			cmd.Parameters.Add("EntityValues", new Dictionary<string, object>(values));

			if (commandParams != null)
			{
				foreach (KeyValuePair<string, object> item in commandParams)
				{
					cmd.Parameters.Add(item.Key, item.Value);
				}
			}

			cmd.Send();

			foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
			{
				if (item.Value.CommandResult == BXCommandResultType.Error)
				{
					// A missing result text is replaced with a generic message, so every Error
					// result adds an entry.
					errors.Add(item.Value.Result == null ? "BXEntity." + commandType + ": Unspecified error." : item.Value.Result.ToString());
				}
			}
			if (errors.Count > 0)
			{
				throw new BXEventException(errors);
			}
		}

		/// <param name="commandType">One of the ready commands supplied with a sample module template or created manually. Below list typical commands that are found in sample templates:
		/// Create, Delete, Update
		/// </param>
		protected void SendOnAfterActionCommand(string commandType, Dictionary<string, object> commandParams)
		{
			if (string.IsNullOrEmpty(commandType))
				throw new ArgumentNullException("commandType");
			
			var errors = new List<string>();

			BXCommand cmd = new BXCommand(String.Format("Nordenex.{0}.{1}.OnAfter{2}", ModuleId, EntityId, commandType));

			cmd.Parameters.Add("Entity", this);
			cmd.Parameters.Add("EntityValues", new Dictionary<string, object>(values));

			if (commandParams != null)
			{
				foreach (KeyValuePair<string, object> item in commandParams)
				{
					cmd.Parameters.Add(item.Key, item.Value);
				}
			}

			cmd.Send();

			foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
			{
				if (item.Value.CommandResult == BXCommandResultType.Error)
				{
					errors.Add(item.Value.Result.ToString());
				}
			}
			if (errors.Count > 0)
			{
				throw new BXEventException(errors);
			}
		}

		/// <summary>
		/// Saves this instance of an entity into the database. If this entity is new (i.e. not initialized from database,
		/// or has been previously created in it using the same instance of the Entity class with the Create method), then the 
		/// method will create a new row in a database. Otherwise, the method will update the current row for this entity.
		/// </summary>
		public override void Save()
		{
			// The choice between insert and update follows IsNew only, and IsNew becomes false
			// after a load or a successful insert.
			if (IsNew)
				Create();
			else
				Update();
		}

		/// <summary>
		/// Saves this instance of an entity into the database. If this entity is new (i.e. not initialized from database, or
		/// has not been previously created in it using the same instance of the Entity class with the Create method), then the method will 
		/// create a new row in a database. Otherwise, the method will update the current row for this entity. This method allows you to 
		/// specify the database connection to use and the current transaction explicitly.
		/// </summary>
		/// <param name="conn">A database connection to use.</param>
		/// <param name="trans">A transaction to use.</param>
		public override void Save(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (IsNew)
				Create(conn, trans);
			else
				Update(conn, trans);
		}

		/// <summary>
		/// Inserts new entity to the database.
		/// </summary>
		public override void Create()
		{
			Create(null, null);
		}

		/// <summary>
		/// Inserts new entity to the database, by using the specified connection and transaction.
		/// </summary>
		/// <param name="conn">A database connection to use.</param>
		/// <param name="trans">A transaction to use.</param>
		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// A connection and a transaction must be supplied together or not at all, because the
			// command needs both from the same source.
			if ((conn == null && trans != null) || (conn != null && trans == null))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

			if (readOnly)
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));

			// IsNew is forced to true, so VerifyEntry applies the insert rules even when this
			// instance was loaded earlier. An explicit Create therefore always tries to insert a
			// new row.
			isNew = true;

			SendOnBeforeActionCommand("Create", null);

			BXModifyStatus modifyStatus = VerifyEntry();
			modifyStatus.TryThrowException();

			SendOnActionCommand("Create", null);

			StringBuilder sqlCommandFieldNames = new StringBuilder();
			StringBuilder sqlCommandFieldValues = new StringBuilder();
			var sqlCommandFieldNameParameters = new List<SqlParameter>();

			BXTableField primaryKeyField = null;
			string primaryKeyName = null;

			BXTableField tableFields = null;
			foreach (var fields in Fields)
			{
				if (!(fields.Value.IsTableField && fields.Value is BXTableField))
					continue;
				
				tableFields = fields.Value as BXTableField;
				if (tableFields.IsPrimaryKey)
				{
					primaryKeyName = fields.Key;
					primaryKeyField = tableFields;
				}

				if (!values.ContainsKey(fields.Key))
					continue;

				if (sqlCommandFieldNames.Length > 0)
				{
					sqlCommandFieldNames.Append(", ");
					sqlCommandFieldValues.Append(", ");
				}

				sqlCommandFieldNames.Append(tableFields.Name);
				sqlCommandFieldValues.Append("@" + tableFields.ParameterName);

				SqlParameter sqlParam = new SqlParameter(string.Format("@{0}", tableFields.ParameterName), (object)tableFields.Type);
				if (values[fields.Key] == null)
				{
					sqlParam.IsNullable = true;
					sqlParam.Value = DBNull.Value;
				}
				else
				{
					sqlParam.Value = values[fields.Key];
				}
				sqlCommandFieldNameParameters.Add(sqlParam);
			}

			if (primaryKeyField == null)
			{
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));
			}

			// localTransaction records whether this method opened the connection. Only in that
			// case does it commit, roll back and close. A caller-supplied connection and
			// transaction are left open and uncommitted for the caller to finish.
			bool localTransaction = false;
			try
			{
				if (conn == null)
				{
					localTransaction = true;
					conn = new BXSqlConnection();
					conn.Open();
					trans = conn.BeginTransaction();
				}

				BXSqlCommand sqlCommand = conn.CreateCommand();
				sqlCommand.Connection = conn;
				sqlCommand.Transaction = trans;
				sqlCommand.CommandType = CommandType.Text;
				// Only fields present in values are inserted. Missing columns get their database
				// defaults, and null entries are sent as DBNull.
				sqlCommand.CommandText = string.Format(@"INSERT INTO {0}({1}) VALUES({2})", Fields.FieldsTable, sqlCommandFieldNames, sqlCommandFieldValues);
				sqlCommand.Parameters.AddRange(sqlCommandFieldNameParameters.ToArray());
				sqlCommand.ExecuteNonQuery();

				if (primaryKeyField.IsIdentity)
				{
					decimal var_id = 0;

					BXSqlCommand sqlCommandIdentity = conn.CreateCommand();
					sqlCommandIdentity.Connection = conn;
					sqlCommandIdentity.Transaction = trans;
					sqlCommandIdentity.CommandType = CommandType.Text;
                    sqlCommandIdentity.CommandText = "SELECT @@IDENTITY";

					using (BXSqlDataReader readerIdentity = sqlCommandIdentity.ExecuteReader())
					{
						if (readerIdentity.Read())
						{
							var_id = readerIdentity.GetDecimal(0);
						}
					}
					// A non-positive identity is treated as a failed insert, and the throw rolls
					// back a local transaction.
					if (Convert.ToInt64(var_id) <= 0)
					{
						throw new Exception(GetErrorMessage("Error.Creation", "ID"));
					}
					
					// SELECT @@IDENTITY is read as a decimal and converted to the key's CLR type,
					// for example 42m becomes 42 for an int key. It is stored with SetValue
					// without marking the entity dirty.
					SetValue(primaryKeyName, Convert.ChangeType(var_id, primaryKeyField.DataType));
				}

				// IsNew is cleared inside the transaction, before the linked saves and the commit.
				// If a later step throws and rolls back, the instance keeps IsNew false and holds
				// the key of a row that no longer exists.
				isNew = false;

				BXLinkedField linkedField = null;
				IBXEntityCollection linkedCollection = null;
				foreach (var fields in Fields)
				{
					if (!(fields.Value is BXLinkedField))
						continue;

					linkedField = fields.Value as BXLinkedField;
					// Linked collections are saved only after the insert and the identity
					// read-back. This is because their link column is filled from MainFieldKey,
					// which for an identity key is known only at this point.
					if (values.ContainsKey(fields.Key) && values[fields.Key] != null && values.ContainsKey(linkedField.MainFieldKey) && values[linkedField.MainFieldKey] != null)
					{
						linkedCollection = (IBXEntityCollection)values[fields.Key];
						linkedCollection.SetValue(linkedField.LinkedField.Name, values[linkedField.MainFieldKey]);
						linkedCollection.Save(conn, trans);
					}
				}

				CreateAdditionalEntities(conn, trans);

				if (localTransaction)
					trans.Commit();
			}
			catch
			{
				// A failure during rollback is swallowed so that the bare throw rethrows the
				// original exception and not the rollback error.
				try
				{
					if (localTransaction)
						trans.Rollback();
				}
				catch
				{ }	// sink this error

				// rethrow original
				throw;
			}
			finally
			{
				if (localTransaction && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}

			// The After events and the success hook run only once the transaction has been
			// committed and the connection closed. An exception thrown from them no longer undoes
			// the saved row.
			SendOnAfterActionCommand("Create", null);
			CreateAfterSuccess();
		}

		/// <summary>
		/// Creates additional entities that represent a relation to the created one.
		/// </summary>
		protected virtual void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Nothing in the default implementation.
		}

		/// <summary>
		/// Processes additional actions after an entity has been created successfully.
		/// </summary>
		protected virtual void CreateAfterSuccess()
		{
			// Nothing in the default implementation.
		}
		
		/// <summary>
		/// Updates an entity.
		/// </summary>
		public override void Update()
		{
			Update(null, null);
		}

		/// <summary>
		/// Updates an entity, by using the specified connection and transaction.
		/// </summary>
		/// <param name="conn">A database connection to use.</param>
		/// <param name="trans">A transaction to use.</param>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if ((conn == null && trans != null) || (conn != null && trans == null))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

			if (readOnly)
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));

			isNew = false;

			Dictionary<string, object> commandParams = new Dictionary<string, object>();
			// The same commandParams dictionary is reused for all three events. Its entries are
			// copied into each command when that command is built, so OnBefore sees it empty. On
			// receives it after the loop below has added the primary key, and so does OnAfter.
			SendOnBeforeActionCommand("Update", commandParams);

			BXModifyStatus modifyStatus = VerifyEntry();
			modifyStatus.TryThrowException();

			SendOnActionCommand("Update", commandParams);

			StringBuilder sqlCommandFieldNames = new StringBuilder();

			var sqlCommandFieldNameParameters = new List<SqlParameter>();

			BXTableField primaryKey = null;
			string primaryKeyName = null;

			BXTableField tableField = null;
			foreach (var fields in Fields)
			{
				if (!(fields.Value.IsTableField && fields.Value is BXTableField))
					continue;
				
				tableField = fields.Value as BXTableField;
                    
				if (tableField.IsPrimaryKey)
				{
					primaryKeyName = fields.Key;
					primaryKey = tableField;
				}

				if (!values.ContainsKey(fields.Key))
					continue;

				if (!tableField.IsPrimaryKey)
				{
					if (sqlCommandFieldNames.Length > 0)
					{
						sqlCommandFieldNames.Append(", ");
					}

					// The primary key is excluded from SET and used only in WHERE. It still gets a
					// parameter below, because the WHERE clause refers to @{ParameterName}.
					// Example: "UPDATE T SET Name = @Name WHERE ID = @ID".
					sqlCommandFieldNames.Append(string.Format("{0} = @{1}", tableField.Name, tableField.ParameterName));
				}

				SqlParameter sqlParam = new SqlParameter(string.Format("@{0}", tableField.ParameterName), (object)tableField.Type);
				if (values[fields.Key] == null)
				{
					sqlParam.IsNullable = true;
					sqlParam.Value = DBNull.Value;
				}
				else
				{
					sqlParam.Value = values[fields.Key];

					// The key is passed to the event handlers only when it has a value. A null
					// primary key still becomes a DBNull parameter but is not added to
					// commandParams.
					if (tableField.IsPrimaryKey && !string.IsNullOrEmpty(primaryKeyName))
						commandParams.Add(primaryKeyName, values[fields.Key]);
				}
				sqlCommandFieldNameParameters.Add(sqlParam);
			}

			if (primaryKey == null)
			{
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));
			}

			bool localTransaction = false;

			try
			{
				if (conn == null)
				{
					localTransaction = true;
					conn = new BXSqlConnection();
					conn.Open();
					trans = conn.BeginTransaction();
				}

				BXSqlCommand sqlCommand = conn.CreateCommand();
				sqlCommand.Connection = conn;
				sqlCommand.Transaction = trans;
				sqlCommand.CommandType = CommandType.Text;
				
				sqlCommand.CommandText = string.Format(@"UPDATE {0} SET {1} WHERE {2} = @{3}",
					Fields.FieldsTable, sqlCommandFieldNames.ToString(), primaryKey.Name, primaryKey.ParameterName);

				sqlCommand.Parameters.AddRange(sqlCommandFieldNameParameters.ToArray());
				sqlCommand.ExecuteNonQuery();

				BXLinkedField linkedField = null;
				IBXEntityCollection linkedCollection = null;
				foreach (var fields in Fields)
				{
					if (!(fields.Value is BXLinkedField))
						continue;

					linkedField = fields.Value as BXLinkedField;
					if (values.ContainsKey(fields.Key) && values[fields.Key] != null && values.ContainsKey(linkedField.MainFieldKey) && values[linkedField.MainFieldKey] != null)
					{
						// On update, the existing linked rows are deleted first and then the whole
						// collection in memory is saved again. The stored links end up exactly
						// matching the cached collection, so a partially loaded collection would
						// drop the rows it does not hold.
						linkedField.DeleteEntities(values, conn, trans);

						linkedCollection = (IBXEntityCollection)values[fields.Key];
						linkedCollection.SetValue(linkedField.LinkedField.Name, values[linkedField.MainFieldKey]);
						linkedCollection.Save(conn, trans);
					}
				}

				UpdateAdditionalEntities(conn, trans);

				if (localTransaction)
					trans.Commit();
			}
			catch
			{
				try
				{
					if (localTransaction)
						trans.Rollback();
				}
				catch
				{ }	// sink this error

				// rethrow original
				throw;
			}
			finally
			{
				if (localTransaction && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}

			SendOnAfterActionCommand("Update", commandParams);
			UpdateAfterSuccess();
		}

		/// <summary>
		/// Updates additional entities that represent a relation.
		/// </summary>
		protected virtual void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Nothing in the default implementation.
		}

		/// <summary>
		/// Processes additional actions after an entity has been updated successfully.
		/// </summary>
		protected virtual void UpdateAfterSuccess()
		{
			// Nothing in the default implementation.
		}

		/// <summary>
		/// Deletes a collection of entities by the given filter content.
		/// </summary>
		protected virtual void DeleteInternal(BXFilter filter)
		{
			DeleteInternal(filter, null, null);
		}

		/// <summary>
		/// Deletes a collection of entities by the given filter content, by using the specified connection and transaction.
		/// </summary>
		/// <param name="con">A database connection to use.</param>
		/// <param name="tran">A transaction to use.</param>
		protected virtual void DeleteInternal(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran)
		{
			BXQueryParams queryParams = null;
			if (tran != null)
			{
				queryParams = new BXQueryParams();
				queryParams.Transaction = tran;
			}

			// The transaction is passed through queryParams, so the lookup runs inside it and sees
			// rows changed earlier in that transaction. Each matching entity then goes through its
			// own Delete, so the events and linked-row cleanup run once per row.
			EntityCollectionType entities = GetList(filter, null, null, queryParams);
			foreach (EntityType entity in entities)
			{
				entity.Delete(con, tran);
			}
		}

		/// <summary>
		/// Deletes a collection of entities by the given filter content.
		/// </summary>
		public static void Delete(BXFilter filter)
		{
			EntityType tempObject = EntitySingleton;

			tempObject.DeleteInternal(filter);
		}

		/// <summary>
		/// Deletes a collection of entities by the given filter content, by using the specified connection and transaction.
		/// </summary>
		/// <param name="con">A database connection to use.</param>
		/// <param name="tran">A transaction to use.</param>
		public static void Delete(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran)
		{
			EntityType tempObject = EntitySingleton;

			tempObject.DeleteInternal(filter, con, tran);
		}

		/// <summary>
		/// Deletes an entity by the specified identifier.
		/// </summary>
		protected virtual void DeleteInternal(object id)
		{
			if (id == null)
				throw new ArgumentNullException("id");

			// GetByIdInternal is called with no encoder, so the loaded entity falls back to the
			// default encoder. A missing row is ignored.
			EntityType entity = GetByIdInternal(id, null);
			if (entity != null)
			{
				entity.Delete();
			}
		}

		/// <summary>
		/// Deletes an entity by the specified identifier.
		/// </summary>
		public static void Delete(object id)
		{
			EntityType tempObject = EntitySingleton;

			tempObject.DeleteInternal(id);
		}

		/// <summary>
		/// Deletes an entity.
		/// </summary>
		public override void Delete()
		{
			Delete(null, null);
		}

		/// <summary>
		/// Deletes an entity, by using the specified connection and transaction.
		/// </summary>
		/// <param name="conn">A database connection to use.</param>
		/// <param name="trans">A transaction to use.</param>
		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if ((conn == null && trans != null) || (conn != null && trans == null))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

			if (readOnly)
				throw new ReadOnlyException(BXLoc.GetModuleMessage("main", "Entity.Exception.ThisObjectIsReadOnly"));

			// Delete sets IsNew false before any check, so the instance no longer counts as new
			// even if the delete then fails or is cancelled.
			isNew = false;

			BXTableField primaryKeyField = null;
			string primaryKeyName = null;

			var sqlKeyNameParams = new List<SqlParameter>();
			Dictionary<string, object> commandParams = new Dictionary<string, object>();

			BXTableField tableFields = null;
			foreach (var fields in Fields)
			{
			    if (!(fields.Value.IsTableField && fields.Value is BXTableField)) 
			        continue;

			    tableFields = fields.Value as BXTableField;
			    if (!tableFields.IsPrimaryKey)
			        continue;

			    primaryKeyName = fields.Key;
			    primaryKeyField = tableFields;

			    if (values.ContainsKey(fields.Key))
			    {
			        SqlParameter sqlParam = new SqlParameter(string.Format("@{0}", tableFields.ParameterName), (object)tableFields.Type);

			        if (values[fields.Key] == null)
			        {
			            sqlParam.IsNullable = true;
			            sqlParam.Value = DBNull.Value;
			        }
			        else
			        {
			            sqlParam.Value = values[fields.Key];
			        }

			        sqlKeyNameParams.Add(sqlParam);
			        commandParams.Add(primaryKeyName, values[fields.Key]);
			    }
			}
			
			if (primaryKeyField == null)
			{
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Entity.Exception.CouldNotFindPrimaryKey"));
			}

			// There must be a key value to delete by. A key field in the scheme is not enough if
			// the value was never loaded or set.
			if (sqlKeyNameParams.Count <= 0)
			{
				throw new ArgumentNullException("ID");
			}

			// Delete runs no VerifyEntry. The Before and On events are sent before any connection
			// is opened, so a Cancel or Error stops the delete without touching the database.
			SendOnBeforeActionCommand("Delete", commandParams);
			SendOnActionCommand("Delete", commandParams);

			bool localTransaction = false;

			try
			{
				if (conn == null)
				{
					localTransaction = true;
					conn = new BXSqlConnection();
					conn.Open();
					trans = conn.BeginTransaction();
				}

				// Dependent rows are removed before the main row, inside the same transaction, so
				// that foreign keys pointing at it are gone when the DELETE runs.
				DeleteAdditionalEntities(conn, trans);

                BXLinkedField linkedField = null;
                foreach (var fields in Fields)
                {
                    if (!(fields.Value is BXLinkedField))
                        continue;

                    linkedField = fields.Value as BXLinkedField;
                    // Linked rows are removed whenever the main key has a value, even if the link
                    // collection itself was never loaded.
                    if (values.ContainsKey(linkedField.MainFieldKey) && values[linkedField.MainFieldKey] != null)
                    {
                        linkedField.DeleteEntities(values, conn, trans);
                    }
                }

				BXSqlCommand sqlCommand = conn.CreateCommand();
				sqlCommand.Connection = conn;
				sqlCommand.Transaction = trans;
				sqlCommand.CommandType = CommandType.Text;

				// The delete is limited to the single primary-key value collected above.
				sqlCommand.CommandText = string.Format(@"DELETE FROM {0} WHERE {1} = @{2}",
					Fields.FieldsTable, primaryKeyField.Name, primaryKeyField.ParameterName);

				sqlCommand.Parameters.AddRange(sqlKeyNameParams.ToArray());
				sqlCommand.ExecuteNonQuery();

				if (localTransaction)
					trans.Commit();
			}
			catch
			{
				try
				{
					if (localTransaction)
						trans.Rollback();
				}
				catch
				{ }	// sink this error

				// rethrow initial exception
				throw;
			}
			finally
			{
				if (localTransaction && conn != null)
				{
					conn.Close();
					conn = null;
				}
			}

			SendOnAfterActionCommand("Delete", commandParams);
			DeleteAfterSuccess();
		}

		/// <summary>
		/// Deletes additional entities that represent a relation.
		/// </summary>
		protected virtual void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Nothing in the default implementation.
		}

		/// <summary>
		/// Processes additional actions after an entity has been deleted successfully.
		/// </summary>
		protected virtual void DeleteAfterSuccess()
		{
			// Nothing in the default implementation.
		}

		#endregion
	}
}
