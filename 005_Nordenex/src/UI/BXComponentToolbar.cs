/*
 * Builds and renders the small draggable toolbar for one component on a page. The toolbar's middle
 * cell opens a popup menu of actions, and a hint shows the component's title, name and
 * description. ConstructMenu has to run before Render, because it fills the menu and sets
 * mPopupMenuInfo, which Render reads for the icon class. If ConstructMenu produces no items, the
 * control hides itself. The first clickable item becomes the default, and its script is also bound
 * to double-click on the outer div. On load, the control registers a handler that adds an
 * edit-parameters entry to the public panel's Components menu.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web;
using System.Web.UI.WebControls;
using System.Collections.Generic;

using Nordenex;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.UI.Popup;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Configuration;
using Nordenex.Modules;

namespace Nordenex.UI
{
	/// <summary>
	/// Panel controlling one component on the page
	/// </summary>
	/// <seealso cref="BXComponentPanel"/>
    [ToolboxItem(false)]
    internal class BXComponentToolbar : Control
    {
        private BXComponent component;
        private BXComponentPanel mPanel;
        private BXPopupMenuV2 mPopupMenu;
        private BXHint mHint;
        /// <summary>
        /// Set by ConstructMenu and read by Render for the icon class; null until ConstructMenu has
        /// run.
        /// </summary>
        private BXComponentPopupMenuInfo mPopupMenuInfo;
        private IncludeComponent mIncludeComponent;


        /// <summary>
        /// Rejects null arguments, then creates the popup menu and the hint as child controls; the
        /// hint's ID extends the component's client ID, so each component gets its own hint ID.
        /// </summary>
        public BXComponentToolbar(BXComponent component, BXComponentPanel panel, IncludeComponent includeComponent)
        {
            if (component == null)
                throw new ArgumentNullException("component");
            if (panel == null)
                throw new ArgumentNullException("panel");
            if (includeComponent == null)
                throw new ArgumentNullException("includeComponent");
            this.component = component;
            this.mPanel = panel;
            this.mIncludeComponent = includeComponent;
            this.mPopupMenu = new BXPopupMenuV2();
            this.Controls.Add(this.mPopupMenu);
            this.mHint = new BXHint();
            this.mHint.ID = component.ClientID + ClientIDSeparator + "Hint";
            this.mHint.Charge = this;
            // Runs before Title, Name and Description are read for the hint content below.
            component.EnsureComponentDefinitionPreloaded();
            // Each value is HTML-encoded because the hint content is markup; a title containing <
            // is shown literally instead of opening a tag.
            this.mHint.Content = string.Format("<b>{0}</b><br/>({1})<br/>{2}", HttpUtility.HtmlEncode(component.Title), HttpUtility.HtmlEncode(component.Name), HttpUtility.HtmlEncode(component.Description));
            this.Controls.Add(this.mHint);
        }

        public void ConstructMenu(object sender, EventArgs e)
        {
            // Throws when the component has no popup menu info; the value is kept in the field for
            // Render.
            mPopupMenuInfo = component.PopupMenuInfo;
            if (mPopupMenuInfo == null)
                throw new InvalidOperationException("Could not find component popup menu info!");

            List<BXPopupMenuBaseItem> items = new List<BXPopupMenuBaseItem>();

            // Standard operations are offered only in configurator mode and only when at least one
            // is supported; the custom items further down are requested in every mode.
            if (ShowMode == BXShowMode.Configurator && mPopupMenuInfo.SupportedOperations != BXComponentPopupMenuStandardOperation.None)
            {
                if (mPopupMenuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditParameters))
                {
                    BXPopupMenuItem editItem = new BXPopupMenuItem(BXComponentPopupMenuStandardOperation.EditParameters);
                    items.Add(editItem);
                    // The dialog URL carries the component ID and the app-relative path of the
                    // template that holds the include, both URL-encoded.
                    editItem.ClientClickScript = string.Format("jsPopup.ShowDialog('{0}?id={1}&path={2}', {{}})", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/EditComponentParameters.aspx"), HttpUtility.UrlEncode(component.ID), HttpUtility.UrlEncode(mIncludeComponent.TemplateControl.AppRelativeVirtualPath));
                }
                if (mPopupMenuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.CopyTemplate))
                {
                    BXPopupMenuItem copyTemplItem = new BXPopupMenuItem(BXComponentPopupMenuStandardOperation.CopyTemplate);
                    items.Add(copyTemplItem);
                    // Unlike the edit-parameters item, the whole URL is passed through
                    // BXJSUtility.Encode before it goes inside the quoted script string, and
                    // back_url carries the current raw request URL.
                    copyTemplItem.ClientClickScript = string.Format("jsPopup.ShowDialog('{0}', {{}})", BXJSUtility.Encode(string.Format("{0}?id={1}&path={2}&{3}={4}", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/CopyComponentTemplate.aspx"), HttpUtility.UrlEncode(component.ID), HttpUtility.UrlEncode(mIncludeComponent.TemplateControl.AppRelativeVirtualPath), "back_url", HttpUtility.UrlEncode(Context.Request.RawUrl))));
                }
                if (mPopupMenuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditTemplate))
                {
                    BXPopupMenuItem editTemplItem = new BXPopupMenuItem(BXComponentPopupMenuStandardOperation.EditTemplate);
                    items.Add(editTemplItem);
                    editTemplItem.ClientClickScript = string.Format("jsUtils.Redirect(arguments, '{0}')", BXJSUtility.Encode(string.Format("{0}?path={1}&{2}={3}", BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"), HttpUtility.UrlEncode(component.TemplatePath), "back_url", HttpUtility.UrlEncode(Context.Request.RawUrl))));
                }
                if (mPopupMenuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditCssFile))
                {
                    BXPopupMenuItem editTemplItem = new BXPopupMenuItem(BXComponentPopupMenuStandardOperation.EditCssFile);
                    items.Add(editTemplItem);
                    // Opens the same file editor as the template item, but on style.css inside the
                    // component's template folder.
                    editTemplItem.ClientClickScript = string.Format("jsUtils.Redirect(arguments, '{0}')", BXJSUtility.Encode(string.Format("{0}?path={1}&{2}={3}", BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"), HttpUtility.UrlEncode(BXPath.Combine(component.TemplateFolder, "style.css")), "back_url", HttpUtility.UrlEncode(Context.Request.RawUrl))));
                }
                if (mPopupMenuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.RefreshCache))
                {
                    BXPopupMenuItem refreshCacheItem = new BXPopupMenuItem(BXComponentPopupMenuStandardOperation.RefreshCache);
                    items.Add(refreshCacheItem);
                    // Bound to the ClearCache method rather than to a client script.
                    refreshCacheItem.ClientClickEventHandler = ClearCache;
                }
            }
            // Custom items come from an optional delegate that is given the show mode; a null
            // delegate, a null result or an empty array adds nothing.
            BXPopupMenuBaseItem[] custItems = mPopupMenuInfo.CreateCustomPopupMenuItems != null ? mPopupMenuInfo.CreateCustomPopupMenuItems(ShowMode) : null;
            if (custItems != null && custItems.Length > 0)
            {
                // The separator is added only when standard items come before the custom ones, so
                // this code never puts a separator first.
                if (items.Count > 0)
                {
                    items.Add(new BXPopupMenuSeparator());
                }
                items.AddRange(custItems);
            }
            //Create popup menu
            int count = items.Count;
            if (count > 0)
            {
                bool flag = false;
                // When a template requisite exists, each item's ID is made unique against the
                // controls it already contains.
                TemplateRequisite templRequisite = TemplateRequisite.GetCurrent(Page);
                for (int i = 0; i < count; i++)
                {
                    BXPopupMenuBaseItem item = items[i];
                    if (templRequisite != null)
                    {
                        if (!string.IsNullOrEmpty(item.ID))
                        {
                            string idNoDigits = null, idDigits;
                            int suffNum = 1;
                            // Appends _1, _2 and so on to the original ID until no control
                            // matches. If Edit and Edit_1 both exist, the item becomes Edit_2.
                            // idNoDigits is fixed on the first pass, so suffixes never stack up.
                            while (templRequisite.FindControl(item.ID) != null)
                            {
                                idDigits = suffNum.ToString();
                                if (idNoDigits == null)
                                    idNoDigits = item.ID + "_";
                                item.ID = idNoDigits + idDigits;
                                suffNum++;
                            }
                        }
                    }
                    this.mPopupMenu.AddItem(item);
                    // Only the first BXPopupMenuItem becomes the default; separators and other
                    // base items are skipped. TryGetDefaultAction later finds the default through
                    // this flag.
                    if (!flag)
                    {
                        BXPopupMenuItem menuItem = item as BXPopupMenuItem;
                        if (menuItem != null)
                        {
                            menuItem.IsDefault = true;
                            flag = true;
                        }
                    }
                }
            }            
            // Checks the menu's own item count rather than the local list, and hides the whole
            // toolbar when it has nothing to show.
            if (mPopupMenu.ItemCount == 0)
            {
                Visible = false;
                return;
            }
        }

        /// <summary>
        /// Server-side handler for the refresh-cache item; it hands the work to the component.
        /// </summary>
        public void ClearCache(object sender, EventArgs e)
        {
            component.ClearCache();
        }

        /// <summary>
        /// Returns an empty string when the menu has no default item.
        /// </summary>
        public string GetDefaultActionClientScript()
        {
            string caption, clientScript;
            TryGetDefaultAction(out caption, out clientScript);
            return clientScript;
        }

        /// <summary>
        /// Scans the menu items in order and reports the first one marked as default. When none is
        /// found or the menu is null, it returns false and sets both outputs to empty strings.
        /// </summary>
        public bool TryGetDefaultAction(out string caption, out string clientScript)
        {
            var items = mPopupMenu != null ? mPopupMenu.Items : null;
            int count = items != null ? items.Length : 0;
            BXPopupMenuItem item;
            for (int i = 0; i < count; i++)
            {
                item = items[i] as BXPopupMenuItem;
                if (item != null && item.IsDefault)
                {
                    caption = item.Text;
                    clientScript = item.CurrentClientClickScript;
                    return true;
                }
            }
            caption = string.Empty;
            clientScript = string.Empty;
            return false;
        }

        /// <summary>
        /// Reads the configured show mode on first use and caches it in the nullable field for
        /// later calls on this instance.
        /// </summary>
        private BXShowMode ShowMode { get { return (BXShowMode)(mShowMode ?? (mShowMode = BXConfigurationUtility.ShowMode)); } }
        private BXShowMode? mShowMode = null;

        protected override void OnLoad(EventArgs e)
        {
            // Registers PopulatePublicPanelMenu under the public panel's populate-menu event name
            // each time the control loads.
            BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.PopulateMenu", PopulatePublicPanelMenu);
        }

        /// <summary>
        /// Needs ShowMode in the command parameters and a SectionList command result. It throws
        /// InvalidOperationException when either is missing or null, and a cast fails if a value
        /// has another type.
        /// </summary>
        private void PopulatePublicPanelMenu(BXCommand command)
        {
            const string key = "ShowMode";
            object obj;
            if (!command.Parameters.TryGetValue(key, out obj))
                throw new InvalidOperationException(string.Format("Could not find '{0}' in command parameters!", key));
            BXShowMode showMode = (BXShowMode)obj;

            BXCommandResult cmdResult;
            if (!command.CommandResultDictionary.TryGetValue("SectionList", out cmdResult))
                throw new InvalidOperationException("Could not find section list!");
            if (cmdResult == null)
                throw new InvalidOperationException("Result for section list is not defined!");
            BXPublicPanelMenuSectionList sectionList = (BXPublicPanelMenuSectionList)cmdResult.Result;
            if (sectionList == null)
                throw new InvalidOperationException("Section list is not defined!");

            // Adds an entry only in configurator mode, only when component.Component is null, and
            // only when the current principal may perform WriteExecutable on the page's file.
            if (showMode == BXShowMode.Configurator && component.Component == null && BXPrincipal.Current.IsCanOperateFile(Page.AppRelativeVirtualPath, "WriteExecutable"))
            {
                BXPublicPanelMenu menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.ComponentGeneralComponent, sectionList);
                if (menu == null)
                    throw new InvalidOperationException("Could not find Components menu!");
                BXPopupMenuV2 popupMenu = menu.PopupMenu;
                // Creates and attaches a popup menu when the Components menu does not have one
                // yet.
                if (popupMenu == null)
                    popupMenu = menu.PopupMenu = new BXPopupMenuV2();
                BXPopupMenuItem item = new BXPopupMenuItem();
                popupMenu.AddItem(item);
                item.Text = component.Title;
                // The tooltip joins the standard edit-parameters name with the quoted title; the
                // icon and click script match the toolbar's own edit-parameters item.
                item.Title = string.Format("{0} '{1}'", BXComponentPopupMenuInfo.StandardOperationName(BXComponentPopupMenuStandardOperation.EditParameters), component.Title);
                item.IconCssClass = BXComponentPopupMenuInfo.StandardOperationIconCssClass(BXComponentPopupMenuStandardOperation.EditParameters);
                item.ClientClickScript = string.Format("jsPopup.ShowDialog('{0}?id={1}&path={2}', {{}})", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/EditComponentParameters.aspx"), HttpUtility.UrlEncode(component.ID), HttpUtility.UrlEncode(mIncludeComponent.TemplateControl.AppRelativeVirtualPath));
            }
        }

        // Styles
        public static string DefaultCssClass
        {
            get { return "bx-component-panel"; }
        }

        /// <summary>
        /// Starts as DefaultCssClass and becomes the class of the outer div in Render.
        /// </summary>
        private string _cssClass = DefaultCssClass;
        public string CssClass
        {
            get { return _cssClass; }
            set { _cssClass = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The outer div takes the control's client ID; the content cell's ID adds a separator
            // and "content" to it.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, this.CssClass);
            string caption, clientScript;
            if (TryGetDefaultAction(out caption, out clientScript))
            {
                // The true argument makes the writer HTML-encode the script inside the attribute
                // value.
                writer.AddAttribute("ondblclick", clientScript, true);
            }
            // Pins the div to top 0 when the component has a Component value.
            if (component.Component != null)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Top, Unit.Pixel(0).ToString());
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-left");

            // The left cell passes the mouse event and itself to jsPopup.DragPanel on mouse-down.
            writer.AddAttribute("onmousedown", "jsPopup.DragPanel(arguments[0], this);");

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-middle");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty left");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-middle");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID + ClientIDSeparator + "content");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-icon-cont");
            // On hover, swaps bx-panel-icon-cont for its -hover form, returning early if a hover
            // class is already present; onmouseout swaps it back.
            writer.AddAttribute("onmouseover", "if((/.*-hover*./gi).test(this.className)) return; this.className = this.className.replace(/\\s*bx-panel-icon-cont/ig, 'bx-panel-icon-cont-hover')");
            writer.AddAttribute("onmouseout", "this.className = this.className.replace(/\\s*bx-panel-icon-cont-hover/ig, 'bx-panel-icon-cont')");
            // On click, freezes the hint, opens the popup menu anchored to this div with zero
            // offsets, and passes a callback that unfreezes the hint.
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format(
                "{0}.Freeze(); {1}.ShowMenu(this, null, false, {{top:0, bottom:0, left:0, right:0}}, function(){{{0}.UnFreeze();}});"
                , this.mHint.ClientID, this.mPopupMenu.ClientID));
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            // The icon class comes from mPopupMenuInfo, so ConstructMenu must already have set it.
            writer.AddAttribute(HtmlTextWriterAttribute.Class, string.Format("bx-panel-icon {0}", mPopupMenuInfo.GetButton4OpenPopupMenuIconCssClass(ShowMode)));
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-middle");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty bx-panel-right");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-right");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();

            // Closes the tr, tbody, table and outer div, in that order.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();

            // The child controls, the popup menu and the hint, are written after the outer div
            // closes, not inside it.
            RenderChildren(writer);
        }
    }
}
