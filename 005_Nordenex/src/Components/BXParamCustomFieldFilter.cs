/*
 * A component parameter that knows the custom fields of one entity and turns a bag of field
 * settings into a form filter. The field list is loaded from BXCustomEntityManager on first read
 * and cached until EntityId changes. GetCustomFieldByName searches that cache. BuildFormFilter
 * uses it to choose, for each setting, either an equality test on the named property for
 * single-value fields or an In test on a typed value column for multiple-value fields.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Components.Editor;

namespace Nordenex.Components
{
    public class BXParamCustomFieldFilter : BXParam
    {
        private BXCustomField[] _customFields = null;
        private string _entityId = string.Empty;

        #region Constructors

        public BXParamCustomFieldFilter(string title, string value, BXCategory category)
            : base(title, BXParamType.CustomFieldFilter, value, category, null)
        {}

        public BXParamCustomFieldFilter(string title, string value, BXCategory category, string entityId)
            : base(title, BXParamType.CustomFieldFilter, value, category, null)
        {
            _entityId = entityId;
        }

        public BXParamCustomFieldFilter(string title, string value, BXCategory category, string entityId, ParamClientSideAction action)
            : base(title, BXParamType.CustomFieldFilter, value, category, null, action)
        {
            _entityId = entityId;
        }
        #endregion

        #region Public properties & methods

        public string EntityId
        {
            get
            {
                return _entityId;
            }
            set
            {
                // An equal id keeps the cached fields; any other value clears them, so
                // CustomFields reloads for the new entity.
                if (string.Equals(_entityId, value, StringComparison.InvariantCulture))
                    return;
                _entityId = value;
                if (_customFields != null)
                    _customFields = null;
            }
        }

        public BXCustomField[] CustomFields
        {
            get
            {
                // With no entity id an empty array is cached, so every lookup returns null.
                return _customFields ?? (_customFields = !String.IsNullOrEmpty(_entityId) ? BXCustomEntityManager.GetFields(_entityId).ToArray() : new BXCustomField[0]);
            }
        }

        public BXCustomField GetCustomFieldByName(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("Is not defined!", "name");

            BXCustomField[] _fields = CustomFields;

            if (_fields.Length == 0)
                return null;
            // Names match case-sensitively under the invariant culture, and the first match wins.
            int  idx = Array.FindIndex<BXCustomField>(
                _fields,
                obj =>
                {
                    return String.Equals(obj.Name, name, StringComparison.InvariantCulture);
                }
            );

            if (idx < 0)
                return null;

             return _fields[idx];
        }

        public BXFormFilter BuildFormFilter(BXParamsBag<Object> settings)
        {
            // A null bag yields null, while a bag with no matching fields yields an empty filter.
            if (settings == null)
                return null;

            BXFormFilter filter = new BXFormFilter();
            BXCustomField field;
            BXCustomType type;

            foreach (KeyValuePair<string, object> _setting in settings)
            {
                // Keys that name no field of the entity are skipped, but an empty key makes the
                // lookup throw.
                field = GetCustomFieldByName(_setting.Key);

                if (field != null)
                {
                    type = BXCustomTypeManager.GetCustomType(field.CustomTypeId);

                    // File-typed fields, and fields whose type is not found, add no filter item.
                    if (type != null && !type.IsFile)
                    {
                        if (!field.Multiple)
                            filter.Add(new BXFormFilterItem(String.Concat("Properties", ".", _setting.Key), _setting.Value, BXSqlFilterOperators.Equal));
                        else
                        {
                            string fieldName = string.Empty;

                            // Multiple values sit in typed columns, so the column is chosen by
                            // database type. For example, a SmallInt field filters
                            // Properties.VALUEINT with In, and a DateTime field filters
                            // Properties.VALUEDATE.
                            switch (type.DbType)
                            {
                                case System.Data.SqlDbType.Int:
                                case System.Data.SqlDbType.SmallInt:
                                case System.Data.SqlDbType.TinyInt:
                                case System.Data.SqlDbType.Bit:
                                    fieldName = "VALUEINT";
                                    break;
                                case System.Data.SqlDbType.DateTime:
                                    fieldName = "VALUEDATE";
                                    break;
                                case System.Data.SqlDbType.Float:
                                    fieldName = "VALUEDOUBLE";
                                    break;
                                case System.Data.SqlDbType.VarChar:
                                case System.Data.SqlDbType.NVarChar:
                                    fieldName = "VALUE";
                                    break;
                                default:
                                    break;
                            }

                            // Types outside the listed ones, such as Decimal, leave the name empty
                            // and add nothing.
                            if (fieldName.Length > 0)
                                filter.Add(new BXFormFilterItem(String.Concat("Properties", ".", fieldName), _setting.Value, BXSqlFilterOperators.In));
                        }
                    }
                }
            }

            return filter;
        }
        #endregion
    }
}
