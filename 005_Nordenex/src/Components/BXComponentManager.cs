using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Main;
using Nordenex.UI;

namespace Nordenex.Components
{
	public static partial class BXComponentManager
	{
		#region BXComponentManager.VisualEditor
		// Passes component hints to the Visual Editor as response parameters.
		internal static class VisualEditor
		{
			/// <summary>
			/// Minimal component's width.
			/// </summary>
			/// <param name="width">Width in pixels.</param>
			public static string CompMinimalWidth(string width)
			{
				// Each helper returns what SetResponseParameter gives back, so the caller can
				// write it into the page output.
				return BXHttpRequest.SetResponseParameter("minwidth", width);
			}

			/// <summary>
			/// Minimal component's height.
			/// </summary>
			/// <param name="height">Height in pixels.</param>
			public static string CompMinimalHeight(string height)
			{
				return BXHttpRequest.SetResponseParameter("minheight", height);
			}

			/// <summary>
			/// Initial width of component.
			/// </summary>
			/// <param name="width">Width in pixels.</param>
			public static string CompStartWidth(string width)
			{
				return BXHttpRequest.SetResponseParameter("startwidth", width);
			}

			/// <summary>
			/// Initial height of component.
			/// </summary>
			/// <param name="height">Height in pixels.</param>
			public static string CompStartHeight(string height)
			{
				return BXHttpRequest.SetResponseParameter("startheight", height);
			}

			/// <summary>
			/// CSS file that should be included into element at a Visual Editor.
			/// </summary>
			/// <param name="css">Link to a CSS file.</param>
			public static string CompUseCss(string css)
			{
				return BXHttpRequest.SetResponseParameter("usecss", css);
			}

			/// <summary>
			/// Declares the component's id and name.
			/// </summary>
			/// <param name="id">Component id.</param>
			/// <param name="name">Component name.</param>
			public static string CompDeclaration(string id, string name)
			{
				// Both parameters are set and their returned strings concatenated, so the caller
				// emits id and name together.
				return BXHttpRequest.SetResponseParameter("component.id", id) +
					BXHttpRequest.SetResponseParameter("component.name", name);
			}
		}
		#endregion
	}
}
