/*
 * Admin list filter that pairs a visible text box with a hidden id field, both filled by a
 * client-side completion popup. AttachScript registers a startup script that wires the popup to
 * Url with a session token and empties the hidden id whenever the text changes. InitValue restores
 * a value from the query string, and SaveState and LoadState carry both fields. BuildFilter emits
 * a single condition on the hidden id using the configured operator and value type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web;
using Nordenex.Security;

namespace Nordenex.UI
{
	[ToolboxItem(false)]
	public class BXAutoCompleteFilter : BXAdminFilterBaseItem
	{
		/// <summary>
		/// Key names the filtered field and forms the query string parameter, filter_ plus the
		/// lowercased key.
		/// </summary>
		private string key = String.Empty;
		private string url = String.Empty;
		private string popupWidth = String.Empty;
		private string popupHeight = String.Empty;
		private string textBoxWidth = String.Empty;

		TextBox text = new TextBox();
		HiddenField idContainer = new HiddenField();

		[Category("Behavior")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DefaultValue("")]
		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		public string HiddenValue
		{
			get { return this.idContainer.Value; }
			set { this.idContainer.Value = value; }
		}
		public string TextBoxValue
		{
			get { return this.text.Text; }
			set { this.text.Text = value; }
		}
		public string Url
		{
			get { return url; }
			set { url = value; }
		}
		public string PopupWidth
		{
			get { return popupWidth; }
			set { popupWidth = value; }
		}
		public string PopupHeight
		{
			get { return popupHeight; }
			set { popupHeight = value; }
		}
		public string TextBoxWidth
		{
			get { return textBoxWidth; }
			set { textBoxWidth = value; }
		}
		/// <summary>
		/// Calls BXCsrfToken.GenerateToken on every read and wraps the result as the sessionToken
		/// option of the script's options object.
		/// </summary>
		private string getTokenStringForJS
		{
			get
			{
				return string.Format("sessionToken : '{0}'", BXCsrfToken.GenerateToken());
			}
		}

		private Nordenex.DataLayer.BXSqlFilterOperators op;

		[Category("Behavior")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(Nordenex.DataLayer.BXSqlFilterOperators.Equal)]
		public Nordenex.DataLayer.BXSqlFilterOperators Operation
		{
			get { return op; }
			set { op = value; }
		}

		private BXAdminFilterValueType valueType;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DefaultValue(BXAdminFilterValueType.String)]
		[Category("Behavior")]
		public BXAdminFilterValueType ValueType
		{
			get { return valueType; }
			set { valueType = value; }
		}

		/// <summary>
		/// Both constructors add the text box and then the hidden field to Controls, and the Url
		/// overload also presets the completion url.
		/// </summary>
		public BXAutoCompleteFilter()
			: base()
		{
			Controls.Add(text);
			Controls.Add(idContainer);
		}
		public BXAutoCompleteFilter(string Url)
			: base()
		{
			this.url = Url;
			Controls.Add(text);
			Controls.Add(idContainer);
		}

		public override bool InitValue()
		{
			if (!this.DesignMode)
			{
				// With Key set to Status the parameter read is filter_status. A missing parameter
				// leaves both fields unchanged and returns false.
				if (HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant()] != null)
				{
					// The query string value is restored into both the visible text and the hidden id,
					// and BuildFilter filters on that id.
					text.Text = HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant()];
					idContainer.Value = text.Text;
					return true;
				}
			}
			return false;
		}

		public override Nordenex.DataLayer.BXFormFilterItem[] BuildFilter()
		{
			// The condition depends on both the text box and the hidden id being non-empty; typing
			// in the text box clears the id until an item is picked.
			if (!String.IsNullOrEmpty(Key) && !String.IsNullOrEmpty(text.Text) && !String.IsNullOrEmpty(idContainer.Value))
			{
				return BXAdminFilterBaseItem.BuildSingleValueFilter(Key, idContainer.Value, op, ValueType);
			}
			// An empty array, not null, means no condition.
			return new Nordenex.DataLayer.BXFormFilterItem[0];
		}

		public override void Reset()
		{
			this.TextBoxValue = string.Empty;
			idContainer.Value = string.Empty;
		}

		public override IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["value"] = this.TextBoxValue;
			state["id"] = this.idContainer.Value;
			return state;
		}

		public override void LoadState(IDictionary state)
		{
			if (state.Contains("value"))
			{
				this.TextBoxValue = (string)state["value"];
			}
			if (state.Contains(@"id"))
			{
				this.idContainer.Value = (string)state["id"];
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			// The width is copied into the text box style at load time.
			text.Style.Add(HtmlTextWriterStyle.Width, textBoxWidth);
			base.OnLoad(e);
		}

		private String GetCustomShowDataScript()
		{
			// Returns a JavaScript callback that copies the picked item's text and id into the two
			// fields, found by their client ids. The doubled braces become literal braces through
			// string.Format.
			return string.Format("function(data){{ var t = document.getElementById('{0}'); var idc = document.getElementById('{1}'); ",
				text.ClientID, idContainer.ClientID) + " t.value = data.text ; idc.value = data.id ; }";
		}

		public void AttachScript()
		{
			BXPage.Scripts.RequireUtils();
			BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXCompletionPopup.js");
			BXPage.RegisterScriptInclude("~/nordenex/js/Search/utils.js");
			// With height 300 and width 400 the text becomes ,popup:{  height:'300',width:'400'},
			// and with neither set it is ,popup:{ },.
			String popupOptions = ",popup:{ ";
			if (popupHeight != String.Empty)
				popupOptions += String.Format(" height:'{0}'", popupHeight) + (popupWidth != string.Empty ? "," : "");
			if (popupWidth != String.Empty)
				popupOptions += String.Format("width:'{0}'", popupWidth);
			popupOptions += "},";
			// The script runs in a zero-delay timeout. It sets oninput on the text box to empty
			// the hidden id, then constructs the completion controller with the text box, the
			// hidden field, the options object and the callback.
			string script = String.Format(
				"window.setTimeout(function(){{document.getElementById('{0}').oninput=function(){{document.getElementById('{1}').value='';}};new Nordenex.Main.SimpleCompletionController(document.getElementById('{0}'),document.getElementById('{1}'),",
				text.ClientID, idContainer.ClientID) +
				String.Format("{{url:'{0}'", this.url) + popupOptions + getTokenStringForJS + "}," + GetCustomShowDataScript() + ");}, 0);";
			// The registration key joins the text box client id and a suffix, so each filter
			// instance registers its own script.
			ScriptManager.RegisterStartupScript(this, this.GetType(), text.ClientID + "autocomplete", script, true);
		}
	}
}
