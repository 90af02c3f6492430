/*
 * Holds one option for a user on a public panel: title, link, client script, image and click
 * handler. Strings start empty and the handler starts null, and the setters store whatever they
 * are given, null included.
 */
using System;
using System.Web.UI;

namespace Nordenex.Modules
{
	public class BXPublicPanelUserOption
	{
		private String title = String.Empty;
		private String href = String.Empty;
		private String clientClickScript = String.Empty;
		private String imageUrl = String.Empty;
		private EventHandler eventHandler = null;

		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		public string Href
		{
			get { return this.href; }
			set { this.href = value; }
		}

		public String ClientClickScript
		{
			get { return this.clientClickScript; }
			set { this.clientClickScript = value; }
		}

		public string ImageUrl
		{
			get { return this.imageUrl; }
			set { this.imageUrl = value; }
		}

		public EventHandler ClickHandler
		{
			get { return this.eventHandler; }
			set { this.eventHandler = value; }
		}
	}
}
