/*
 * Builds and renders the button row of a page shown as a dialog. A layout value decides which
 * HtmlButtons exist and in what order. Each button gets a localized default or per-entry custom
 * caption, plus an entryId attribute naming its BXPageAsDialogButtonEntry. That attribute ties
 * buttons back to their entries when captions change, and when RenderControl asks the owning
 * adapter for each button's onclick script. Lookups by entry go through fixed button ids, visible
 * and disabled flags stay on the HtmlButton objects until rendering, and a small event args class
 * carries a clicked entry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	#region BXPageAsDialogButtonSet
	/// <summary>
	/// Control represents standard button set for <see cref="BXPageAsDialogBaseAdapter"/> and <see cref="BXPageAsDialogBehaviour"/> object.
	/// </summary>
	public class BXPageAsDialogButtonSet : System.Web.UI.Control
	{
		// Default button texts (loaded from message file)
		private static readonly string rsButtonTextSave = Services.BXLoc.GetModuleMessage("main", "Kernel.Save");
		/// <summary>
		/// These texts are read through BXLoc once, when the type is initialized, and are shared by
		/// all instances. They back TryGetDefaultButtonText.
		/// </summary>
		private static readonly string rsButtonTextCancel = Services.BXLoc.GetModuleMessage("main", "PageAsDialogBaseAdapter.ButtonText.Cancel");
		private static readonly string rsButtonTextYes = Services.BXLoc.GetModuleMessage("main", "Kernel.Yes");
		private static readonly string rsButtonTextNo = Services.BXLoc.GetModuleMessage("main", "Kernel.No");
		private static readonly string rsButtonTextPrevious = Services.BXLoc.GetModuleMessage("main", "PageAsDialogBaseAdapter.ButtonText.Previous");
		private static readonly string rsButtonTextNext = Services.BXLoc.GetModuleMessage("main", "PageAsDialogBaseAdapter.ButtonText.Next");
		private static readonly string rsButtonTextDone = Services.BXLoc.GetModuleMessage("main", "PageAsDialogBaseAdapter.ButtonText.Done");
		private static readonly string rsButtonTextContinue = Services.BXLoc.GetModuleMessage("main", "PageAsDialogBaseAdapter.ButtonText.Continue");

		// Default button identifiers (only for internaly using)
		private static readonly string srButtonIdSave = "btn_popup_save";
		/// <summary>
		/// Each id is set on its HtmlButton and written as the rendered id, and GetButton and
		/// GetButtonId look buttons up by these ids. Cancel uses the same id in both layouts that
		/// contain it.
		/// </summary>
		private static readonly string srButtonIdCancel = "btn_popup_cancel";
		private static readonly string srButtonIdYes = "btn_popup_yes";
		private static readonly string srButtonIdNo = "btn_popup_no";
		private static readonly string srButtonIdPrevious = "btn_popup_prev";
		private static readonly string srButtonIdNext = "btn_popup_next";
		private static readonly string srButtonIdDone = "btn_popup_finish";
		private static readonly string srButtonIdContinue = "btn_popup_continue";

		/// <summary>
		/// Supplies the onclick script for each button during RenderControl. The constructor
		/// requires it to be non-null.
		/// </summary>
		private BXPageAsDialogBaseAdapter mOwner;
		private BXPageAsDialogButtonSetLayout mLayout;
		/// <summary>
		/// Per-entry caption overrides set by SetButtonText. It stays null until the first
		/// override.
		/// </summary>
		private Dictionary<BXPageAsDialogButtonEntry, string> _customButtonTexts;
		/// <summary>
		/// Created lazily by InternalButtons and refilled by the Layout setter, holding buttons in
		/// display order.
		/// </summary>
		private List<HtmlButton> mButtons;

		/// <summary>
		/// Uses the Save and Cancel layout.
		/// </summary>
		public BXPageAsDialogButtonSet(BXPageAsDialogBehaviour owner)
			: this(owner, BXPageAsDialogButtonSetLayout.SaveCancel)
		{
		}
		public BXPageAsDialogButtonSet(BXPageAsDialogBaseAdapter owner, BXPageAsDialogButtonSetLayout layout)
		{
			if (owner == null)
				throw new ArgumentNullException("owner");
			mOwner = owner;
			// Goes through the Layout setter, which builds the buttons only when the layout
			// differs from the current value.
			this.Layout = layout;
		}
		public BXPageAsDialogButtonSetLayout Layout
		{
			get { return mLayout; }
			// A changed layout clears the list and creates fresh buttons in display order. Each
			// button gets its id, and its title and value from GetButtonText, so custom texts set
			// earlier carry over. It also gets an entryId holding the enum name, which
			// SetButtonText and RenderControl read back. Setting the same layout again keeps the
			// buttons and their visible and disabled states. An unknown layout throws
			// NotSupportedException after the list has been cleared.
			set
			{
				if (mLayout == value)
					return;

				mLayout = value;

				List<HtmlButton> arrButtons = InternalButtons;
				if (arrButtons.Count > 0)
					arrButtons.Clear();

				switch (mLayout)
				{
					case BXPageAsDialogButtonSetLayout.SaveCancel:
						string btnText = this.GetButtonText(BXPageAsDialogButtonEntry.Save);
						HtmlButton progSave = new HtmlButton();
						progSave.ID = srButtonIdSave;
						progSave.Attributes.Add("title", btnText);
						progSave.Attributes.Add("value", btnText);
						progSave.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Save));
						arrButtons.Add(progSave);

						string btnText2 = this.GetButtonText(BXPageAsDialogButtonEntry.Cancel);
						HtmlButton progCancel = new HtmlButton();
						progCancel.ID = srButtonIdCancel;
						progCancel.Attributes.Add("title", btnText2);
						progCancel.Attributes.Add("value", btnText2);
						progCancel.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Cancel));
						arrButtons.Add(progCancel);
						break;
					case BXPageAsDialogButtonSetLayout.YesNo:
						string btnText3 = this.GetButtonText(BXPageAsDialogButtonEntry.Yes);
						HtmlButton progYes = new HtmlButton();
						progYes.ID = srButtonIdYes;
						progYes.Attributes.Add("title", btnText3);
						progYes.Attributes.Add("value", btnText3);
						progYes.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Yes));
						arrButtons.Add(progYes);

						string btnText4 = this.GetButtonText(BXPageAsDialogButtonEntry.No);
						HtmlButton progNo = new HtmlButton();
						progNo.ID = srButtonIdNo;
						progNo.Attributes.Add("title", btnText4);
						progNo.Attributes.Add("value", btnText4);
						progNo.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.No));
						arrButtons.Add(progNo);
						break;
					// Four buttons are created in this order: Previous, Next, Done, Cancel.
					case BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel:
						string btnText5 = this.GetButtonText(BXPageAsDialogButtonEntry.Previous);
						HtmlButton pdPrevious = new HtmlButton();
						pdPrevious.ID = srButtonIdPrevious;
						pdPrevious.Attributes.Add("title", btnText5);
						pdPrevious.Attributes.Add("value", btnText5);
						pdPrevious.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Previous));
						arrButtons.Add(pdPrevious);

						string btnText6 = this.GetButtonText(BXPageAsDialogButtonEntry.Next);
						HtmlButton pdNext = new HtmlButton();
						pdNext.ID = srButtonIdNext;
						pdNext.Attributes.Add("title", btnText6);
						pdNext.Attributes.Add("value", btnText6);
						pdNext.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Next));
						arrButtons.Add(pdNext);

						string btnText7 = this.GetButtonText(BXPageAsDialogButtonEntry.Done);
						HtmlButton pdDone = new HtmlButton();
						pdDone.ID = srButtonIdDone;
						pdDone.Attributes.Add("title", btnText7);
						pdDone.Attributes.Add("value", btnText7);
						pdDone.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Done));
						arrButtons.Add(pdDone);

						string btnText8 = this.GetButtonText(BXPageAsDialogButtonEntry.Cancel);
						HtmlButton pdCancel = new HtmlButton();
						pdCancel.ID = srButtonIdCancel;
						pdCancel.Attributes.Add("title", btnText8);
						pdCancel.Attributes.Add("value", btnText8);
						pdCancel.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Cancel));
						arrButtons.Add(pdCancel);
						break;
					case BXPageAsDialogButtonSetLayout.Continue:
						string btnText9 = this.GetButtonText(BXPageAsDialogButtonEntry.Continue);
						HtmlButton cnContinue = new HtmlButton();
						cnContinue.ID = srButtonIdContinue;
						cnContinue.Attributes.Add("title", btnText9);
						cnContinue.Attributes.Add("value", btnText9);
						cnContinue.Attributes.Add("entryId", Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Continue));
						arrButtons.Add(cnContinue);
						break;
					default:
						throw new NotSupportedException(string.Format("'{0}' is unknown value of '{1}' in current context!",
							Enum.GetName(typeof(BXPageAsDialogButtonSetLayout), mLayout), typeof(BXPageAsDialogButtonSetLayout).ToString()));
				}
			}
		}
		/// <summary>
		/// A custom text takes precedence over the default. An entry with neither throws
		/// NotSupportedException.
		/// </summary>
		public string GetButtonText(BXPageAsDialogButtonEntry entry)
		{
			string chkText = string.Empty;
			if (_customButtonTexts != null && _customButtonTexts.Count > 0)
			{
				if (_customButtonTexts.TryGetValue(entry, out chkText))
					return chkText;
			}

			if (!TryGetDefaultButtonText(entry, out chkText))
				throw new NotSupportedException(string.Format("'{0}' is unknown in current context!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), entry)));

			return chkText;
		}
		/// <summary>
		/// Stores the override, then updates the first built button whose entryId matches the entry
		/// name, compared ordinally. If the current layout has no such button, only the stored text
		/// changes, and it is used when a later layout builds one. Null or empty text throws
		/// ArgumentException.
		/// </summary>
		public void SetButtonText(BXPageAsDialogButtonEntry entry, string text)
		{
			if (string.IsNullOrEmpty(text))
				throw new ArgumentException("Is empty or null!", "text");

			if (_customButtonTexts == null)
			{
				_customButtonTexts = new Dictionary<BXPageAsDialogButtonEntry, string>();
				_customButtonTexts.Add(entry, text);
			}
			else if (_customButtonTexts.ContainsKey(entry))
				_customButtonTexts[entry] = text;
			else
				_customButtonTexts.Add(entry, text);

			List<HtmlButton> buttons = this.InternalButtons;
			for (int i = buttons.Count, j = 0; j < i; j++)
			{
				HtmlButton button = buttons[j];
				string entryId = button.Attributes["entryId"];
				if (entryId != null && string.CompareOrdinal(Enum.GetName(typeof(BXPageAsDialogButtonEntry), entry), entryId) == 0)
				{
					button.Attributes["title"] = text;
					button.Attributes["value"] = text;
					return;
				}
			}
		}
		/// <summary>
		/// Returns false with empty text for any entry outside the eight listed cases.
		/// </summary>
		public static bool TryGetDefaultButtonText(BXPageAsDialogButtonEntry entry, out string text)
		{
			switch (entry)
			{
				case BXPageAsDialogButtonEntry.Cancel:
					text = rsButtonTextCancel;
					return true;
				case BXPageAsDialogButtonEntry.Done:
					text = rsButtonTextDone;
					return true;
				case BXPageAsDialogButtonEntry.Next:
					text = rsButtonTextNext;
					return true;
				case BXPageAsDialogButtonEntry.No:
					text = rsButtonTextNo;
					return true;
				case BXPageAsDialogButtonEntry.Previous:
					text = rsButtonTextPrevious;
					return true;
				case BXPageAsDialogButtonEntry.Save:
					text = rsButtonTextSave;
					return true;
				case BXPageAsDialogButtonEntry.Yes:
					text = rsButtonTextYes;
					return true;
				case BXPageAsDialogButtonEntry.Continue:
					text = rsButtonTextContinue;
					return true;
				default:
					text = string.Empty;
					return false;
			}
		}
		/// <summary>
		/// Maps only Save, Cancel, Yes, No and Continue to ids. Any other entry throws
		/// NotSupportedException.
		/// </summary>
		public static string GetButtonId(BXPageAsDialogButtonEntry buttonEntry)
		{
			switch (buttonEntry)
			{
				case BXPageAsDialogButtonEntry.Save:
					return srButtonIdSave;
				case BXPageAsDialogButtonEntry.Cancel:
					return srButtonIdCancel;
				case BXPageAsDialogButtonEntry.Yes:
					return srButtonIdYes;
				case BXPageAsDialogButtonEntry.No:
					return srButtonIdNo;
				case BXPageAsDialogButtonEntry.Continue:
					return srButtonIdContinue;
				default:
					throw new NotSupportedException(string.Format("'{0}' is unknown value of '{1}' in current context!",
						Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry), typeof(BXPageAsDialogButtonEntry).ToString()));
			}
		}
		/// <summary>
		/// Each call creates a new read-only wrapper over the live list, so later layout changes
		/// show through it while callers cannot add or remove buttons.
		/// </summary>
		public IList<HtmlButton> Buttons
		{
			get
			{
				return new ReadOnlyCollection<HtmlButton>(this.InternalButtons);
			}
		}
		/// <summary>
		/// Returns null when the list is empty or the current layout lacks the button. Only Save,
		/// Cancel, Yes and No can be looked up in a non-empty list; other entries throw
		/// NotSupportedException. Example: in the PreviousNextDoneCancel layout, Cancel is found
		/// through btn_popup_cancel, but asking for Next throws.
		/// </summary>
		public HtmlButton GetButton(BXPageAsDialogButtonEntry type)
		{
			List<HtmlButton> buttons = this.InternalButtons;
			if (buttons.Count == 0)
				return null;

			string btnId = null;
			if (type == BXPageAsDialogButtonEntry.Save)
				btnId = srButtonIdSave;
			else if (type == BXPageAsDialogButtonEntry.Cancel)
				btnId = srButtonIdCancel;
			else if (type == BXPageAsDialogButtonEntry.Yes)
				btnId = srButtonIdYes;
			else if (type == BXPageAsDialogButtonEntry.No)
				btnId = srButtonIdNo;
			else
				throw new NotSupportedException(string.Format("'{0}' is unknown value of '{1}' in current context!",
					Enum.GetName(typeof(BXPageAsDialogButtonEntry), type), typeof(BXPageAsDialogButtonEntry).ToString()));

			int idx = buttons.FindIndex((obj) => string.CompareOrdinal(obj.ID, btnId) == 0);
			if (idx < 0)
				return null;

			return buttons[idx];
		}
		protected List<HtmlButton> InternalButtons
		{
			get
			{
				if (mButtons == null)
					mButtons = new List<HtmlButton>();
				return mButtons;
			}
		}
		/// <summary>
		/// This method and the two after it throw InvalidOperationException when GetButton returns
		/// null. Callers should ask only for buttons present in the current layout.
		/// </summary>
		public void SetButtonVisible(BXPageAsDialogButtonEntry type, bool visible)
		{
			HtmlButton btn = this.GetButton(type);
			if (btn == null)
				throw new InvalidOperationException(string.Format("Could not find button for type '{0}'!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), type)));
			btn.Visible = visible;
		}
		public bool IsButtonVisible(BXPageAsDialogButtonEntry type)
		{
			HtmlButton btn = this.GetButton(type);
			if (btn == null)
				throw new InvalidOperationException(string.Format("Could not find button for type '{0}'!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), type)));
			return btn.Visible;
		}
		public void SetButtonDisabled(BXPageAsDialogButtonEntry type, bool disabled)
		{
			HtmlButton btn = this.GetButton(type);
			if (btn == null)
				throw new InvalidOperationException(string.Format("Could not find button for type '{0}'!", Enum.GetName(typeof(BXPageAsDialogButtonEntry), type)));
			btn.Disabled = disabled;
		}
		/// <summary>
		/// Applies to every button in the list, hidden ones included.
		/// </summary>
		public void SetAllButtonsDisabled(bool disabled)
		{
			List<HtmlButton> buttons = this.InternalButtons;
			for (int i = buttons.Count, j = 0; j < i; j++)
				buttons[j].Disabled = disabled;
		}
		/// <summary>
		/// Writes the panel directly instead of rendering child controls: a div with a fixed id
		/// holding one input of type button per visible button, in list order. Attributes queued
		/// with AddAttribute before RenderBeginTag are attached to that input tag.
		/// </summary>
		public override void RenderControl(System.Web.UI.HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteLine();
			writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "bx_dialog_button_panel_container");
			writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);

			List<HtmlButton> buttons = this.InternalButtons;
			for (int i = buttons.Count, j = 0; j < i; j++)
			{
				HtmlButton button = buttons[j];
				if (!button.Visible)
					continue;

				// id
				writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, button.ID);

				// type
				writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "button");

				// title
				string title = button.Attributes["title"];
				// Title and value are left out when empty, for example when a button was built
				// without them.
				if (!string.IsNullOrEmpty(title))
					writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, title);

				// value
				string value = button.Attributes["value"];
				if (!string.IsNullOrEmpty(value))
					writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, value);

				// disabled
				if (button.Disabled)
					writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Disabled, "true");

				// client script (onclick)
				string entryId = button.Attributes["entryId"];
				// The entryId set by the Layout setter is needed to find the onclick script; a
				// button without it throws.
				if (string.IsNullOrEmpty(entryId))
					throw new InvalidOperationException(string.Format("Could not find entryId for button '{0}'!", button.ID));

				// Parsed back to the entry ignoring case, then passed to the owner's
				// GetClientScript. An empty result means no onclick attribute is written.
				BXPageAsDialogButtonEntry bEntry = (BXPageAsDialogButtonEntry)Enum.Parse(typeof(BXPageAsDialogButtonEntry), entryId, true);

				string scriptOnClick = mOwner.GetClientScript(bEntry);
				if (!string.IsNullOrEmpty(scriptOnClick))
					writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick, scriptOnClick);

				writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
				writer.RenderEndTag();
			}

			writer.RenderEndTag();
		}
	}
	#endregion

	#region BXPageAsDialogButtonClickEventArgs
	/// <summary>
	/// Carries which button entry was clicked.
	/// </summary>
	public class BXPageAsDialogButtonClickEventArgs : System.EventArgs
	{
		private BXPageAsDialogButtonEntry _buttonEntry;
		public BXPageAsDialogButtonClickEventArgs(BXPageAsDialogButtonEntry buttonEntry)
		{
			_buttonEntry = buttonEntry;
		}
		public BXPageAsDialogButtonEntry ButtonEntry
		{
			get { return _buttonEntry; }
		}
	}
	#endregion
}
