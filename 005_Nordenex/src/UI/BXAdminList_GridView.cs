/*
 * Carries a popup-menu command on an admin grid down to the row it was raised for, and gives each
 * row its own menu data. The event args are built from a CommandItemEventArgs. TryParseArguments
 * then takes a row index from the first command argument, and LoadRowArgument uses that index to
 * pick up the matching row's RowArgument, so the two must be called in that order. The row class
 * holds the popup menu, the allowed command IDs, a row argument and a lazily created dictionary.
 * It can also turn its allowed commands into a JSON array of menu positions.
 */
using Nordenex.UI;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
    public class BXPopupMenuClickEventArgs : CommandItemEventArgs
    {
        public int EventRowIndex
        {
            get { return _eventRowIndex; }
        }

        public object PopupSender// parent control for bx set command handlers
        {
            get { return _popupSender; }
        }

        public object RowArgument
        {
            get { return _rowArgument; }
        }

        public bool Cancel//to cancel other handlers
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
        #region privateFields

        private int _eventRowIndex;
        private bool _cancel;
        private object _popupSender;
        private object _rowArgument;
        #endregion
        /// <summary>
        /// The base constructor casts CommandArgument to string, so a non-string argument throws
        /// InvalidCastException. The argument array is copied from e.
        /// </summary>
        public BXPopupMenuClickEventArgs(CommandItemEventArgs e, object XPopupSender)
            : base(e.CommandName, (string)e.CommandArgument)
        {
            this.Cancel = false;
            _popupSender = XPopupSender;
            if (e == null) throw new InvalidOperationException();
            ArgsArray = e.GetEventArgsArray();
        }

        /// <summary>
        /// Only the first argument is read, and it is parsed as a short. Non-numeric or
        /// out-of-range text, such as "70000", makes TryParse return 0, so the index becomes 0. A
        /// null or empty array leaves the previous index in place, which is 0 by default.
        /// </summary>
        public void TryParseArguments()
        {
            if (GetEventArgsArray() != null && GetEventArgsArray().Length > 0)
            {
                short eventRowIndex;
                short.TryParse(GetEventArgsArray()[0], out eventRowIndex);
                _eventRowIndex = eventRowIndex;
            }
        }

        /// <summary>
        /// The argument is reset first so that a value from an earlier lookup never survives. An
        /// out-of-range index, a null collection or a row that isn't a BXGridViewRow all leave it
        /// null.
        /// </summary>
        public void LoadRowArgument(GridViewRowCollection gvrc)
        {
            _rowArgument = null;
            if (gvrc == null) return;
            if (EventRowIndex >= 0 && EventRowIndex < gvrc.Count)
            {
                BXGridViewRow gvRow = gvrc[EventRowIndex] as BXGridViewRow;
                if (gvRow != null)
                    _rowArgument = gvRow.RowArgument;
            }

        }
    }

    public class BXGridViewRow : GridViewRow
    {
        public BXPopupPanel PopupMenu;  // any user object
        public object RowArgument;      // any user object
        public string[] AllowedCommandsList;

        /// <summary>
        ///  The Customizable dictionary of arbitrary objects (for row specified behavior)
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> UserData
        {
            get
            {
                // The dictionary is created on first access, and userDataCreated records that this
                // has happened.
                if (this.userData == null)
                {
                    this.userDataCreated = true;
                    this.userData = new System.Collections.Generic.Dictionary<string, object>();
                }
                return userData;
            }
        }
        internal bool userDataCreated = false;

        #region userData
        private System.Collections.Generic.Dictionary<string, object> userData; // The Customizable dictionary of arbitrary objects
        #endregion userData

        public BXGridViewRow(int rowIndex, int dataItemIndex,
            DataControlRowType rowType, DataControlRowState rowState)
            : base(rowIndex, dataItemIndex, rowType, rowState)
        {
            this.PopupMenu = null;
            this.RowArgument = null;
            this.AllowedCommandsList = null;
        }

        public string JSONSerializeCommandsList()
        {
            // Returns an empty string, not "[]", when the menu has no commands or no allowed list
            // is set.
            if (this.PopupMenu == null || this.PopupMenu.Commands.Count == 0 ||
                this.AllowedCommandsList == null || this.AllowedCommandsList.Length == 0) return string.Empty;
            System.Collections.Generic.List<string> m = new System.Collections.Generic.List<string>();
            foreach (string command in this.AllowedCommandsList)
            {
                // An empty ID becomes a "-1" marker. Any other ID records the index of the first
                // non-separator command with that UserCommandId, and an ID that matches nothing
                // adds no entry.
                if (string.IsNullOrEmpty(command)) m.Add("-1");
                else
                {
                    int mi;
                    for (mi = 0; mi < this.PopupMenu.Commands.Count; mi++)
                    {
                        CommandItem item = this.PopupMenu.Commands[mi];
                        if (item.ItemCommandType != CommandItem.CommandType.Separator && command == item.UserCommandId)
                        {
                            m.Add(mi.ToString());
                            break;
                        }
                    }
                }
            }
            // Drops markers at either end and collapses runs of markers into one. For example,
            // ["-1","0","-1","-1","2","-1"] becomes [0,-1,2]. The i == m.Count - 1 test runs
            // before m[i + 1] is read, which keeps the index in range.
            int i = 0;
            while (i < m.Count)
            {
                if (m[i] == "-1" && (i==0 || i == m.Count - 1 ||  m[i - 1] == "-1" || m[i + 1] == "-1"))
                {
                    m.RemoveAt(i);
                    continue;
                }
                i++;
            }
            return "[" + string.Join(",",m.ToArray()) + "]";
        }
    }
}
