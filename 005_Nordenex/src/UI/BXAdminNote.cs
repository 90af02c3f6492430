/*
 * Renders a notes box: an outer div whose id is the encoded ClientID, wrapping a three-by-three
 * table whose border cells hold empty divs.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Nordenex.DataTypes;

namespace Nordenex.UI
{
	[Designer(typeof(System.Web.UI.Design.ControlDesigner))]
	public class BXAdminNote : Control
	{
		#region render
		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write(@"
<div class=""notes"" id=""");HttpUtility.HtmlAttributeEncode(this.ClientID, writer);writer.Write(@""">
<table width=""100%"" cellspacing=""0"" cellpadding=""0"" border=""0"" class=""notes"">
	<tr class=""top"">
		<td class=""left""><div class=""empty""/></td>
		<td><div class=""empty""/></td>
		<td class=""right""><div class=""empty""/></td>
	</tr>
	<tr>
		<td class=""left""><div class=""empty""/></td>
		<td class=""content"">
");
			// Child controls render inside the centre content cell, between the opening and
			// closing table markup.
			base.Render(writer);
			writer.Write(@"		
		</td>
		<td class=""right""><div class=""empty""/></td>
	</tr>
	<tr class=""bottom"">
		<td class=""left""><div class=""empty""/></td>
		<td><div class=""empty""/></td>
		<td class=""right""><div class=""empty""/></td>
	</tr>
</table>
</div>
");
		}
		#endregion
	}
}
