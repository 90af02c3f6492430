using System;
using System.Collections.Generic;
using System.Text;

using Nordenex.DataLayer;

namespace Nordenex.Search
{
    /// <summary>
    /// Представляет порядок сортировки выходных данных поиска по тегам.
    /// Порядок сортировки задаётся путём добавления элементов в коллекцию.
    /// </summary>
    public sealed class BXContentTagOrderBy : List<KeyValuePair<BXContentTagField, BXOrderByDirection>>
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса BXContentTagOrderBy.
        /// </summary>
        public BXContentTagOrderBy() { }

        /// <summary>
        /// Инициализирует экземпляр класса BXContentTagOrderBy на основе строки сортировки.
        /// </summary>
        /// <param name="expression">Строка сортировки</param>
        public BXContentTagOrderBy(string expression)
            : this()
        {
            // Field names are matched case-insensitively; any name outside the five known ones is
            // skipped silently rather than raising an error, so an unrecognised expression yields
            // an empty ordering.
            BXFormOrderBy orderBy = BXDatabaseHelper.ConvertOrderBy(expression);
            foreach (var kv in orderBy)
            {
                BXContentTagField field;
                switch (kv.Key.ToLowerInvariant())
                {
                    case "id": field = BXContentTagField.Id; break;
                    case "name": field = BXContentTagField.Name; break;
                    case "status": field = BXContentTagField.Status; break;
                    case "tagcount": field = BXContentTagField.TagCount; break;
                    case "lastupdate": field = BXContentTagField.LastUpdate; break;
                    default: continue;
                }
                // Only an exact "DESC" (any case) gives descending order; a missing, empty or
                // unexpected direction falls back to ascending.
                this.Add(field, String.Equals(kv.Value, "DESC", StringComparison.OrdinalIgnoreCase) ? BXOrderByDirection.Descending : BXOrderByDirection.Ascending);
            }
        }

        /// <summary>
        /// Инициализирует экземпляр класса BXContentTagOrderBy на основе заранее определённной последовательности значений.
        /// </summary>
        /// <param name="values">Начальная последовательность элементов сортировки.</param>
        public BXContentTagOrderBy(IEnumerable<KeyValuePair<BXContentTagField, BXOrderByDirection>> values) : base(values) { }

        /// <summary>
        /// Инициализирует экземпляр класса BXContentTagOrderBy на основе заранее определённного списка параметров.
        /// </summary>
        /// <param name="values">Начальный список элементов сортировки.</param>
        public BXContentTagOrderBy(params KeyValuePair<BXContentTagField, BXOrderByDirection>[] values) : this((IEnumerable<KeyValuePair<BXContentTagField, BXOrderByDirection>>)values) { }

        /// <summary>
        /// Инициализирует новый экземпляр класса BXContentTagOrderBy на основе имени поля и направления сортировки.
        /// </summary>
        /// <param name="field">Поле для сортировки</param>
        /// <param name="direction">Направление сортировки.</param>
        public BXContentTagOrderBy(BXContentTagField field, BXOrderByDirection direction) : this() { this.Add(field, direction); }

        /// <summary>
        /// Добавляет элемент сортировки.
        /// </summary>
        /// <param name="field">Поле для сортировки.</param>
        /// <param name="direction">Направление сортировки.</param>
        public void Add(BXContentTagField field, BXOrderByDirection direction)
        {
            this.Add(new KeyValuePair<BXContentTagField, BXOrderByDirection>(field, direction));
        }

        /// <summary>
        /// Appends nothing when the collection is empty, so the caller must not emit its own ORDER
        /// BY keyword around this call.
        /// </summary>
        internal void BuildSql(StringBuilder sql)
        {
            if (this.Count == 0) return;

            // ORDER BY {expressions}
            sql.Append("ORDER BY ");

            for (int i = 0; i < Count; i++)
            {
                if (i > 0) sql.Append(", ");

                // {column}
                switch (this[i].Key)
                {
                    case BXContentTagField.Id: sql.Append("tt.id"); break;
                    // Sorting by name uses the lowered column, so ordering is case-insensitive and
                    // relies on the query aliasing the tag table as tt.
                    case BXContentTagField.Name: sql.Append("tt.nameLower"); break;
                    case BXContentTagField.Status: sql.Append("tt.status"); break;
                    // These two columns are referenced without the tt alias, so the enclosing
                    // query must project them under exactly these names.
                    case BXContentTagField.TagCount: sql.Append("[tagCount]"); break;
                    case BXContentTagField.LastUpdate: sql.Append("[lastUpdate]"); break;
                }

                // {DIRECTION}
                sql.AppendLine(this[i].Value == BXOrderByDirection.Descending ? " DESC" : " ASC");
            }
        }
    }
}
