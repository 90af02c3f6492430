/*
 * Converts strings, integers, dates and booleans to a single text value that is HTML-encoded on
 * render. Each Init overload overwrites the cached text, and IsEmpty reports whether it is null or
 * empty.
 */
using System;

using Nordenex.DataTypes;
using Nordenex.Services;
using System.Web;
using System.Web.UI;

namespace Nordenex.UI
{
	public sealed class BXTextFieldView : IBXFieldView<string>, IBXFieldView<Int32>, IBXFieldView<DateTime>, IBXFieldView<Boolean>
	{
		private String text;

		public void Init(String value, BXParamsBag<Object> settings)
		{
			this.text = String.IsNullOrEmpty(value) ? String.Empty : value;
		}

		public void Init(Int32 value, BXParamsBag<Object> settings)
		{
			this.text = value.ToString();
		}

		public void Init(DateTime value, BXParamsBag<Object> settings)
		{
			// DateTime.MinValue is treated as no date and renders as nothing.
			if (value == DateTime.MinValue)
			{
				this.text = String.Empty;
				return;
			}

			Boolean showTime = true;
			if (settings != null)
				showTime = settings.GetBool("showTime", showTime);

			// "G" gives the current culture's short date plus long time, and "d" gives the short
			// date only. showTime defaults to true.
			this.text = value.ToString(showTime ? "G" : "d");
		}

		public void Init(Boolean value, BXParamsBag<Object> settings)
		{
			// Yes and No come from the localized messages of the "main" module.
			this.text = value ? BXLoc.GetModuleMessage("main", "Kernel.Yes") : BXLoc.GetModuleMessage("main", "Kernel.No");
		}

		public String Render(String uniqueId)
		{
			return HttpUtility.HtmlEncode(text);
		}

		public void Render(String uniqueId, HtmlTextWriter writer)
		{
			if (String.IsNullOrEmpty(this.text))
				return;

			writer.WriteEncodedText(this.text);
		}

		public bool IsEmpty
		{
			get { return String.IsNullOrEmpty(this.text); }
		}
	}
}
