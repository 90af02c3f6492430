/*
 * Wraps a component for page editing. OnInit puts the component inside a DIV child, places a
 * toolbar for it in a conditionally updating UpdatePanel held by the page's template requisite,
 * and hooks the toolbar's menu building to the Load event of an empty child control. In design
 * mode, Render surrounds the output with a wrapper div. OnPreRender registers startup scripts that
 * attach the highlighter and the client-side panel to that wrapper's id. When the component's
 * Component is null, it also adds a tooltip and a double-click handler.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.Services;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	internal class BXComponentPanel: Control
	{
		#region Static
		#endregion

		#region Fields

		private BXComponent component;
		private TemplateRequisite templateRequisite;
		private IncludeComponent includeComponent;
		private BXComponentToolbar mToolBar;
		private UpdatePanel mUpdatePanel;
		private System.Web.UI.HtmlControls.HtmlGenericControl mComponentWrapper;

		#endregion

		#region Constructor

		public BXComponentPanel(BXComponent component, IncludeComponent includeComponent)
		{
			if (component == null)
			{
				throw new ArgumentNullException("component");
			}

			if (includeComponent == null)
			{
				throw new ArgumentNullException("includeComponent");
			}

			this.component = component;
			this.includeComponent = includeComponent;
		}
		#endregion

		#region Properties/Events
		#endregion

		#region Methods
		private string GetWrapperClientID()
		{
			// Render and OnPreRender share this, so the scripts target the div id that is actually
			// written; for example, ClientID "ctl00_c1" gives "Wrapper_ctl00_c1".
			return "Wrapper_" + ClientID;
		}

		private void RenderBeginBox(HtmlTextWriter writer)
		{
			string id = GetWrapperClientID();

			writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
			writer.AddAttribute(HtmlTextWriterAttribute.Name, id);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-component-wrapper");

			// Closed by the RenderEndTag call in Render after the children have rendered.
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			bool designMode = BXConfigurationUtility.IsDesignMode;
			if (designMode)
			{
				RenderBeginBox(writer);
			}

			base.Render(writer);

			if (designMode)
			{
				writer.RenderEndTag();
			}
		}

		protected override void OnInit(EventArgs e)
		{
			templateRequisite = TemplateRequisite.GetCurrent(Page);
			// Without a template requisite, no toolbar or wrapper is created and base.OnInit is
			// skipped; mToolBar then stays null, so OnPreRender returns at once.
			if (templateRequisite == null)
			{
				return;
			}

			templateRequisite.RequireScriptManager();

			mUpdatePanel = new UpdatePanel();
			mUpdatePanel.UpdateMode = UpdatePanelUpdateMode.Conditional;
			templateRequisite.ComponentPanelPlaceHolder.Controls.Add(mUpdatePanel);

			mComponentWrapper = new HtmlGenericControl("DIV");
			mComponentWrapper.Controls.Add(component);
			this.Controls.Add(mComponentWrapper);
			mToolBar = new BXComponentToolbar(component, this, includeComponent);
			// The toolbar goes into the update panel held by the template requisite, not into this
			// control.
			mUpdatePanel.ContentTemplateContainer.Controls.Add(this.mToolBar);
			Control emptyPlaceholder = new Control();
			this.Controls.Add(emptyPlaceholder);
			// Building the menu in a child's Load handler puts it off until the page's load phase,
			// after OnInit has finished.
			emptyPlaceholder.Load += this.mToolBar.ConstructMenu;

			base.OnInit(e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (mToolBar == null)
			{
				return;
			}

			string title, dblClickEvent;

			// With no default action, no scripts are registered and base.OnPreRender is not
			// reached.
			if (!mToolBar.TryGetDefaultAction(out title, out dblClickEvent))
			{
				return;
			}

			ClientScriptManager manager = Page != null ? Page.ClientScript : null;
			if (manager == null)
			{
				throw new InvalidOperationException("Could not find ClientScriptManager!");
			}

			if (mComponentWrapper == null)
			{
				throw new InvalidOperationException("Could not find ComponentWrapper!");
			}

			string highlightIDRaw = GetWrapperClientID();
			string panelID = mToolBar.ClientID;
			if (component.Component == null)
			{
				// Nordenex.ComponentPanel.Create = function(id, highlightID, initPoint)
				// Create styled componentpanel menu and element highlighter
				manager.RegisterStartupScript(
					this.GetType(), this.ClientID,
					string.Format(@"var {0}_elem = document.getElementById(""{0}"");
if({0}_elem){{ {0}_elem.title = ""{2} {3}"";
{0}_elem.ondblclick = function(){{ {1} }}; }};
",
					mComponentWrapper.ClientID,
					dblClickEvent,
					BXLoc.GetModuleMessage("main", "ComponentPanel.DoubleClickTo"),
					HttpUtility.HtmlAttributeEncode(title)
				), true);

				// Each script is keyed by this type plus its own id, and ClientScriptManager
				// ignores a second registration with the same key, so each script is added once
				// per page.
				manager.RegisterStartupScript(
					this.GetType(), highlightIDRaw,
					string.Format("Nordenex.ElementHighlighter.create(\"{0}\", true);",
					HttpUtility.HtmlAttributeEncode(highlightIDRaw)), true);

				manager.RegisterStartupScript(
					this.GetType(), panelID,
					string.Format("Nordenex.ComponentPanel.create(\"{0}\", \"{1}\");",
					HttpUtility.HtmlAttributeEncode(panelID),
					HttpUtility.HtmlAttributeEncode(highlightIDRaw)),
					true);
			}
			else
			{
				// With a non-null Component, only the highlighter and the panel are created, with
				// the panel given an explicit origin point and no tooltip or double-click handler.
				manager.RegisterStartupScript(
					this.GetType(), highlightIDRaw,
					string.Format("Nordenex.ElementHighlighter.create(\"{0}\");",
					HttpUtility.HtmlAttributeEncode(highlightIDRaw)
				), true);

				manager.RegisterStartupScript(
					this.GetType(), panelID,
					string.Format("Nordenex.ComponentPanel.create(\"{0}\", \"{1}\", Nordenex.Point.create(0, 0));",
					HttpUtility.HtmlAttributeEncode(panelID),
					HttpUtility.HtmlAttributeEncode(highlightIDRaw)
				), true);
			}
			base.OnPreRender(e);
		}
		#endregion
	}
}
