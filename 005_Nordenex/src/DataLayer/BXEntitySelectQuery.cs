/*
 * Builds the SELECT column list for an entity type from fields of its scheme. The field list can
 * be passed through an optional IBXEntitySelectListBuilder. PrepareFilds then drops null entries,
 * falls back to every table field of the scheme when no list was produced, and throws if nothing
 * remains. GetSql writes each field as an aliased column. The output is the SELECT clause alone,
 * with no FROM or WHERE.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

#pragma warning disable 1591

namespace Nordenex.DataLayer
{
    public class BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme>
        where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        /// <summary>
        /// Fields requested explicitly. The list is created on the first AddField and may hold
        /// duplicates, which are then selected twice.
        /// </summary>
        private List<BXSchemeFieldBase> _fields = null;
        private IBXEntitySelectListBuilder _listBuilder = null;

        /// <summary>
        /// Rejects null with ArgumentNullException and returns this for chaining.
        /// </summary>
        public BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme> AddField(BXSchemeFieldBase field)
        {
            if (field == null)
                throw (new ArgumentNullException("field"));
            if (_fields == null)
                _fields = new List<BXSchemeFieldBase>();
            _fields.Add(field);
            return (this);
        }

        /// <summary>
        /// Removes the first equal entry only. A field that is not present, or a list that was
        /// never created, leaves the query unchanged.
        /// </summary>
        public BXEntitySelectQuery<EntityType, EntityCollectionType, EntryScheme> RemoveField(BXSchemeFieldBase field)
        {
            if (field == null)
                throw (new ArgumentNullException("field"));
            int pos = -1;
            if (_fields != null)
                if ((pos = _fields.IndexOf(field)) >= 0)
                    _fields.RemoveAt(pos);
            return (this);
        }

        public IBXEntitySelectListBuilder GetListBuilder()
        {
            return (_listBuilder);
        }

        public void SetListBuilder(IBXEntitySelectListBuilder listBuilder)
        {
            _listBuilder = listBuilder;
        }

        /// <summary>
        /// The scheme comes from the entity's static Fields, not from an instance.
        /// </summary>
        public string GetSql()
        {
            BXScheme<EntryScheme> scheme = BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
            if (scheme == null)
                throw (new InvalidOperationException("Could not find scheme!"));

            ICollection<BXSchemeFieldBase> fieldsCol = null;
            // Without a list builder, fieldsCol stays null and the explicit _fields are not used.
            // PrepareFilds then selects all table fields.
            if (_listBuilder != null)
                fieldsCol = _listBuilder.Build(_fields, scheme);
            fieldsCol = PrepareFilds(fieldsCol);

            StringBuilder sqlBuilder = new StringBuilder();
            // The ", " separator depends on the builder being empty before the first field, which
            // is why "SELECT " is inserted only afterwards. For example, fields Id and Name on
            // alias T with keys ID and NAME give "SELECT [T].[Id] AS [ID], [T].[Name] AS [NAME]".
            foreach (BXSchemeFieldBase fld in fieldsCol)
            {
                if (sqlBuilder.Length > 0)
                    sqlBuilder.Append(", ");
                sqlBuilder.AppendFormat("[{0}].[{1}] AS [{2}]", fld.TableAlias, fld.Name, fld.Key);
            }

            sqlBuilder.Insert(0, "SELECT ");
            return (sqlBuilder.ToString());
        }

        /// <summary>
        /// A non-null source is used as given, minus nulls, even if it lists non-table fields. A
        /// null source means all scheme fields whose IsTableField is true. Either way, an empty
        /// result throws InvalidOperationException.
        /// </summary>
        protected ICollection<BXSchemeFieldBase> PrepareFilds(ICollection<BXSchemeFieldBase> sourceFields)
        {
            List<BXSchemeFieldBase> list = new List<BXSchemeFieldBase>();
            if (sourceFields != null)
            {
                foreach (BXSchemeFieldBase fld in sourceFields)
                    if (fld != null)
                        list.Add(fld);
            }
            else
            {
                BXScheme<EntryScheme> scheme = BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields;
                if (scheme == null)
                    throw (new InvalidOperationException("Could not find scheme!"));
                foreach (KeyValuePair<string, BXSchemeFieldBase> kvp in scheme)
                {
                    BXSchemeFieldBase fld = kvp.Value;
                    if (fld != null && fld.IsTableField)
                        list.Add(fld);
                }
            }
            if (list.Count == 0)
                throw (new InvalidOperationException("There are no fields for select!"));
            return (list);
        }
    }
}

#pragma warning restore 1591
