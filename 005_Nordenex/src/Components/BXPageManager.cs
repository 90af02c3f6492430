/*
 * Builds a string bag of page properties from the "main" module's "PageProperties" option. The
 * global value is deserialized first. If a site id is given, the site-specific value is then
 * layered on top, key by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.Components
{
	public static class BXPageManager
	{
		/// <summary>
		/// Возвращает ключи страницы. Сначала из global-опций, ключи из сайта по siteId (если он есть) переопределяют глобальные ключи.
		/// </summary>
		public static BXParamsBag<string> GetKeywords(string siteId)
		{
			BXParamsBag<string> keywords = new BXParamsBag<string>();
			string siteProps = Configuration.BXOptionManager.GetOptionString("main", "PageProperties", string.Empty, null);
			// A stored value that does not deserialize to a dictionary is ignored, and the bag is
			// left as it stands.
			IDictionary siteKeywords = Services.BXSerializer.Deserialize(siteProps) as IDictionary;
			if (siteKeywords != null)
			{
				foreach (DictionaryEntry de in siteKeywords)
				{
					keywords[de.Key.ToString()] = de.Value.ToString();
				}
			}
			// Site entries overwrite global entries with the same key: global {a=1, b=2} and site
			// {b=3} give {a=1, b=3}.
			if (!String.IsNullOrEmpty(siteId))
			{
				siteProps = Configuration.BXOptionManager.GetOptionString("main", "PageProperties", string.Empty, siteId);
				siteKeywords = Services.BXSerializer.Deserialize(siteProps) as IDictionary;
				if (siteKeywords != null)
				{
					foreach (DictionaryEntry de in siteKeywords)
					{
						keywords[de.Key.ToString()] = de.Value.ToString();
					}
				}
			}
			return keywords;
		}
	}
}
