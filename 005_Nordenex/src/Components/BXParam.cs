/*
 * Describes one component setting: a title, a BXParamType, a category, a list of selectable
 * BXParamValue choices, and a default and a currently selected string value. A dirty flag is
 * raised when the selected value changes. The subclasses only fix the type they pass to the base
 * constructor, and the sort variant also fills the choice list with an ascending and a descending
 * entry. The base constructor copies the possible values into a new list and clears the dirty flag
 * as its last step, so building a parameter does not count as a change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.Components
{
    /// <summary>
    /// BXParam - параметр настройки компонента
    /// </summary>
    public class BXParam : IBXChangeable
    {
        /// <summary>
        /// Set by the SelectedValue setter whenever the new value differs from the stored one. It
        /// is reset only by the constructor or through IsDirty.
        /// </summary>
        private bool isDirty = false;

        private string title;
        private BXParamType type = BXParamType.Text;
        private string selectedValue;
        /// <summary>
        /// Backing field of DefaultValue. The constructor stores the same initial string here and
        /// in selectedValue.
        /// </summary>
        private string value;
        private bool refreshdirty;

        private List<BXParamValue> values = new List<BXParamValue>();

        private BXCategory category;
        private Nordenex.Components.Editor.ParamClientSideAction _clientSideAction;

        #region Constructor
        /// <summary>
        /// The initial value becomes both the selected and the default value. A null possibleValues
        /// gives an empty list, so Values is never null after construction.
        /// </summary>
        public BXParam(string title, BXParamType type, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
        {
            this.category = category;
            this.Title = title;
            this.Type = type;
            // Goes through the property setter. Because selectedValue starts as null, any non-null
            // value marks the parameter dirty here.
            this.SelectedValue = value;
            this.value = value;
            this.Values = possibleValues == null ? new List<BXParamValue>() : new List<BXParamValue>(possibleValues);
            // Undoes the dirty mark set by the SelectedValue assignment above, so a freshly built
            // parameter starts clean.
            isDirty = false;
        }

        /// <summary>
        /// Runs the five-argument constructor first, then attaches the client-side action; the
        /// dirty flag stays false.
        /// </summary>
        public BXParam(string title, BXParamType type, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : this(title, type, value, category, possibleValues)
        {
            _clientSideAction = clientSideAction;
        }
        #endregion

        #region Properties
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            set
            {
                if (isDirty == value)
                    return;
                isDirty = value;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        public string DefaultValue
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Changing this marks the parameter dirty. Setting it back to the earlier value does not
        /// clear the flag.
        /// </summary>
        public string SelectedValue
        {
            get
            {
                return selectedValue;
            }
            set
            {
                // Ordinal, case-sensitive comparison that treats two nulls as equal. For example,
                // "Asc" to "asc" marks the parameter dirty, but null to null does not.
                if (!String.Equals(selectedValue, value))
                    isDirty = true;
                selectedValue = value;
            }
        }

        public bool RefreshOnDirty
        {
            get
            {
                return refreshdirty;
            }
            set
            {
                refreshdirty = value;
            }
        }

        /// <summary>
        /// The setter replaces the whole list without copying it, so the caller's list becomes this
        /// parameter's list.
        /// </summary>
        public List<BXParamValue> Values
        {
            get { return values; }
            set { values = value; }
        }

        public BXParamType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }
        /// <summary>
        /// Read-only, so the category can only come from the constructor.
        /// </summary>
        public BXCategory Category
        {
            get { return category; }
        }

        private bool _visible = true;
        public bool Visible 
        {
            get { return _visible; }
            set { _visible = value; }
        }

        public Nordenex.Components.Editor.ParamClientSideAction ClientSideAction 
        {
            get 
            {
                return _clientSideAction;
            }
            set 
            {
                _clientSideAction = value;
            }
        }
        #endregion

        [Obsolete("this method does nothing")]
        public void AdjustPresentation(BXComponent component)
        {
        }
    }

    /// <summary>
    /// Single-selection parameter whose choices are exactly two entries: the ascending one, then
    /// the descending one.
    /// </summary>
    public class BXParamSort : BXParam
    {
        const string Desc = "Desc";
        const string Asc = "Asc";
        /// <summary>
        /// The bool picks the initial value: true starts as "Desc" and false as "Asc". A null
        /// possible-values argument gives the base an empty list for the two entries added below.
        /// </summary>
        public BXParamSort(string title, bool desc, BXCategory category, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : base(title, BXParamType.SingleSelection, desc ? Desc : Asc, category, null, clientSideAction)
        {
            // Display texts come from the "main" module's localized messages. The stored values
            // are the same "Asc" and "Desc" constants used for the initial value.
            Values.Add(new BXParamValue(BXLoc.GetModuleMessage("main", "ParamSorting.Asc.Value"), Asc));
            Values.Add(new BXParamValue(BXLoc.GetModuleMessage("main", "ParamSorting.Desc.Value"), Desc));
        }

        public BXParamSort(string title, bool desc, BXCategory category) : this(title, desc, category, null) { }
        /// <summary>
        /// Without an explicit direction the sort defaults to descending.
        /// </summary>
        public BXParamSort(string title, BXCategory category) : this(title, true, category, null) { }
    }

    public class BXParamText : BXParam
    {
        public BXParamText(string title, string value, BXCategory category)
            : base(title, BXParamType.Text, value, category, null)
        {
        }
        public BXParamText(string title, string value, BXCategory category, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : base(title, BXParamType.Text, value, category, null, clientSideAction) { }
    }

    public class BXParamMultiSelection : BXParam
    {
        public BXParamMultiSelection(string title, string value, BXCategory category)
            : base(title, BXParamType.MultiSelection, value, category, null)
        {
        }
        public BXParamMultiSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
            : base(title, BXParamType.MultiSelection, value, category, possibleValues)
        {
        }
        public BXParamMultiSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : base(title, BXParamType.MultiSelection, value, category, possibleValues, clientSideAction) { }
    }

    public class BXParamMultiSelectionWithText : BXParam
    {
        public BXParamMultiSelectionWithText(string title, string value, BXCategory category)
            : base(title, BXParamType.MultiSelectionWithText, value, category, null)
        {
        }
        public BXParamMultiSelectionWithText(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
            : base(title, BXParamType.MultiSelectionWithText, value, category, possibleValues)
        {
        }
        public BXParamMultiSelectionWithText(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction)
            : base(title, BXParamType.MultiSelectionWithText, value, category, possibleValues, clientSideAction) { }
    }
}
