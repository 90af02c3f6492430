using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Permissions;
using System.Collections;
using System.ComponentModel;
using System.Web.Compilation;
using Nordenex;
using System.ComponentModel.Design;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
    /// <summary>
    /// Класс упраляющий настране фильтра в админке
    /// </summary>
    [ParseChildren(false)]
    [PersistChildren(true)]
    [DefaultEvent("OnBuildFilter")]
    [ToolboxItem(false)]
    public class BXCustomAdminFilter : BXAdminFilterBaseItem, INamingContainer
    {

        #region Nested Types

        /// <summary>
        /// Carries the filter items that OnBuildFilter handlers add. It starts empty, so
        /// BuildFilter returns an empty array when no handler is attached.
        /// </summary>
        public class BuildFilterEventArgs : EventArgs
        {
            internal BXFormFilter result = new BXFormFilter();
            public BXFormFilter Result { get { return result; } }
        }

        /// <summary>
        /// Passes the state dictionary to OnSaveState and OnLoadState handlers. The handlers read
        /// or fill the same instance that the page stores.
        /// </summary>
        public class StateEventArgs : EventArgs
        {
            private IDictionary state;
            public IDictionary State
            {
                get { return state; }
            }

            public StateEventArgs(IDictionary state)
            {
                this.state = state;
            }
        }
        #endregion

        #region Events

        public event EventHandler<BuildFilterEventArgs> OnBuildFilter;
        public event EventHandler OnReset;
        public event EventHandler<StateEventArgs> OnSaveState;
        public event EventHandler<StateEventArgs> OnLoadState;

        #endregion

        #region Properties

        /// <summary>
        ///  Дочерние контролы.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [NotifyParentProperty(true)]
        public override ControlCollection Controls
        {
            get
            {
                return base.Controls;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Метод возвращает данные для фильтра
        /// </summary>
        public override BXFormFilterItem[] BuildFilter()
        {
            // A fresh args object is made on every call, so items from an earlier build never
            // carry over into this one.
            BuildFilterEventArgs args = new BuildFilterEventArgs();
            if (OnBuildFilter != null)
                OnBuildFilter(this, args);
            return args.result.ToArray();
        }

        /// <summary>
        /// Метод вызывается страницей для установки состояния фильтра из запроса
        /// </summary>
        public override bool InitValue()
        {
            // Always returns false. This control takes no filter state from the request itself;
            // any restore goes through LoadState.
            return false;
        }

        /// <summary>
        /// Метод вызывается страницей при сбросе фильтра, устанавливает фильтра в состояние "по умолчанию"
        /// </summary>
        public override void Reset()
        {
            if (OnReset != null)
                OnReset(this, new EventArgs());
        }

        /// <summary>
        /// Метод вызывается страницей для сохранения состояния страницы между выполнениями postback на страницу
        /// возвращает сохраняемое состояние
        /// </summary>
        public override IDictionary SaveState()
        {
            // Handlers fill this empty dictionary in place. With no handler attached the page
            // still gets a non-null, empty dictionary to store.
            StateEventArgs args = new StateEventArgs(new Dictionary<object, object>());
            if (OnSaveState != null)
                OnSaveState(this, args);
            return args.State;
        }

        /// <summary>
        /// Метод вызывается страницей для востановления состояния, сохраненного ранее SaveState
        /// </summary>
        public override void LoadState(IDictionary state)
        {
            // The dictionary is passed through as given, with no null check. Handlers must cope
            // with whatever SaveState produced earlier.
            StateEventArgs args = new StateEventArgs(state);
            if (OnLoadState != null)
                OnLoadState(this, args);
        }
        #endregion
    }
}
