using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Base of the site's public pages: shows them in the master page of the current site
	/// template, writes the page keywords into the head and, for users who may change the site,
	/// puts the public panel at the top of the form.
	/// </summary>
	public class BXPublicPage : BXPage
	{
		private PublicPanel panel;

		/// <summary>
		/// Lets a page set its own keywords over the site's ones; pages override it.
		/// </summary>
		public virtual void SetPageKeywords(IDictionary<string, string> keywords)
		{
		}

		protected override void OnPreInit(EventArgs e)
		{
			base.OnPreInit(e);
			MasterPageFile = BXSite.GetTemplatePath(Context);
		}

		/// <summary>
		/// The panel's place is made in every request of a signed-in user, so the form's children
		/// keep their order; the panel itself is built once the page's controls are loaded.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			BXPrincipal principal = Context.User as BXPrincipal;
			if (Form == null || principal == null || !principal.Identity.IsAuthenticated)
				return;

			panel = new PublicPanel();
			panel.ID = "PublicPanel";
			Form.Controls.AddAt(0, panel);

			Control loader = new Control();
			Form.Controls.Add(loader);
			loader.Load += BuildPublicPanel;
		}

		/// <summary>
		/// Lets the listeners of the public panel create and fill its menus, and shows the panel
		/// when at least one of them is more than the user's own menu.
		/// </summary>
		private void BuildPublicPanel(object sender, EventArgs e)
		{
			BXShowMode showMode = BXConfigurationUtility.ShowMode;
			BXPublicPanelMenuSectionList sectionList = new BXPublicPanelMenuSectionList();

			SendPublicPanelCommand("Nordenex.Modules.BXPublicPanel.CreateMenu", showMode, sectionList);
			bool visible = false;
			foreach (BXPublicPanelMenuSection section in sectionList)
				if (section != null)
					foreach (BXPublicPanelMenu menu in section.Controls)
						if (menu.InfluencePublicPanelVisibility)
							visible = true;
			if (!visible)
				return;

			// Mono's ScriptManager registers no script on a page without a script manager, and
			// the panel's menus register theirs through it.
			if (ScriptManager.GetCurrent(this) == null)
				panel.Controls.Add(CreateScriptManager());
			SendPublicPanelCommand("Nordenex.Modules.BXPublicPanel.PopulateMenu", showMode, sectionList);
			sectionList.SortByOrder();
			foreach (BXPublicPanelMenuSection section in sectionList)
				if (section != null)
					panel.Controls.Add(section);

			RegisterScriptInclude("~/nordenex/js/Main/utils.js");
			RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
			RegisterScriptInclude("~/nordenex/js/Main/popup_menu_net.js");
			RegisterThemeStyle("BXPublicPanel.css");
			ClientScript.RegisterClientScriptBlock(typeof(BXPublicPage), "jsPanel",
				"if(typeof(window.jsPanel) == 'undefined') window.jsPanel = { IsFixed: function(){ return false; } };", true);
		}

		private static void SendPublicPanelCommand(string action, BXShowMode showMode, BXPublicPanelMenuSectionList sectionList)
		{
			BXCommand command = new BXCommand(action);
			command.Parameters["ShowMode"] = showMode;
			command.AddCommandResult("SectionList", new BXCommandResult(BXCommandResultType.Ok, sectionList));
			command.Send();
		}

		/// <summary>
		/// Writes the site's keywords, with the page's own over them, as meta tags.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (Header == null)
				return;
			BXSite site = BXSite.Current;
			IDictionary<string, string> keywords = BXPageManager.GetKeywords(site != null ? site.Id : null);
			SetPageKeywords(keywords);
			foreach (KeyValuePair<string, string> keyword in keywords)
			{
				if (String.IsNullOrEmpty(keyword.Value))
					continue;
				HtmlMeta meta = new HtmlMeta();
				meta.Name = keyword.Key;
				meta.Content = keyword.Value;
				Header.Controls.Add(meta);
			}
		}

		/// <summary>
		/// The public panel: the show mode switch and the menu sections.
		/// </summary>
		private sealed class PublicPanel : Control
		{
			protected override void Render(HtmlTextWriter writer)
			{
				if (Controls.Count == 0)
					return;

				writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-modes");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				RenderShowModeLink(writer, BXShowMode.View, "Kernel.TopPanel.ShowMode.View");
				RenderShowModeLink(writer, BXShowMode.Editor, "Kernel.TopPanel.ShowMode.Edit");
				RenderShowModeLink(writer, BXShowMode.Configurator, "Kernel.TopPanel.ShowMode.Configure");
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-panel-sections");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				RenderChildren(writer);
				writer.RenderEndTag();

				writer.RenderEndTag();
			}

			/// <summary>
			/// A link to the current page in the given show mode; the current mode is marked.
			/// </summary>
			private void RenderShowModeLink(HtmlTextWriter writer, BXShowMode mode, string messageKey)
			{
				string rawUrl = Page.Request.RawUrl;
				int queryIndex = rawUrl.IndexOf('?');
				NameValueCollection query = HttpUtility.ParseQueryString(queryIndex < 0 ? string.Empty : rawUrl.Substring(queryIndex + 1));
				query[BXConfigurationUtility.Constants.ShowModeParamName] = BXConfigurationUtility.GetShowModeParamValue(mode);

				writer.AddAttribute(HtmlTextWriterAttribute.Href, (queryIndex < 0 ? rawUrl : rawUrl.Substring(0, queryIndex)) + "?" + query.ToString());
				writer.AddAttribute(HtmlTextWriterAttribute.Class, BXConfigurationUtility.ShowMode == mode ? "bx-panel-mode bx-panel-mode-current" : "bx-panel-mode");
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.WriteEncodedText(BXLoc.GetModuleMessage("main", messageKey));
				writer.RenderEndTag();
			}
		}
	}
}
