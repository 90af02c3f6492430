/*
 * Turns a stored list value into the display text of the matching list item, for read-only output.
 * Init reads the options, looks the value up in the `items` collection, and caches the result in
 * displayText. Both Render overloads HTML-encode that text or write nothing when it is empty.
 */
using System;
using System.Collections.Generic;

using Nordenex.DataTypes;
using Nordenex.Services;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Nordenex.UI
{
	public sealed class BXListFieldView : IBXFieldView<String>
	{
		/// <summary>
		/// Both flags default to true and are overridden only when settings are passed.
		/// </summary>
		private Boolean treatNullAsEmpty = true, validateItems = true;
		private IEnumerable<ListItem> items;

		private String displayText;

		public void Init(String value, BXParamsBag<Object> settings)
		{
			if (settings != null)
			{
				this.treatNullAsEmpty = settings.GetBool("treatNullAsEmpty", this.treatNullAsEmpty);
				this.validateItems = settings.GetBool("validateItems", this.validateItems);
				this.items = settings.Get<IEnumerable<ListItem>>("items");
			}

			// When null counts as empty, the empty string is still looked up, so an item whose
			// Value is empty can supply display text.
			if (value == null && this.treatNullAsEmpty)
				value = String.Empty;

			if (value == null)
			{
				this.displayText = String.Empty;
				return;
			}

			Boolean isInList = false;
			if (this.items != null)
				foreach (ListItem li in this.items)
					if (li.Value == value)
					{
						isInList = true;
						this.displayText = li.Text;
						break;
					}

			// An unmatched value is hidden when validating. Otherwise it is shown raw: with items
			// {"1" → "Red"} and value "2", validateItems=false displays "2".
			if (!isInList)
				if (validateItems)
					this.displayText = String.Empty;
				else
					this.displayText = value;
		}

		public String Render(String uniqueId)
		{
			if (!String.IsNullOrEmpty(this.displayText))
				return HttpUtility.HtmlEncode(this.displayText);

			return String.Empty;
		}

		public void Render(String uniqueId, HtmlTextWriter writer)
		{
			if (String.IsNullOrEmpty(this.displayText))
				return;

			writer.WriteEncodedText(this.displayText);
		}

		public bool IsEmpty
		{
			get { return String.IsNullOrEmpty(this.displayText); }
		}
	}
}
