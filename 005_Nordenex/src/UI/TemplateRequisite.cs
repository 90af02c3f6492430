using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// The control every site template puts into its form (ID "Requisite"): it holds the page's
	/// script manager when one is needed and the panels of the components in design mode.
	/// </summary>
	public class TemplateRequisite : Control
	{
		private PlaceHolder componentPanelPlaceHolder;

		public TemplateRequisite()
		{
			componentPanelPlaceHolder = new PlaceHolder();
			componentPanelPlaceHolder.ID = "ComponentPanels";
			Controls.Add(componentPanelPlaceHolder);
		}

		/// <summary>
		/// Where the component panels put their toolbars.
		/// </summary>
		public PlaceHolder ComponentPanelPlaceHolder
		{
			get { return componentPanelPlaceHolder; }
		}

		/// <summary>
		/// The requisite of the page's template, or null.
		/// </summary>
		public static TemplateRequisite GetCurrent(Page page)
		{
			if (page == null)
				return null;
			string id = BXConfigurationUtility.Constants.TemplateRequisiteID;
			for (MasterPage master = page.Master; master != null; master = master.Master)
			{
				TemplateRequisite requisite = master.FindControl(id) as TemplateRequisite;
				if (requisite != null)
					return requisite;
			}
			return page.FindControl(id) as TemplateRequisite;
		}

		/// <summary>
		/// Puts a script manager on the page unless it has one.
		/// </summary>
		public void RequireScriptManager()
		{
			if (ScriptManager.GetCurrent(Page) == null)
				Controls.AddAt(0, BXPage.CreateScriptManager());
		}

		/// <summary>
		/// Registers window.AJAXifyComponent, which makes the links inside a component's panel load
		/// their page in the background and show the panel's part of it in place.
		/// </summary>
		public void RegisterAjaxifyerScript()
		{
			ScriptManager.RegisterClientScriptBlock(Page, typeof(TemplateRequisite), "AJAXifyComponent",
@"window.AJAXifyComponent = function(el) {
	if (!el || el.bxAjaxified) return;
	el.bxAjaxified = true;
	el.onclick = function(e) {
		e = e || window.event;
		var a = e.target || e.srcElement;
		while (a && a != el && !(a.tagName && a.tagName.toUpperCase() == 'A')) a = a.parentNode;
		if (!a || a == el || !a.href || a.target || a.href.indexOf('javascript:') == 0 || a.hostname != window.location.hostname) return true;
		var xhr = window.XMLHttpRequest ? new XMLHttpRequest() : new ActiveXObject('Microsoft.XMLHTTP');
		xhr.onreadystatechange = function() {
			if (xhr.readyState != 4) return;
			if (xhr.status != 200) { window.location.href = a.href; return; }
			var box = document.createElement('DIV');
			box.innerHTML = xhr.responseText.replace(/^[\s\S]*?<body[^>]*>/i, '').replace(/<\/body>[\s\S]*$/i, '');
			var nodes = box.getElementsByTagName('*');
			for (var i = 0; i < nodes.length; i++)
				if (nodes[i].id == el.id) { el.innerHTML = nodes[i].innerHTML; return; }
			window.location.href = a.href;
		};
		xhr.open('GET', a.href, true);
		xhr.send(null);
		return false;
	};
};
", true);
		}
	}
}
