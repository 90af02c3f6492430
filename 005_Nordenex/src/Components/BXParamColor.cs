/*
 * Exposes a color as a text-typed component parameter. An empty color becomes the empty string,
 * and any other color becomes its HTML form through ColorTranslator.ToHtml. No list of allowed
 * values is passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.MobileControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Nordenex.Components
{
	/// <summary>
	/// Component color parameter
	/// </summary>
	public class BXParamColor : BXParam
	{
		public BXParamColor(string title, System.Drawing.Color value, BXCategory category)
			: base(title, BXParamType.Text, (value == System.Drawing.Color.Empty ? "" : System.Drawing.ColorTranslator.ToHtml(value)), category, (IEnumerable<BXParamValue>)null)
		{
		}
	}
}
