/*
 * Holds a list of entities that can turn itself into a DataTable and can apply a value or a save
 * to each of its members. The table's column layout comes from the first entity's Values. Each
 * column is typed by the entity's static Fields map when the key is listed there, and as string
 * otherwise. SetValue and both Save overloads hand the call to each entity in list order.
 */
using System.Collections.Generic;
using System.Data;

namespace Nordenex.DataLayer
{
    public abstract class BXEntityCollection<EntityType, EntityCollectionType, EntryScheme> :
        System.Collections.Generic.List<EntityType>, IBXEntityCollection
        where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        public BXEntityCollection()
            : base()
        {
        }

        public BXEntityCollection(IEnumerable<EntityType> list)
            : base(list)
        {
        }

        public virtual DataTable ToDataTable()
        {
            return ToDataTable(null);
        }

        /// <summary>
        /// Paging keeps the rows whose zero-based position i is at least startRowIndex, and it
        /// stops after position startRowIndex + maximumRows - 1. A maximumRows of zero or less
        /// means there is no upper bound. Example: startRowIndex 10 and maximumRows 5 yield the
        /// rows numbered 10 to 14.
        /// </summary>
        public virtual DataTable ToDataTable(BXPagingOptions paging)
        {
            DataTable dt = new DataTable();
            bool fl_addColumns = true;
            int i = -1;
            foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entity in this)
            {
                // Columns are built once, from the first entity only, so every entity is expected
                // to carry the same value keys.
                if (fl_addColumns)
                {
                    // The num column holds the entity's position in the whole collection, not its
                    // position within the page.
                    dt.Columns.Add("num", typeof(int));
                    foreach (KeyValuePair<string, object> kvp in entity.Values)
                        if (BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields.ContainsKey(kvp.Key))
                        {
                            dt.Columns.Add(kvp.Key, BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields[kvp.Key].DataType);
                        }
                        else
                        {
                            dt.Columns.Add(kvp.Key, typeof(string));
                        }

                    fl_addColumns = false;
                }
                // i counts every entity visited, including the ones skipped before startRowIndex.
                i++;
                if (paging == null || paging.startRowIndex <= i)
                {
                    DataRow newRow = dt.NewRow();
                    newRow["num"] = i;
                    foreach (KeyValuePair<string, object> kvp in entity.Values)
                    {
                        newRow[kvp.Key] = kvp.Value;
                    }
                    dt.Rows.Add(newRow);
                }
                if (paging != null && paging.maximumRows > 0 && i == paging.startRowIndex + paging.maximumRows - 1)
                {
                    break;
                }
            }
            // An empty collection yields a DataTable with no columns at all.
            return dt;
        }

        public void SetValue(string columnName, object value)
        {
            foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entity in this)
            {
                entity.SetValue(columnName, value);
            }
        }

        public void Save()
        {
            foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entity in this)
            {
                entity.Save();
            }
        }

        /// <summary>
        /// The same connection and transaction are passed to each entity, so all the saves share
        /// them.
        /// </summary>
        public void Save(BXSqlConnection conn, BXSqlTransaction trans)
        {
            foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entity in this)
            {
                entity.Save(conn, trans);
            }
        }
    }
}
