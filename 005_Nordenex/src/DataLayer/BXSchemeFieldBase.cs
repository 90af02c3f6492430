using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Nordenex.DataLayer
{

    /// <summary>
    /// Equality compares the unbracketed query alias case-insensitively, so two fields reached
    /// through the same join path and key count as equal even if they are different instances.
    /// </summary>
    public abstract class BXSchemeFieldBase : System.IEquatable<BXSchemeFieldBase>
    {
        SqlDbType? type = null;
        /// <summary>
        /// A new field may be used in SELECT, WHERE and ORDER BY until FieldUsing is changed.
        /// </summary>
        BXSchemeFieldUsing fieldUsing = BXSchemeFieldUsing.UsableInSelect | BXSchemeFieldUsing.UsableInWhere | BXSchemeFieldUsing.UsableInOrderBy;
        List<BXAssignField> assignTo = new List<BXAssignField>();
        string key;
        string name;
        string table;
        string tableAlias;

        public abstract bool IsTableField { get; }

        /// <summary>
        /// Describes one join step: the field joined to, the join column, an optional alias and
        /// whether the join runs as a separate query.
        /// </summary>
        public class BXAssignField
        {
            BXSchemeJoinType joinType = BXSchemeJoinType.Inner; //По умолчанию джоин inner стоит
            BXSchemeFieldBase assignTo; //Объединение с какой колонкой
            string joinField; //Название колонки для объединения
            string assignAlias;
            bool separateQuery;

            public BXSchemeFieldBase AssignTo
            {
                get { return assignTo; }
                set { assignTo = value; }
            }

            public string AssignAlias
            {
                get { return assignAlias; }
                set { 
                    assignAlias = value; 
                }
            }

            public string JoinField
            {
                get { return joinField; }
                set { joinField = value; }
            }

            public BXSchemeJoinType JoinType
            {
                get { return this.joinType; }
                set { this.joinType = value; }
            }

            /// <summary>
            /// Any value without its own case, including Inner, yields "INNER JOIN".
            /// </summary>
            public static string GetJoinType(BXSchemeJoinType joinType)
            {
                switch (joinType)
                {
                    case BXSchemeJoinType.Inner:
                    default:
                        return "INNER JOIN";

                    case BXSchemeJoinType.Left:
                        return "LEFT JOIN";
                    
                    case BXSchemeJoinType.Right:
                        return "RIGHT JOIN";

                    case BXSchemeJoinType.Full:
                        return "FULL JOIN";

                    case BXSchemeJoinType.Cross:
                        return "CROSS JOIN";
                }
            }

            public bool SeparateQuery
            {
                get { return separateQuery; }
                set { separateQuery = value; }
            }


            /// <summary>
            /// Этот конструктор создает объединение таблиц в SQLQuery Пример, если основной запрос выдает, например, перечень пользователей, а необходимо выбрать результат из подчиненного запроса, например, расширенную таблицу. Поскольку обычный Left join  в этом случае не обработает подчиненные запросы в SqlQuery, то необходимо выбрать separated query, в этом случае данные объединяются не на сервере средствами SQL, а в машине, через словарь.
            /// </summary>
            /// <param name="assignTo">Из какойтаблицы взять поле</param>
            /// <param name="joinField">Название поля для Join</param>
            /// <param name="AssignAlias">Псевдоним, в случае если в выборке будут две таблицы с одинаковыми именами</param>
            /// <param name="separateQuery">true, если подчиненный запрос является запросом с множественным результатом</param>
            public BXAssignField(BXSchemeFieldBase assignTo, string joinField, string assignAlias, bool separateQuery)
            {
                this.assignTo = assignTo;
                this.joinField = joinField;
                this.assignAlias = assignAlias;
                this.separateQuery = separateQuery;
            }

            /// <summary>
            /// Этот конструктор создает объединение таблиц в SQLQuery Пример, если основной запрос выдает, например, перечень пользователей, а необходимо выбрать результат из подчиненного запроса, например, расширенную таблицу. Поскольку обычный Left join  в этом случае не обработает подчиненные запросы в SqlQuery, то необходимо выбрать separated query, в этом случае данные объединяются не на сервере средствами SQL, а в машине, через словарь.
            /// </summary>
            /// <param name="assignTo">Из какойтаблицы взять поле</param>
            /// <param name="joinField">Название поля для Join</param>
            /// <param name="AssignAlias">Псевдоним, в случае если в выборке будут две таблицы с одинаковыми именами</param>
            /// <param name="separateQuery">true, если подчиненный запрос является запросом с множественным результатом</param>
            /// <param name="joinType">По умолчанию должен быть INNER join </param>
            public BXAssignField(BXSchemeFieldBase assignTo, string joinField, string assignAlias, bool separateQuery, BXSchemeJoinType joinType)
                : this(assignTo, joinField, assignAlias, separateQuery)
            {
                this.joinType = joinType;
            }

            /// <summary>
            /// Starts as an empty string rather than null, so GetOriginFieldKey never returns null
            /// unless null is set.
            /// </summary>
            string _originFieldKey = string.Empty;

            public string GetOriginFieldKey()
            {
                return this._originFieldKey;
            }

            internal void SetOriginFieldKey(string originFieldKey)
            {
                this._originFieldKey = originFieldKey;
            }
        }

        internal abstract BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo);

        protected BXSchemeFieldBase()
        {
        }

        protected bool? isDefault = null;

        /// <summary>
        /// Если поле булево, и поле 'IsDefault' установлено в 'true' (и только в таком случае), то оно включается для выборки в запрос по умолчанию. 
        /// </summary>
        public bool IsDefault
        {
            // With no explicit value, table fields are default and computed or joined fields are
            // not.
            get { return isDefault == null ? IsTableField : isDefault.Value; }
            protected internal set { isDefault = value; }
        }

        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        /// <summary>
        /// Name of the entity value the field is kept under; the same as Key.
        /// </summary>
        public string PropertyName
        {
            get { return Key; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public SqlDbType? Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public System.Type DataType
        {
            get
            {
                System.Type result = typeof(object);

                // A null Type maps to string, the same as any SqlDbType not listed below.
                if (this.type != null)
                {
                    switch (type)
                    {
                        case SqlDbType.BigInt:
                            result = typeof(long);
                            break;

                        case SqlDbType.Int:
                            result = typeof(int);
                            break;

                        case SqlDbType.SmallInt:
                            result = typeof(short);
                            break;

                        case SqlDbType.TinyInt:
                            result = typeof(byte);
                            break;

                        case SqlDbType.Bit:
                            result = typeof(bool);
                            break;

                        case SqlDbType.Char:
                        case SqlDbType.NChar:
                        case SqlDbType.NText:
                        case SqlDbType.NVarChar:
                        case SqlDbType.Text:
                        case SqlDbType.VarChar:
                        case SqlDbType.Xml:
                            result = typeof(string);
                            break;

                        case SqlDbType.DateTime:
                        case SqlDbType.SmallDateTime:
                            result = typeof(System.DateTime);
                            break;

                        case SqlDbType.Decimal:
                        case SqlDbType.Money:
                        case SqlDbType.SmallMoney:
                            result = typeof(decimal);
                            break;

                        case SqlDbType.Float:
                            result = typeof(double);
                            break;

                        case SqlDbType.Real:
                            result = typeof(float);
                            break;

                        case SqlDbType.UniqueIdentifier:
                            result = typeof(System.Guid);
                            break;

                        default:
                            result = typeof(string);
                            break;
                    }
                }
                else
                {
                    result = typeof(string);
                }

                return result;
            }
        }

        public BXSchemeFieldUsing FieldUsing
        {
            get { return fieldUsing; }
            set { fieldUsing = value; }
        }

        public bool IsUsableInSelect
        {
            get { return (fieldUsing & BXSchemeFieldUsing.UsableInSelect) == BXSchemeFieldUsing.UsableInSelect; }
        }

        public bool IsUsableInWhere
        {
            get { return (fieldUsing & BXSchemeFieldUsing.UsableInWhere) == BXSchemeFieldUsing.UsableInWhere; }
        }

        public bool IsUsableInOrderBy
        {
            get { return (fieldUsing & BXSchemeFieldUsing.UsableInOrderBy) == BXSchemeFieldUsing.UsableInOrderBy; }
        }

        public List<BXAssignField> AssignTo
        {
            get { return assignTo; }
            set { assignTo = value; }
        }

        /// <summary>
        /// Each join step adds its alias, or the joined field's Name when the alias is empty, plus
        /// "_" in list order; with steps "User" and "Ext" and table alias "T" this gives
        /// "User_Ext_T.Name". TableAlias wins over Table when it is not null.
        /// </summary>
        public virtual string QueryName
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                foreach (BXAssignField af in assignTo)
                {
                    // An empty alias falls back to af.AssignTo.Name, so AssignTo must be set on
                    // every step or this throws.
                    sb.AppendFormat("{0}_", String.IsNullOrEmpty(af.AssignAlias) ? af.AssignTo.Name : af.AssignAlias);
                }

                return String.Format("{0}{1}.{2}", sb.ToString(), (TableAlias != null ? TableAlias : Table), Name);
            }
        }

        /// <summary>
        /// Same prefix as QueryName without the column, for example "User_T".
        /// </summary>
        public virtual string QueryTableAlias
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                foreach (BXAssignField af in assignTo)
                {
                    sb.AppendFormat("{0}_", String.IsNullOrEmpty(af.AssignAlias) ? af.AssignTo.Name : af.AssignAlias);
                }

                return String.Format("{0}{1}", sb.ToString(), (TableAlias != null ? TableAlias : Table));
            }
        }

        /// <summary>
        /// Uses Key rather than Name and always adds brackets, for example "[User_Email]".
        /// </summary>
        public virtual string QueryAlias
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                foreach (BXAssignField af in assignTo)
                {
                    sb.AppendFormat("{0}_", String.IsNullOrEmpty(af.AssignAlias) ? af.AssignTo.Name : af.AssignAlias);
                }

                return String.Format("[{0}{1}]", sb.ToString(), Key);
            }
        }

        /// <summary>
        /// Получает псевдоним, необходимый для присвоения в фильтры и т.п. (представлению данных)
        /// </summary>
        /// <param name="squareBrackets">Нужно ли окружать скобками [] псевдоним</param>
        /// <returns>Псевдоним</returns>
        public string GetQueryAlias(bool squareBrackets)
        {
            return GetQueryAlias(null, squareBrackets);
        }

        /// <summary>
        /// Получает псевдоним для присвоения в фильтры
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="squareBrackets">Нужно ли окружать скобками [] псевдоним</param>
        /// <returns>Псевдоним</returns>
        public string GetQueryAlias(string key, bool squareBrackets)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = this.Key;
            }

            StringBuilder sb = new StringBuilder();

            foreach (BXAssignField af in assignTo)
            {
                sb.AppendFormat("{0}_", String.IsNullOrEmpty(af.AssignAlias) ? af.AssignTo.Name : af.AssignAlias);
            }

            return String.Format(squareBrackets ? "[{0}{1}]" : "{0}{1}", sb.ToString(), key);
        }

        /// <summary>
        /// Получает полное имя поля для запроса (с псевдонимом таблицы)
        /// </summary>
        /// <param name="name">Имя поля; если не задано, используется Name</param>
        /// <returns>Имя поля в запросе</returns>
        public string GetQueryName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = this.Name;
            }

            StringBuilder sb = new StringBuilder();

            foreach (BXAssignField af in assignTo)
            {
                sb.AppendFormat("{0}_", String.IsNullOrEmpty(af.AssignAlias) ? af.AssignTo.Name : af.AssignAlias);
            }

            return String.Format("{0}{1}.{2}", sb.ToString(), (TableAlias != null ? TableAlias : Table), name);
        }

        /// <summary>
        /// Dots and brackets become underscores, so "User_T.Name" gives the parameter name
        /// "User_T_Name".
        /// </summary>
        public virtual string ParameterName
        {
            get
            {
                return QueryName.Replace(".", "_").Replace("[", "_").Replace("]", "_");
            }
        }

        public string Table
        {
            get { return table; }
            set { table = value; }
        }

        public string TableAlias
        {
            get { return tableAlias; }
            set { tableAlias = value; }
        }

        #region IEquatable<BXSchemeFieldBase> Members

        /// <summary>
        /// Throws if other is null, because other.GetQueryAlias is called without a check.
        /// </summary>
        public bool Equals(BXSchemeFieldBase other)
        {
            return String.Equals(this.GetQueryAlias(false), other.GetQueryAlias(false), System.StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion
    }
}
