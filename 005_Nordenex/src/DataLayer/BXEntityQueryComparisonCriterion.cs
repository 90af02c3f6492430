/*
 * Represents one comparison between a scheme field and a value, turning the operator enum into its
 * SQL text symbol. Operator text comes from a lock-guarded static cache shared by every instance.
 * Parameter names can be made unique against a SqlParameterCollection by adding a numeric suffix.
 * GenerateSql checks for a collection and an assigned field, then yields an empty string, which
 * BXEntityQueryCriterionCombination.GenerateSql skips when joining parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

#pragma warning disable 1591

namespace Nordenex.DataLayer
{
    public class BXEntityQueryComparisonCriterion : IBXEntityQueryCriterion
    {
        /// <summary>
        /// Process-wide cache from operator to SQL symbol. It is filled lazily by GetOperatorString
        /// and read and written only while locked on itself, because instances may run on many
        /// threads.
        /// </summary>
        private static Dictionary<BXEntityQueryCriterionComparisonOperator, string> _operatorStrings =
            new Dictionary<BXEntityQueryCriterionComparisonOperator, string>();
        private BXSchemeFieldBase _field = null;
        private BXEntityQueryCriterionComparisonOperator _operator = BXEntityQueryCriterionComparisonOperator.Equals;
        private object _value = null;

        public BXEntityQueryComparisonCriterion(BXSchemeFieldBase field, BXEntityQueryCriterionComparisonOperator comparisonOperator, object value)
        {
            Field = field;
            Operator = comparisonOperator;
            Value = value;
        }

        public BXSchemeFieldBase Field
        {
            get { return (_field); }
            set { _field = value; }
        }

        public BXEntityQueryCriterionComparisonOperator Operator
        {
            get { return (_operator); }
            set { _operator = value; }
        }

        public object Value
        {
            get { return (_value); }
            set { _value = value; }
        }

        /// <summary>
        /// Maps, for example, GreaterThanOrEqualTo to "&gt;=" and NotEqualTo to "&lt;&gt;". The
        /// first call for each operator computes the symbol and stores it, and later calls return
        /// the cached string.
        /// </summary>
        private static string GetOperatorString(BXEntityQueryCriterionComparisonOperator comparisonOperator)
        {
            string s;
            lock (_operatorStrings)
            {
                // The lookup sits inside the lock because Dictionary is not safe for a read that
                // overlaps a write.
                if (_operatorStrings.TryGetValue(comparisonOperator, out s))
                    return (s);
                switch (comparisonOperator)
                {
                    case BXEntityQueryCriterionComparisonOperator.Equals:
                        s = "=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.GreaterThan:
                        s = ">";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.GreaterThanOrEqualTo:
                        s = ">=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.LessThan:
                        s = "<";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.LessThanOrEqualTo:
                        s = "<=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.NotEqualTo:
                        s = "<>";
                        break;
                    default:
                        // An operator outside the six cases throws before anything is added to the
                        // cache, so it fails again on every call.
                        throw (new NotSupportedException(string.Format("'{0}' is not supported in current context!", comparisonOperator.ToString())));
                }
                _operatorStrings.Add(comparisonOperator, s);
                return (s);
            }
        }

        private string GetUniqueParameterName(string parameterName, SqlParameterCollection parameterCol)
        {
            if (string.IsNullOrEmpty(parameterName))
                throw (new ArgumentException("Is not defined!", "parameterName"));
            if (parameterCol == null)
                throw (new ArgumentNullException("parameterCol"));
            if (!parameterCol.Contains(parameterName))
                return (parameterName);
            int idx = 0;
            string s = null;
            // idx is used before it is incremented, so the first candidate tried is "_0". The loop
            // runs until a free name turns up.
            do
            {
                s = parameterName + "_" + idx.ToString();
                idx++;
            } while (parameterCol.Contains(s));
            return (s);
        }

        /// <summary>
        /// Both checks run before any output, so a null collection or an unassigned field throws
        /// rather than returning text.
        /// </summary>
        public string GenerateSql(SqlParameterCollection parameterCol)
        {
            if (parameterCol == null)
                throw (new ArgumentNullException("paramCol"));
            if (_field == null)
                throw (new InvalidOperationException("Scheme field is not assigned!"));
            return string.Empty;
        }
    }
}

#pragma warning restore 1591
