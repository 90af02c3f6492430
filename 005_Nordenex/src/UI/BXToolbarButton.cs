/*
 * A link button that redirects the response to NavigationUrl when clicked. If no URL is set, the
 * click adds nothing to normal LinkButton behaviour.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	public class BXToolbarButton:System.Web.UI.WebControls.LinkButton
	{
		private string navigationUrl;

		public BXToolbarButton()
		{
			Click += OnClick;
		}

		public string NavigationUrl 
		{
			get{return navigationUrl;}
			set{navigationUrl = value;}
		}

		private void OnClick(object sender, EventArgs e)
		{
			if (!String.IsNullOrEmpty(navigationUrl))
			{
				HttpContext.Current.Response.Redirect(navigationUrl);
			}
		}
	}
}
