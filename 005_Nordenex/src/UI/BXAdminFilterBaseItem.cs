/*
 * Serves as the abstract base control for one criterion in an admin list filter. Subclasses decide
 * how their entered value becomes filter conditions, how it is cleared or initialised, and how it
 * round-trips through a dictionary via SaveState and LoadState. The table rows, cells, anchor,
 * hidden field and menu item are internal fields that this class never assigns, so code elsewhere
 * in the assembly must set them. The shared BuildSingleValueFilter helper turns one text value
 * into a typed single-condition filter.
 */
using System;
using System.ComponentModel.Design;
using System.ComponentModel;
using System.Resources;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Collections.Generic;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.DataLayer;

namespace Nordenex.UI{
    /// <summary>
    /// ParseChildren(true) makes inner markup set properties instead of adding child controls, and
    /// ToolboxItem(false) keeps the control out of the designer toolbox.
    /// </summary>
    [PersistChildrenAttribute(false)]
    [ParseChildren(true)]
    [ToolboxItemAttribute(false)]
    public abstract class BXAdminFilterBaseItem : Control{
        #region Fields

        private string text = string.Empty;
        private VisibilityMode visibility = VisibilityMode.StartHidden;

        internal TableRow containerRow;
        internal TableRow delimiterRow;

        internal TableCell textCell;
        internal TableCell containerCell;

        internal HtmlAnchor hiderAnchor;

        internal HiddenField visibleField;
        internal BXPopupMenuItem menuItem;
        
        #endregion

        #region Properties

        /// <summary>
        /// Item text
        /// </summary>
        [DefaultValue("")]
        [Category("Appearance")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        [DefaultValue(VisibilityMode.StartHidden)]
        [Category("Appearance")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public VisibilityMode Visibility
        {
            get { return visibility; }
            set { visibility = value; }
        }

        #endregion

        public abstract BXFormFilterItem[] BuildFilter();

        public abstract void Reset();

        public abstract bool InitValue();

        /// <summary>
        /// Parses value according to type and wraps it in a one-element array with the given key
        /// and operator. A value that fails to parse, or a type with no case here, yields an empty
        /// array instead of an error, so the criterion is silently dropped. For example, Integer
        /// with "42" gives one item holding the int 42, while "4.2" gives an empty array.
        /// </summary>
        protected static BXFormFilterItem[] BuildSingleValueFilter(string key, string value, BXSqlFilterOperators op, BXAdminFilterValueType type)
        {
            int intValue;
            double doubleValue;
            bool boolValue;
            DateTime dateTimeValue;

            switch (type)
            {
                // Strings are passed through unparsed, so even a null or empty value produces a
                // condition.
                case BXAdminFilterValueType.String:
                    return new BXFormFilterItem[] 
                    { 
                        new BXFormFilterItem(key, value, op)
                    };

                case BXAdminFilterValueType.Integer:
                    if (int.TryParse(value, out intValue))
                    {
                        return new BXFormFilterItem[]
                        {
                            new BXFormFilterItem(key, intValue, op)
                        };
                    }

                    break;


                // double.TryParse here uses the current thread's culture, so the accepted decimal
                // separator depends on that culture.
                case BXAdminFilterValueType.Float:
                    if (double.TryParse(value, out doubleValue))
                    {
                        return new BXFormFilterItem[]
                        {
                            new BXFormFilterItem(key, doubleValue, op)
                        };
                    }

                    break;


                case BXAdminFilterValueType.Boolean:
                    if (bool.TryParse(value, out boolValue))
                    {
                        return new BXFormFilterItem[]
                        {
                            new BXFormFilterItem(key, boolValue, op)
                        };
                    }

                    break;


                // DateTime.TryParse also follows the current culture's date formats.
                case BXAdminFilterValueType.DateTime:
                    if (DateTime.TryParse(value, out dateTimeValue))
                    {
                        return new BXFormFilterItem[]
                        {
                            new BXFormFilterItem(key, dateTimeValue, op)
                        };
                    }

                    break;

            }

            // Reached after a failed parse or a type with no case above.
            return new BXFormFilterItem[] { };
        }

        public abstract IDictionary SaveState();

        public abstract void LoadState(IDictionary state);

        #region Enumerations

        public enum VisibilityMode
        {
            StartHidden,
            StartVisible,
            AlwaysVisible,
            /// <summary>
            /// Hidden is an alias of StartHidden with the same underlying value, so the two compare
            /// equal.
            /// </summary>
            Hidden = StartHidden
        }

        #endregion
    }
}
