/*
 * Describes a field that is not a table column but is produced by delegates. Each delegate returns
 * SQL text together with its parameters: one delegate serves WHERE, one ORDER BY and one SELECT.
 * Setting a delegate turns on the matching usage flag in FieldUsing, and clearing it turns the
 * flag off. So any query builder that checks IsUsableInWhere, IsUsableInOrderBy or
 * IsUsableInSelect only reaches a delegate that exists. BXOrderBy, for example, calls
 * CustomOrderByMethod with the direction and appends the returned text as it is.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
    public class BXCalculatedField : BXSchemeFieldBase
    {
        /// <summary>
        /// Each delegate returns the SQL fragment as Key and the parameters it refers to as Value;
        /// BXOrderBy adds Value to its parameter list only when it is not null.
        /// </summary>
        public delegate KeyValuePair<string, SqlParameter[]> GetCustomFilterMethod(BXSqlFilterOperators operation, object value);
        public delegate KeyValuePair<string, SqlParameter[]> GetCustomSelectMethod();
        /// <summary>
        /// Receives the sort direction, so the returned text must carry ASC or DESC itself;
        /// BXOrderBy appends no direction after it.
        /// </summary>
        public delegate KeyValuePair<string, SqlParameter[]> GetCustomOrderByMethod(BXOrderByDirection direction);

        GetCustomFilterMethod customFilterMethod;
        GetCustomSelectMethod customSelectMethod;
        GetCustomOrderByMethod customOrderByMethod;

        public override bool IsTableField
        {
            get { return false; }
        }

        public GetCustomFilterMethod CustomFilterMethod
        {
            get { return customFilterMethod; }
            set
            {
                // Flags change only on a switch from null to non-null or back; replacing one
                // delegate with another keeps UsableInWhere as it is.
                if (customFilterMethod == null && value != null)
                {
                    FieldUsing = FieldUsing | BXSchemeFieldUsing.UsableInWhere;
                }
                else if (customFilterMethod != null && value == null)
                {
                    FieldUsing = FieldUsing & ~BXSchemeFieldUsing.UsableInWhere;
                }

                customFilterMethod = value;
            }
        }

        public GetCustomOrderByMethod CustomOrderByMethod
        {
            get { return customOrderByMethod; }
            set
            {
                if (customOrderByMethod == null && value != null)
                {
                    FieldUsing = FieldUsing | BXSchemeFieldUsing.UsableInOrderBy;
                }
                else if (customOrderByMethod != null && value == null)
                {
                    FieldUsing = FieldUsing & ~BXSchemeFieldUsing.UsableInOrderBy;
                }
                customOrderByMethod = value;
            }
        }

        public GetCustomSelectMethod CustomSelectMethod
        {
            get { return customSelectMethod; }
            set
            {
                if (customSelectMethod == null && value != null)
                {
                    FieldUsing = FieldUsing | BXSchemeFieldUsing.UsableInSelect;
                }
                else if (customSelectMethod != null && value == null)
                {
                    FieldUsing = FieldUsing & ~BXSchemeFieldUsing.UsableInSelect;
                }
                customSelectMethod = value;
            }
        }

        /// <summary>
        /// Replaces the base default of all three usages with UsableInWhere alone, and only when a
        /// filter delegate is given, so a field built this way can't be selected or sorted.
        /// </summary>
        public BXCalculatedField(string fieldName, System.Data.SqlDbType? type, GetCustomFilterMethod customFilterMethod)
        {
            Name = fieldName;
            this.customFilterMethod = customFilterMethod;
            FieldUsing = customFilterMethod != null ? BXSchemeFieldUsing.UsableInWhere : BXSchemeFieldUsing.None;
        }

        /// <summary>
        /// FieldUsing is the union of the flags for the delegates given; for example, filter and
        /// select set with order-by null gives UsableInWhere | UsableInSelect.
        /// </summary>
        public BXCalculatedField(string fieldName, System.Data.SqlDbType? type, GetCustomFilterMethod customFilterMethod, GetCustomOrderByMethod customOrderByMethod, GetCustomSelectMethod customSelectMethod)
        {
            Name = fieldName;
            this.customFilterMethod = customFilterMethod;
            this.customOrderByMethod = customOrderByMethod;
            this.customSelectMethod = customSelectMethod;

            FieldUsing = (this.customFilterMethod != null ? BXSchemeFieldUsing.UsableInWhere : BXSchemeFieldUsing.None)
                | (this.customOrderByMethod != null ? BXSchemeFieldUsing.UsableInOrderBy : BXSchemeFieldUsing.None)
                | (this.customSelectMethod != null ? BXSchemeFieldUsing.UsableInSelect : BXSchemeFieldUsing.None);
        }

        /// <summary>
        /// Any of the three delegates may be given by name; each usage flag follows whether its
        /// delegate is set.
        /// </summary>
        public BXCalculatedField(string fieldName, GetCustomFilterMethod filter = null, GetCustomOrderByMethod orderBy = null, GetCustomSelectMethod select = null)
            : this(fieldName, null, filter, orderBy, select)
        {
        }

        #region ICloneObject Members

        internal override BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo)
        {
            // The copy shares the same delegate instances, and its FieldUsing is recomputed from
            // them by this constructor rather than copied.
            BXCalculatedField cField = new BXCalculatedField(Name, Type, customFilterMethod, customOrderByMethod, customSelectMethod);

            // The source's own AssignTo list is not carried over; the copy's join path holds only
            // the assignments passed in.
            if (assignTo != null)
            {
                cField.AssignTo.AddRange(assignTo);
            }

            cField.Key = this.Key;
            cField.Table = this.Table;
            cField.TableAlias = this.TableAlias;

            return cField;
        }

        #endregion
    }
}
