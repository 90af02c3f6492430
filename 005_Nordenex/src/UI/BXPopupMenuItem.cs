/*
 * Defines popup menu entries that serialize themselves into dictionaries with upper-case keys
 * (TEXT, TITLE, ONCLICK, ICONCLASS, ID and others) for the client-side menu. A BXPopupMenuItem
 * runs either a fixed client script or, when a server ClientClickEventHandler is set, a postback
 * reference. The page routes that postback to RaisePostBackEvent, which invokes the handler. With
 * async handling on, OnPreRender registers the item with the ScriptManager so that postback runs
 * asynchronously. BXPopupMenuItemContainer holds child entries and serializes them recursively
 * under MENU.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
	[ToolboxItem(false), ParseChildren(true), PersistChildren(false)]
	public class BXPopupMenuItem : BXPopupMenuBaseItem, IPostBackEventHandler
	{
		internal Table table;
		internal TableCell gutter;
		internal TableCell item;
		private string text = string.Empty;
		private string title = string.Empty;
		private string script = string.Empty;
		private string iconclass = string.Empty;
		private string gutterId = string.Empty;
        /// <summary>
        /// Matters only when ClientClickEventHandler is set; otherwise OnPreRender registers
        /// nothing.
        /// </summary>
        private bool mUseAsyncClientClickEventHandling;
		private string _backgroundImagePath = string.Empty;
		private bool mIsDefault;
        private EventHandler mClientClickEventHandler;

        public bool UseAsyncClientClickEventHandling
        {
            get { return mUseAsyncClientClickEventHandling; }
            set { mUseAsyncClientClickEventHandling = value; }
        }

        #region OnPreRender
        protected override void OnPreRender(EventArgs e)
        {
            // Registration makes the postback produced by CurrentClientClickScript asynchronous. A
            // page without a ScriptManager throws here.
            if (mClientClickEventHandler != null && mUseAsyncClientClickEventHandling)
            {
                ScriptManager sm = Page != null ? ScriptManager.GetCurrent(Page) : null;
                if (sm == null)
                    throw new InvalidOperationException("Could not get ScriptManager instance!");

                sm.RegisterAsyncPostBackControl(this);
            }
            base.OnPreRender(e);
        } 
        #endregion

		public BXPopupMenuItem()
		{
		}

		/// <summary>
		/// Takes the icon class and the display text from the standard operation lookups.
		/// </summary>
		public BXPopupMenuItem(BXComponentPopupMenuStandardOperation stdOperation)
		{
			IconCssClass = BXComponentPopupMenuInfo.StandardOperationIconCssClass(stdOperation);
			Text = BXComponentPopupMenuInfo.StandardOperationName(stdOperation);
		}

		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(""), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Text
		{
			get { return text; }
			set { text = value; }
		}


		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		public string Title
		{
			get { return title; }
			set { title = value; }
		}


		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		public string ClientClickScript
		{
			get { return script; }
			set { script = value; }
		}


		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		public string IconCssClass
		{
			get { return iconclass; }
			set { iconclass = value; }
		}


		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		public string GutterID
		{
			get { return gutterId; }
			set { gutterId = value; }
		}

		public string BackgroundImagePath
		{
			get { return _backgroundImagePath; }
			set { _backgroundImagePath = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		public bool IsDefault
		{
			get { return mIsDefault; }
			set { mIsDefault = value; }
		}


		#region SerializeParameters
		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> r = new Dictionary<string, object>();

			// DEFAULT is written only when true, never as false.
			if (IsDefault)
				r["DEFAULT"] = true;

			// TEXT is always present, as "" when empty. TITLE is added only when non-empty. Both
			// are passed through JSHEncode.
			r["TEXT"] = string.IsNullOrEmpty(Text) ? string.Empty : BXJSUtility.JSHEncode(Text);
			if (!string.IsNullOrEmpty(Title))
				r["TITLE"] = BXJSUtility.JSHEncode(Title);

			string currentCCScript = CurrentClientClickScript;
			// ONCLICK is written as is, without JSHEncode.
			if (!string.IsNullOrEmpty(currentCCScript))
				r["ONCLICK"] = currentCCScript;

			if (!string.IsNullOrEmpty(BackgroundImagePath))
				r["BACKGROUND_IMAGE"] = (VirtualPathUtility.IsAppRelative(BackgroundImagePath)) ? VirtualPathUtility.ToAbsolute(BackgroundImagePath) : BackgroundImagePath;

			if (!string.IsNullOrEmpty(IconCssClass))
				r["ICONCLASS"] = IconCssClass;

			// GutterID is serialized under the key ID.
			if (!string.IsNullOrEmpty(GutterID))
				r["ID"] = GutterID;

			return r;
		}
        public EventHandler ClientClickEventHandler
        {
            get
            {
                return mClientClickEventHandler;
            }
            set
            {
                mClientClickEventHandler = value;
            }
        }
        public string CurrentClientClickScript
        {
            get
            {
                // An explicit script takes precedence. When both a script and a handler are set,
                // clicking this item never reaches the server handler.
                if (!string.IsNullOrEmpty(ClientClickScript))
                    return ClientClickScript;
                // Для корректного вывода ClientClickScript
                if (ClientClickEventHandler != null)
                {
                    ClientScriptManager cs = this.Page != null ? this.Page.ClientScript : null;
                    if (cs == null)
                        throw new InvalidOperationException("Could not find ClientScriptManager!");
                    // Uses an empty postback argument, which RaisePostBackEvent ignores. Requires
                    // the item to be on a Page.
                    return cs.GetPostBackEventReference(this, "");
                }
                return String.Empty;
            }
        }

        #endregion




        #region IPostBackEventHandler Members
        // Вызов серверного OnClick
        public void RaisePostBackEvent(string eventArgument)
        {
            // With no handler set, the postback is a no-op.
            if (mClientClickEventHandler != null)
            {
                EventArgs e = new EventArgs();
                mClientClickEventHandler(this, e);
            }
        }
        #endregion
    }

	[ToolboxItem(false), ParseChildren(true), PersistChildren(false)]
	public class BXPopupMenuItemContainer : BXPopupMenuBaseItem
	{

		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(""), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		private string mText = string.Empty;

		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		private string mIconCssClass = string.Empty;

		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		private string mGutterId = string.Empty;

		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("")]
		private string mTitle = string.Empty;

		private List<BXPopupMenuBaseItem> mItems;

		public BXPopupMenuItemContainer()
		{
		}

		public string Text
		{
			get { return mText; }
			set { mText = value; }
		}

		public string IconCssClass
		{
			get { return mIconCssClass; }
			set { mIconCssClass = value; }
		}

		public string GutterID
		{
			get { return mGutterId; }
			set { mGutterId = value; }
		}

		public string Title
		{
			get { return mTitle; }
			set { mTitle = value; }
		}

		/// <summary>
		/// Created on first access. ItemsCount reads the count without creating the list.
		/// </summary>
		public List<BXPopupMenuBaseItem> Items
		{
			get
			{
				if (mItems == null)
				{
					mItems = new List<BXPopupMenuBaseItem>();
				}
				return mItems;
			}
		}
		public int ItemsCount
		{
			get
			{
				if (mItems == null)
				{
					return 0;
				}
				return mItems.Count;
			}
		}

		/// <summary>
		/// Writes the same TEXT, TITLE, ICONCLASS and ID keys as a single item. Children are
		/// serialized through their own SerializeParameters into an array under MENU, so nested
		/// containers produce nested menus. MENU is omitted when there are no children.
		/// </summary>
		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> r = new Dictionary<string, object>();
			r["TEXT"] = string.IsNullOrEmpty(Text) ? string.Empty : BXJSUtility.JSHEncode(Text);
			if (!string.IsNullOrEmpty(Title))
				r["TITLE"] = BXJSUtility.JSHEncode(Title);

			if (!string.IsNullOrEmpty(IconCssClass))
				r["ICONCLASS"] = IconCssClass;

			if (!string.IsNullOrEmpty(GutterID))
				r["ID"] = GutterID;

			int count = (mItems != null) ? mItems.Count : 0;
			if (count > 0)
			{
				Dictionary<string, object>[] subMenu = new Dictionary<string, object>[count];
				for (int i = 0; i < count; i++)
				{
					subMenu[i] = mItems[i].SerializeParameters();
				}
				r["MENU"] = subMenu;
			}

			return r;
		}
	}
}
