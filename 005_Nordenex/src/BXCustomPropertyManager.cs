using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using System.Data;

namespace Nordenex
{
    internal static class BXCustomPropertyManager
    {
        public static BXCustomPropertyCollection Get(string entityId, int objectId, string[] columns, BXFormFilter filter)
        {
            // The object-id condition is added to the caller's filter, so a passed-in filter is
            // modified in place.
            if (filter == null)
                filter = new BXFormFilter(new BXFormFilterItem("Properties.ValueId", objectId, BXSqlFilterOperators.Equal));
            else
                filter.Add(new BXFormFilterItem("Properties.ValueId", objectId, BXSqlFilterOperators.Equal));

            BXCustomPropertyQuery query = new BXCustomPropertyQuery(entityId, columns, filter, null);
            BXCustomPropertyCollection result = new BXCustomPropertyCollection(entityId, objectId);
            string sql = String.Format("SELECT {0} FROM {1} WHERE {2}", query.Select, query.From, query.Where);
            using (BXSqlCommand cmd = new BXSqlCommand(sql))
            {
                cmd.Parameters.AddRange(query.SqlParameters);
                try
                {
                    // Only the first row is loaded; any query or load error is swallowed and an
                    // empty collection for the object is returned.
                    IDataReader reader = cmd.ExecuteReader();
                    using (reader)
                    {
                        if (reader.Read())
                        {
                            result.Load(reader);
                        }
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Получить объект выборки, в котором можно задать список свойств, которые нужно извлечь из базы, а также условие выборки и порядок сортировки.
        /// </summary>
        /// <param name="filter">Условие выборки.</param>
        /// <param name="order">Порядок сортировки.</param>
        /// <param name="properties">Список свойств.</param>
        /// <returns>Объект запроса к базе.</returns>
        public static BXCustomPropertyQuery GetQuery(string entityId, BXFormFilter filter, BXOrderBy_old order, string[] properties)
        {
            return new BXCustomPropertyQuery(entityId, properties, filter, order);
        }

        /// <summary>
        /// Получить свойства и привязанный к ним один объект из IDataReader.
        /// </summary>
        /// <param name="objectId">Id объекта.</param>
        /// <param name="reader">Чтение из BD.</param>
        /// <returns>Коллекция свойств и объект, привязанный к ним.</returns>
        public static BXCustomPropertyCollection Get(string entityId, int objectId, IDataReader reader)
        {
            // The reader is not advanced here, so the caller must already have positioned it on
            // the row to load.
            BXCustomPropertyCollection result = new BXCustomPropertyCollection(entityId, objectId);
            result.Load(reader);
            return result;
        }

        /// <summary>
        /// Получить все Id всех объектов для указанной сущности.
        /// </summary>
        /// <returns>Массив Id объектов.</returns>
        public static int[] GetObjectIds(string entityId, BXFormFilter filter)
        {
            // The entity id is passed as the parameter name of the exception, so an empty id gives
            // no useful name.
            if (string.IsNullOrEmpty(entityId))
                throw new ArgumentException("Is not defined!", entityId);

            List<int> result = new List<int>();
            // Selects only the ValueId column, which is read as column 0 below; ids come back one
            // per matching row, duplicates included, and errors are not caught.
            BXCustomPropertyQuery query = new BXCustomPropertyQuery(entityId, new string[] { "Properties" + ".ValueId" }, filter, null);
            using (BXSqlCommand cmd = new BXSqlCommand(string.Format("SELECT {0} FROM {1} WHERE {2}", query.Select, query.From, query.Where)))
            {
                cmd.Parameters.AddRange(query.SqlParameters);
                IDataReader reader = cmd.ExecuteReader();
                using (reader)
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetInt32(0));
                    }
                }
            }
            return result.ToArray();
        }
    }
}
