/*
 * Combines child criteria into one SQL condition by joining their non-empty outputs with AND or
 * OR. Items go into a lazily created list through the chainable AddItem and RemoveItem. The And
 * and Or subclasses fix their operator by overriding the HandleOperatorChanging hook, which the
 * Operator setter calls before storing a new value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

#pragma warning disable 1591

namespace Nordenex.DataLayer
{
    public class BXEntityQueryCriterionCombination : IBXEntityQueryCriterion
    {
        /// <summary>
        /// Stays null until the first non-null item is added. GenerateSql treats null and empty the
        /// same way.
        /// </summary>
        private List<IBXEntityQueryCriterion> _itemsList = null;
        private BXEntityQueryCriterionCombinationOperator _operator = BXEntityQueryCriterionCombinationOperator.And;

        public BXEntityQueryCriterionCombination()
        {
        }

        public BXEntityQueryCriterionCombination(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            _operator = combinationOperator;
        }

        /// <summary>
        /// Null items are ignored. Duplicates are allowed, and each copy adds its SQL again. It
        /// returns this so that calls can be chained.
        /// </summary>
        public BXEntityQueryCriterionCombination AddItem(IBXEntityQueryCriterion item)
        {
            if (item == null)
                return (this);
            if (_itemsList == null)
                _itemsList = new List<IBXEntityQueryCriterion>();
            _itemsList.Add(item);
            return (this);
        }

        public BXEntityQueryCriterionCombination RemoveItem(IBXEntityQueryCriterion item)
        {
            if (item == null || _itemsList == null || _itemsList.Count == 0)
                return (this);
            // IndexOf finds only the first equal entry, so if an item was added twice, one copy
            // remains.
            int pos = _itemsList.IndexOf(item);
            if (pos >= 0)
                _itemsList.RemoveAt(pos);
            return (this);
        }

        protected virtual void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
        }

        public BXEntityQueryCriterionCombinationOperator Operator
        {
            get { return (this._operator); }
            // The hook runs first, so if an override throws, the old operator is kept. The
            // constructors write _operator directly and never call the hook.
            set { HandleOperatorChanging(value); _operator = value; }
        }

        public string GenerateSql(SqlParameterCollection parameterCol)
        {
            if (_itemsList == null || _itemsList.Count == 0)
                return (string.Empty);
            // Any operator value other than Or produces AND.
            string sqlOperator = (_operator == BXEntityQueryCriterionCombinationOperator.Or) ? " OR " : " AND ";
            StringBuilder sb = new StringBuilder();
            // Parts that come back empty are dropped, and the separator is written only between
            // kept parts. For example, children returning "A", "" and "B" under Or give "A OR B".
            // Parts are appended exactly as returned, with no parentheses added around them.
            for (int i = 0; i < _itemsList.Count; i++)
            {
                string s = _itemsList[i].GenerateSql(parameterCol);
                if (!string.IsNullOrEmpty(s))
                {
                    if (sb.Length > 0)
                        sb.Append(sqlOperator);
                    sb.Append(s);
                }
            }
            return (sb.ToString());
        }

    }

    /// <summary>
    /// Any attempt to set its Operator to something other than And throws NotSupportedException.
    /// </summary>
    public class BXEntityQueryCriterionCombinationAnd : BXEntityQueryCriterionCombination
    {
        public BXEntityQueryCriterionCombinationAnd()
            : base(BXEntityQueryCriterionCombinationOperator.And)
        {
        }

        protected override void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            if (combinationOperator != BXEntityQueryCriterionCombinationOperator.And)
                throw (new NotSupportedException());
        }
    }

    /// <summary>
    /// Any attempt to set its Operator to something other than Or throws NotSupportedException.
    /// </summary>
    public class BXEntityQueryCriterionCombinationOr : BXEntityQueryCriterionCombination
    {
        public BXEntityQueryCriterionCombinationOr()
            : base(BXEntityQueryCriterionCombinationOperator.Or)
        {
        }

        protected override void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            if (combinationOperator != BXEntityQueryCriterionCombinationOperator.Or)
                throw (new NotSupportedException());
        }
    }
}

#pragma warning restore 1591
