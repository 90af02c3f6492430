/*
 * BXWebEditorTemplate is a designer-editable name/value pair. BXWebEditorBar writes JavaScript
 * assignments into arButtons, arToolbars and arDefaultTBPositions to define toolbar buttons,
 * toolbars and their default positions. It uses the current request's Items, keyed by Name, to
 * record whether its scripts were loaded.
 */
using System;
using System.Security.Permissions;
using System.Security;
using System.Web;
using System.Web.UI;
using System.ComponentModel;
using System.Drawing.Design;
using System.Web.UI.WebControls;
using Nordenex.Services.Text;
using Nordenex.Configuration;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class BXWebEditorTemplate
	{
		private string _name;
		private string _value;

		[DefaultValue(null)]
		[NotifyParentProperty(true)]
		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		[DefaultValue(null)]
		[NotifyParentProperty(true)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public BXWebEditorTemplate()
		{ }

		public BXWebEditorTemplate(string n, string v)
		{
			Name = n;
			Value = v;
		}
	}

	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class BXWebEditorBar
	{
		private string _name;
		protected BXWebEditor _web;

		/// <summary>
		/// The getter returns true only while no flag for this Name is stored in the request's
		/// Items. Setting the property stores a flag, and any value, even false, makes the getter
		/// return false afterwards. Items.Add throws on an existing key, so each name can be set
		/// once per request. Without an HttpContext, the getter returns false and the setter does
		/// nothing.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool InitScriptOnPage
		{
			get
			{
				if (HttpContext.Current == null || string.IsNullOrEmpty(Name))
					return false;

				return !HttpContext.Current.Items.Contains("BXWebEditorBar-scripts-" + Name + "-loaded");
			}
			set
			{
				if (HttpContext.Current == null)
					return;

				if (string.IsNullOrEmpty(Name))
					throw new InvalidOperationException("Invalid Name of Web editor reference has not been setuped.");

				HttpContext.Current.Items.Add("BXWebEditorBar-scripts-" + Name + "-loaded", value.ToString().ToLowerInvariant());
			}
		}

		[DefaultValue(null)]
		[NotifyParentProperty(true)]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public virtual void RenderInitCode(HtmlTextWriter writer)
		{ }

		/// <summary>
		/// Writes nothing when id is empty. A src starting with "~" is made absolute, and the
		/// optional fields are emitted only when non-empty. The final 'z':null entry means every
		/// emitted field can end with a comma.
		/// </summary>
		public void arButtonsCode(HtmlTextWriter writer, string id, string src, string name, string iconkit, bool codeEditorMode, string handler)
		{
			if (string.IsNullOrEmpty(id))
				return;

			writer.WriteLine(string.Format("arButtons['{0}'] =", id));

			writer.WriteLine("\t['BXButton',");
			writer.WriteLine("\t\t{");
			if (!string.IsNullOrEmpty(src))
			{
				char c = src[0];
				
				if (c == '~')
					src = VirtualPathUtility.ToAbsolute(src);
				
				writer.WriteLine(string.Format("\t\t\tsrc : '{0}',", src));
			}
			if (!string.IsNullOrEmpty(id))
				writer.WriteLine(string.Format("\t\t\tid : '{0}',", id));
			if (!string.IsNullOrEmpty(iconkit))
				writer.WriteLine(string.Format("\t\t\ticonkit : '{0}',", iconkit));
			writer.WriteLine(string.Format("\t\t\tcodeEditorMode : {0},", codeEditorMode.ToString().ToLowerInvariant()));
			if (!string.IsNullOrEmpty(name))
				writer.WriteLine(string.Format("\t\t\tname : '{0}',", name));
			if (!string.IsNullOrEmpty(handler))
				writer.WriteLine(string.Format("\t\t\thandler : function () {{{0}}},", handler));

			writer.WriteLine("'z':null");
			writer.WriteLine("\t\t}");
			writer.WriteLine("\t];");
		}

		/// <summary>
		/// The literal "separator" is written as a string instead of an arButtons lookup, and
		/// commas go only between entries. For example, buttons ["b1","separator"] give "
		/// arButtons['b1'], 'separator'".
		/// </summary>
		public void arToolbarsCode(HtmlTextWriter writer, string id, string name, string[] buttons)
		{
			writer.WriteLine(string.Format("arToolbars['{0}'] = [", id));
			writer.WriteLine(string.Format("\t'{0}',", name));
			writer.WriteLine("[");
			for (int i = 0; i < buttons.Length; i++)
			{
				if (buttons[i] == "separator")
					writer.Write(" 'separator'");
				else
					writer.Write(string.Format(" arButtons['{0}']", buttons[i]));

				if (i < buttons.Length - 1)
					writer.Write(",");
			}
			writer.WriteLine("]");
			writer.WriteLine("];");
		}

		/// <summary>
		/// pos is written into the script as is, with no quoting.
		/// </summary>
		public void arToolbarDefPos(HtmlTextWriter writer, string id, string pos)
		{
			writer.WriteLine(string.Format("arDefaultTBPositions['{0}'] = {1};", id, pos));
		}
	}
}
