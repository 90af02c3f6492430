/*
 * Negates another filter item: its SQL condition text is wrapped in NOT, while its joined tables,
 * SQL parameters and field lookups pass through unchanged. Each property is built from the wrapped
 * filter on first read and then cached, so later changes to the wrapped filter are not seen.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    [Serializable]
    public class BXFilterNot : IBXFilterItem
    {
        /// <summary>
        /// The wrapped filter; null yields an empty condition, no tables, no parameters and the key
        /// "N".
        /// </summary>
        private IBXFilterItem filter;
        private Dictionary<string, string> filterString = null;
        private SqlParameter[] filterParameter = null;
        private Dictionary<string, List<BXFrom>> filterTables = null;
        private string filterKey = null;

        public BXFilterNot()
        {
            this.filterString = null;
            this.filterParameter = null;
        }

        public BXFilterNot(IBXFilterItem filter)
            : this()
        {
            this.filter = filter;
        }

        public Dictionary<string, string> FilterString
        {
            get
            {
                // Built once; an entry whose inner text is null or empty is left out rather than
                // producing an empty NOT.
                if (this.filterString == null)
                {
                    this.filterString = new Dictionary<string, string>();
                    if (this.filter != null)
                    {
                        foreach (KeyValuePair<string, string> p in this.filter.FilterString)
                        {
                            if (!string.IsNullOrEmpty(p.Value))
                            {
                                // For example, inner text "T.ID = @p1" becomes "(NOT(T.ID = @p1))"
                                // under the same key.
                                this.filterString.Add(p.Key, "(NOT(" + p.Value + "))");
                            }
                        }
                    }
                }
                return this.filterString;
            }
        }

        public Dictionary<string, List<BXFrom>> FilterTables
        {
            get
            {
                if (this.filterTables == null)
                {
                    this.filterTables = new Dictionary<string, List<BXFrom>>();
                    if (this.filter != null)
                    {
                        foreach (KeyValuePair<string, List<BXFrom>> p in this.filter.FilterTables)
                        {
                            // Keys with a null or empty table list are dropped.
                            if (p.Value != null && p.Value.Count > 0)
                            {
                                this.filterTables.Add(p.Key, p.Value);
                            }
                        }
                    }
                }
                return this.filterTables;
            }
        }

        public SqlParameter[] FilterParameter
        {
            get
            {
                if (this.filterParameter == null)
                {
                    // The parameters are copied into a new array, so the result is empty, not
                    // null, when there is no wrapped filter or it has none.
                    List<SqlParameter> l = new List<SqlParameter>();
                    if (this.filter != null && this.filter.FilterParameter != null)
                    {
                        foreach (SqlParameter p in this.filter.FilterParameter)
                        {
                            l.Add(p);
                        }
                    }
                    this.filterParameter = l.ToArray();
                }
                return this.filterParameter;
            }
        }

        public string FilterKey
        {
            get
            {
                // The "N" prefix keeps this key apart from the wrapped filter's own key, giving
                // "N|" plus that key.
                if (filterKey == null || filterKey.Length == 0)
                {
                    filterKey = "N";
                    if (this.filter != null)
                    {
                        filterKey = filterKey + "|" + this.filter.FilterKey;
                    }
                }
                return this.filterKey;
            }
        }

        #region IBXFilterItem Members


        public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
        {
            if (this.filter == null)
                return null;
            // Returns the wrapped filter's match as is; the operator is not inverted.
            return this.filter.SearchItem(field);
        }

        public string GetRawFilterString()
        {
            string fs;
            // An empty inner string gives an empty result, not "(NOT())".
            if (this.filter == null || string.IsNullOrEmpty(fs = this.filter.GetRawFilterString()))
                return string.Empty;
            return "(NOT(" + fs + "))";
        }

        #endregion
    }
}
