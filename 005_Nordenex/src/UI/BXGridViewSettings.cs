/*
 * Builds a popup dialog in which a user picks which grid columns to show and in what order, a sort
 * field and direction, and a page size. These choices are stored as a small JSON-like string under
 * a key made from the control ID and the page path. CreateChildControls builds three tables and
 * then calls DataBind, which raises LoadDataSourceFields so the host fills Fields and then loads
 * the lists. At PreRender, HandleLoad reads the stored setting back into the controls. Save and
 * reset commands write or delete stored options and raise SettingsChanged with a
 * GridSettingsEventArgs, whose MakeFieldsPermutation turns saved indexes back into fields.
 * BXControl is a user-control base with localized message and encoding helpers.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// Provides user interface for any BXGridView controls on the site.
	/// This UI allows to configure parameters of BXGridView control.
	/// With it user can change sort order, page size and select which
	/// columns to display and in which order
	/// </summary>
	internal class BXGridViewSettings : BXPopupDialog
	{
		#region Public methods
		public BXGridViewSettings()
		{
			
		}
		#endregion
		
		#region Private controls
		/// <summary>
		/// Control for column selection table of the popup dialog
		/// </summary>
		private Table _mainTable;
		
		/// <summary>
		/// Control for sorting and paging toolbar of the popup dialog
		/// </summary>
		private Table _defpTable;
		
		/// <summary>
		/// Control for universal setting
		/// </summary>
		private Table _cpTable;
		
		/// <summary>
		/// Header of the universal settings section
		/// </summary>
		private HtmlGenericControl commonSettingsHeader;
		
		/// <summary>
		/// Flag means that current user permited to apply their setting for all users
		/// </summary>
		bool canManageProductSettings;
		#endregion
		
		#region Auxiliary fields
		/// <summary>
		/// LoadFields clears this before raising LoadDataSourceFields. HandleDeleteSettings uses
		/// its contents as the column indexes when no stored setting is left after a delete.
		/// </summary>
		public List<int> DefaultFieldPermutation
		{
			get { return defaultFieldPermutation; }
		}

		List<int> defaultFieldPermutation = new List<int>();

		/// <summary>
		/// A field's position in this collection is the number stored in saved permutations and
		/// used as the option value in both column lists. Handlers should therefore add fields in
		/// the same order on every request, or saved indexes will point at other columns.
		/// </summary>
		public Collection<DataControlField> Fields
		{
			get { return fields; }
		}

		Collection<DataControlField> fields = new Collection<DataControlField>();
		#endregion

		#region Public properties
		/// <summary>
		/// Identifier of control that uses settings provided by this dialog
		/// </summary>
		public string OptionsOfControlID;
		#endregion
		
		#region Private properties
		/// <summary>
		/// Builds a key that identifies settings group - control and page
		/// </summary>
		private string ProfileKey
		{
			// The key is lowercased, so the ID "Grid1" on "~/Admin/Users.aspx" gives
			// "grid1@~/admin/users.aspx". Each grid on each page gets its own setting.
			get { return BuildProfileKey(Page, OptionsOfControlID); }
		}
		#endregion
		
		#region Events

		public event EventHandler LoadDataSourceFields
		{
			add { loadDataSourceFields += value; }
			remove { loadDataSourceFields -= value; }
		}
		[NonSerialized]
		EventHandler loadDataSourceFields;

		public event EventHandler<GridSettingsEventArgs> SettingsChanged
		{
			add { settingsChanged += value; }
			remove { settingsChanged -= value; }
		}
		[NonSerialized]
		EventHandler<GridSettingsEventArgs> settingsChanged;
		#endregion
 
		#region Service methods
		/// <summary>
		/// Adds the "GridViewSettings." prefix and HTML-encodes the result. GetMessageRaw returns
		/// the same text without encoding; it is used for tooltips, list item text and script
		/// strings.
		/// </summary>
		private string GetMessage(string id)
		{
			return GetMessageG("GridViewSettings." + id);
		}

		private string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}

		private string GetMessageRaw(string id)
		{
			return GetMessageRawG("GridViewSettings." + id);
		}

		private string GetMessageRawG(string id)
		{
			// In the designer the message ID itself is shown, so the localization service is not
			// called.
			if (DesignMode)
				return id;
			return Nordenex.Services.BXLoc.GetModuleMessage("main", id);
		}

		/// <summary>
		/// This is static so that GetCurrentSettings(Page, string) can build the same key without a
		/// dialog instance.
		/// </summary>
		static string BuildProfileKey(Page page, string id)
		{
			return (id + "@" + page.AppRelativeVirtualPath).ToLowerInvariant();
		}

		/// <summary>
		/// Every grid shares one category, the class name; only ProfileKey tells their settings
		/// apart.
		/// </summary>
		static string ProfileCategory
		{
			get { return typeof(BXGridViewSettings).Name; }
		}
		#endregion
		
		#region Public static methods
		/// <summary>
		/// Serialize user settings as key-value pairs to store in form JSON Array
		/// </summary>
		public static string SerializeSettingsJSON(string fields, string sortfield, string sortorder, string pagesize)
		{
			// The fields string is inserted as it is, so it must already be an array literal. For
			// example, "['2','0']", "NAME", "asc", "20" gives
			// {'parameters':['2','0'],'sortfield':'NAME', 'sortorder':'asc', 'pagesize': '20'}.
			// GetCurrentSettings(string) reads this format back.
			System.Text.StringBuilder builder = new System.Text.StringBuilder();

			builder.Append("{");
			// Fields
			if (!string.IsNullOrEmpty(fields))
			{
				builder.Append("'parameters':");
				builder.Append(fields);
				builder.Append(",");
			}

			// Sort order and page size are required even when no sort field is chosen.
			if (string.IsNullOrEmpty(sortorder) || string.IsNullOrEmpty(pagesize))
				throw new InvalidOperationException("SerializeSettingsJSON input parameters can't be nulls.");

			// With no sort field, the direction is also blanked, so a direction is never stored on
			// its own.
			if (string.IsNullOrEmpty(sortfield))
			{
				sortfield = string.Empty;
				sortorder = string.Empty;
			}

			builder.AppendFormat("'sortfield':'{0}', 'sortorder':'{1}', 'pagesize': '{2}'",
				sortfield, sortorder, pagesize);

			builder.Append("}");

			return builder.ToString();
		}
		#endregion
		
		#region Common event handling

		/// <summary>
		/// Fill columns array by raising the LoadDataSourceFields event
		/// </summary>
		protected virtual void LoadFields()
		{
			// Both collections are cleared before the event, so repeated DataBind calls do not add
			// the same fields twice.
			Fields.Clear();
			defaultFieldPermutation.Clear();
			OnLoadDataSourceFields(this, EventArgs.Empty);
		}
		
		protected virtual void OnLoadDataSourceFields(object sender, EventArgs e)
		{
			if (loadDataSourceFields != null)
				loadDataSourceFields(sender, e);
		}
		
		protected virtual void OnSettingsChanged(object sender, GridSettingsEventArgs e)
		{
			if (settingsChanged != null)
				settingsChanged(sender, e);
		}

		/// <summary>
		/// OnInit hooks this to CommandClick. Only Button senders are acted on, and only the
		/// command names "save" and "reset".
		/// </summary>
		protected virtual void BXGridViewSettings_CommandClick(object sender, CommandEventArgs e)
		{
			Button b = sender as Button;
			if (b != null)
			{
				if (b.CommandName == "save")
					HandleSave(sender, e);
				
				if (b.CommandName == "reset")
					HandleDeleteSettings(sender, e);
			}
		}

		/// <summary>
		/// This is raised by the link button in the common settings table, whose CommandName is
		/// "deletesettings".
		/// </summary>
		protected virtual void BXGridViewSettings_DeleteSettings(object sender, CommandEventArgs e)
		{
			if (e == null || e.CommandName != "deletesettings")
				return;

			HandleDeleteSettings(sender, e);
		}

		protected virtual void HandleSave(object sender, CommandEventArgs e)
		{
			// The tables exist only after CreateChildControls, so a command that arrives earlier
			// does nothing.
			if (_defpTable == null || _cpTable == null)
				return;

			// These cell positions match the layout built in CreateDefaultSettingsTable: row 0
			// holds the field and direction lists, and row 1 holds the page size list. Changing
			// that layout means changing these indexes too.
			DropDownList listSortField = _defpTable.Rows[0].Cells[1].Controls[0] as DropDownList;
			DropDownList listSortOrder = _defpTable.Rows[0].Cells[2].Controls[0] as DropDownList;
			DropDownList listPageSize = _defpTable.Rows[1].Cells[1].Controls[0] as DropDownList;
			CheckBox ppCheck = _cpTable.Rows[0].Cells[0].Controls[0] as CheckBox;
			// When this is null or empty, SerializeSettingsJSON leaves out the 'parameters' entry,
			// and a later load then gives a null index array.
			string userFields = e.CommandArgument as string;

			// Prepare settings
			string current = SerializeSettingsJSON(
				userFields, listSortField.SelectedValue, listSortOrder.SelectedValue, listPageSize.SelectedValue);

			// <category, key> <local, json serialized parameters>
			BXProfileManager<string>.SetOption(ProfileCategory, ProfileKey, false, current);

			// The personal setting is always written. The call with true repeats the write as the
			// shared value, but only when the user has permission and ticked the checkbox.
			if (canManageProductSettings && ppCheck != null && ppCheck.Checked)
			{
				BXProfileManager<string>.SetOption(ProfileCategory, ProfileKey, true, current);
			}

			// The string just saved is parsed again, so listeners get the same form as settings
			// loaded from storage.
			GridSettingsEventArgs args = GetCurrentSettings(current);
			OnSettingsChanged(this, args);
		}

		protected virtual void HandleDeleteSettings(object sender, CommandEventArgs e)
		{
			// The flag is true only for a permitted user who used the delete link. The reset
			// button always passes false.
			BXProfileManager<string>.DeleteOption(
				ProfileCategory, ProfileKey, canManageProductSettings && e.CommandName == "deletesettings");

			// After the delete, whatever GetOption still returns (if anything) becomes the new
			// state.
			string current = BXProfileManager<string>.GetOption(ProfileCategory, ProfileKey, null);

			// With nothing stored, listeners get the default column indexes, no sorting and a page
			// size of 20.
			GridSettingsEventArgs args = (current != null) ?
				GetCurrentSettings(current) :
				new GridSettingsEventArgs(defaultFieldPermutation.ToArray(), string.Empty, string.Empty, 20);

			OnSettingsChanged(this, args);
		}

		/// <summary>
		/// Get saved configuration of control onto specifed page
		/// </summary>
		public static GridSettingsEventArgs GetCurrentSettings(Page page, string controlId)
		{
			// This is public and static, so a grid can read its saved settings without creating
			// the dialog.
			string value = BXProfileManager<string>.GetOption(ProfileCategory, BuildProfileKey(page, controlId), null);

			return GetCurrentSettings(value);
		}

		/// <summary>
		/// <param name="value">Serialized JSON settings</param>
		/// </summary>
		public static GridSettingsEventArgs GetCurrentSettings(string value)
		{
			// Returns null when the value cannot be read as an object: the value is null,
			// malformed or not a dictionary, or a cast fails. Those errors end in the
			// SystemException catch.
			object[] fields = null;
			string sortfield = string.Empty;
			string sortorder = string.Empty;
			string pagesize = string.Empty;
			
			System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

			try
			{
				Dictionary<string, object> current = serializer.DeserializeObject(value) as Dictionary<string, object>;
				if (current != null)
				{
					if (current.ContainsKey("sortfield"))
						sortfield = (string)current["sortfield"];
					
					if (current.ContainsKey("sortorder"))
						sortorder = (string)current["sortorder"];
					
					if (current.ContainsKey("pagesize"))
						pagesize = (string)current["pagesize"];
					
					if (current.ContainsKey("parameters"))
						fields = current["parameters"] as object[];
					
					int pagesz;
					// A missing or non-numeric page size leaves pagesz at 0.
					int.TryParse(pagesize, out pagesz);
					GridSettingsEventArgs args;
					
					int[] indexes = null;
					// Without a non-empty 'parameters' array, indexes stays null.
					// MakeFieldsPermutation then returns false and UserFields stays empty.
					if (fields != null && fields.Length > 0)
					{
						indexes = new int[fields.Length];
						for (int i = 0; i < fields.Length; i++)
							int.TryParse((string)fields[i], out indexes[i]);
					}

					args = new GridSettingsEventArgs(indexes, sortfield, sortorder, pagesz);

					return args;
				}
			}
			catch (SystemException)
			{
				// Just return null
				return null;
			}

			return null;
		}

		/// <summary>
		/// Runs at PreRender. Postback command handlers run before PreRender, so the values shown
		/// reflect any save or reset made in the same request.
		/// </summary>
		protected virtual void HandleLoad(object sender, EventArgs e)
		{
			GridSettingsEventArgs args = GetCurrentSettings(Page, OptionsOfControlID);
			
			// Maps the saved indexes onto the Fields collection that the current request loaded.
			if (args != null)
				args.MakeFieldsPermutation(Fields);
			
			if (_defpTable != null && _cpTable != null && _mainTable != null)
			{
				HtmlSelect sourceList = _mainTable.Rows[1].Cells[0].Controls[0] as HtmlSelect;
				HtmlSelect destinationList = _mainTable.Rows[1].Cells[2].Controls[0] as HtmlSelect;
				
				if (sourceList != null)
				{
					// Clears any selection in the available-columns list.
					foreach (ListItem li in sourceList.Items)
						li.Selected = false;
				}

				DropDownList listSortField = _defpTable.Rows[0].Cells[1].Controls[0] as DropDownList;
				DropDownList listSortOrder = _defpTable.Rows[0].Cells[2].Controls[0] as DropDownList;
				DropDownList listPageSize = _defpTable.Rows[1].Cells[1].Controls[0] as DropDownList;
				CheckBox setCommonCheck = _cpTable.Rows[0].Cells[0].Controls[0] as CheckBox;
				
				if (args != null)
				{
					// FindByValue returns null for a value that is not in the list, IndexOf(null)
					// is -1, and a -1 index clears the selection. For example, a saved page size
					// of 0 leaves no page size selected.
					listSortField.SelectedIndex = listSortField.Items.IndexOf(listSortField.Items.FindByValue(args.SortField));
					listSortOrder.SelectedIndex = listSortOrder.Items.IndexOf(listSortOrder.Items.FindByValue(args.SortOrder));
					listPageSize.SelectedIndex = listPageSize.Items.IndexOf(listPageSize.Items.FindByValue(args.PageSize.ToString()));


					// Each option value is the field's index in Fields, which is the form the
					// client script sends back on save.
					for (int i = 0; i < args.UserFields.Count; i++)
					{
						destinationList.Items.Add(new ListItem(args.UserFields[i].HeaderText,
							Fields.IndexOf(args.UserFields[i]).ToString()));
					}
				}
				else
				{
					// With no stored setting, the selected list shows every visible field in its
					// original order.
					for (int i = 0; i < Fields.Count; i++)
					{
						DataControlField field = Fields[i];

						if (field.Visible)
							destinationList.Items.Add(new ListItem(field.HeaderText, i.ToString()));
					}
				}
			}
		}
		#endregion

		#region Overrides (page lifecycle, etc...)
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// The permission is read once during init. HandleSave, HandleDeleteSettings and
			// rendering all use this value.
			canManageProductSettings = Security.BXPrincipal.Current.IsCanOperate("ProductSettingsManage");
			
			WindowTitle = GetMessage("WindowTitle");

			if (!DesignMode)
			{
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/utils.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXGridViewSettings.js");				
			}
			CommandClick += new CommandEventHandler(BXGridViewSettings_CommandClick);
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Reloads the stored settings into the controls before the base PreRender runs.
			HandleLoad(this, EventArgs.Empty);
			base.OnPreRender(e);
		}

		/// <summary>
		/// CreateChildControls calls this once the tables exist, so the lookups below find their
		/// controls.
		/// </summary>
		public override void DataBind()
		{
			// Bind events
			base.DataBind();

			// First, we need to load the data fields
			LoadFields();

			// Then, extract the field names and values
			ExtractFieldsListValues();
		}
		
		/// <summary>
		/// View state is turned off for these lists, so their items are rebuilt from Fields on
		/// every request. Option values are indexes into Fields.
		/// </summary>
		protected virtual void ExtractFieldsListValues()
		{
			if (_mainTable != null)
			{
				HtmlSelect allColsCtrl = _mainTable.Rows[1].Cells[0].Controls[0] as HtmlSelect;
				
				if (allColsCtrl != null)
				{
					foreach ( DataControlField field in Fields)
						allColsCtrl.Items.Add(new ListItem(field.HeaderText, Fields.IndexOf(field).ToString()));
				}
			}

			if (_defpTable != null)
			{
				DropDownList listSortField = _defpTable.Rows[0].Cells[1].Controls[0] as DropDownList;
				DropDownList listSortOrder = _defpTable.Rows[0].Cells[2].Controls[0] as DropDownList;
				DropDownList listPageSize = _defpTable.Rows[1].Cells[1].Controls[0] as DropDownList;
				
				if (listSortField != null)
				{
					foreach (DataControlField field in Fields)
					{
						// Only fields with a sort expression can be chosen, and the sort
						// expression is stored as the value.
						if (!string.IsNullOrEmpty(field.SortExpression))
							listSortField.Items.Add(new ListItem(field.HeaderText, field.SortExpression));
					}
				}
				
				if (listSortOrder != null)
				{
					listSortOrder.Items.Add(new ListItem(GetMessageRaw("Ascending"), "asc"));
					listSortOrder.Items.Add(new ListItem(GetMessageRaw("Descending"), "desc"));
				}

				// No fields available? Remove field sortors
				if (listSortField.Items.Count == 0)
				{
					// This placeholder has an empty value. Saving it stores an empty sort field,
					// and SerializeSettingsJSON then blanks the direction too.
					listSortField.Items.Add(new ListItem(GetMessageRaw("NoFields"), string.Empty));
					listSortField.Enabled = false;
					listSortOrder.Enabled = false;
				}
				
				if (listPageSize != null)
				{
					listPageSize.Items.Add(new ListItem("2", "2"));
					listPageSize.Items.Add(new ListItem("5", "5"));
					listPageSize.Items.Add(new ListItem("10", "10"));
					listPageSize.Items.Add(new ListItem("20", "20"));
					listPageSize.Items.Add(new ListItem("50", "50"));
					listPageSize.Items.Add(new ListItem("100", "100"));
					listPageSize.Items.Add(new ListItem("200", "200"));
					listPageSize.Items.Add(new ListItem("500", "500"));
					
					// This is the starting choice. HandleLoad replaces it when a setting is
					// stored.
					listPageSize.SelectedValue = "50";
				}
			}
		}

		/// <summary>
		/// Row 0 holds the captions. Row 1 holds the available list (cell 0), the transfer button
		/// (cell 1), the selected list (cell 2) and a cell 3 with up, br, down, br and delete. That
		/// is why the buttons later sit at control indexes 0, 2 and 4.
		/// </summary>
		protected virtual void CreateMainSettingsTable()
		{
			// Create a table
			Table tbl = new Table();
			tbl.CssClass = "GridViewSettings";
			
			// Add rows
			TableRow tr1 = new TableRow();
			TableRow tr2 = new TableRow();

			TableCell tc1 = new TableCell();
			TableCell tc2 = new TableCell();
			TableCell tc3 = new TableCell();
			TableCell tc4 = new TableCell();

			TableCell tc5 = new TableCell();
			TableCell tc6 = new TableCell();
			TableCell tc7 = new TableCell();
			TableCell tc8 = new TableCell();

			tbl.Rows.Add(tr1);
			tbl.Rows.Add(tr2);

			tr1.Cells.Add(tc1);
			tr1.Cells.Add(tc2);
			tr1.Cells.Add(tc3);
			tr1.Cells.Add(tc4);

			tr2.Cells.Add(tc5);
			tr2.Cells.Add(tc6);
			tr2.Cells.Add(tc7);
			tr2.Cells.Add(tc8);

			tc1.Text = GetMessage("AvaliableColumns") + ":";
			tc3.Text = GetMessage("SelectedColumns") + ":";

			// Create lists
			HtmlSelect lst1 = new HtmlSelect();
			HtmlSelect lst2 = new HtmlSelect();

			// Add it to panel
			tc5.Controls.Add(lst1);
			tc7.Controls.Add(lst2);

			// Set list ID's
			lst1.ID = "list_settings_all_columns";
			lst2.ID = "list_settings_selected_columns";
			lst1.Multiple = true;
			lst2.Multiple = true;

			lst1.EnableViewState = false;
			lst2.EnableViewState = false;

			// Create middle button
			Button btn1 = new Button();
			tc6.Controls.Add(btn1);

			btn1.Text = "  >  ";
			btn1.ToolTip = GetMessageRaw("ButtonTitle.Transfer");

			btn1.EnableViewState = false;

			// Create right buttons
			Button btn2 = new Button();
			Button btn3 = new Button();
			Button btn4 = new Button();
			HtmlGenericControl br1 = new HtmlGenericControl("br");
			HtmlGenericControl br2 = new HtmlGenericControl("br");
			tc8.Controls.Add(btn2);
			tc8.Controls.Add(br1);
			tc8.Controls.Add(btn3);
			tc8.Controls.Add(br2);
			tc8.Controls.Add(btn4);

			btn2.EnableViewState = false;
			btn3.EnableViewState = false;
			btn4.EnableViewState = false;

			btn2.Text = GetMessage("ButtonText.MoveUp");
			btn3.Text = GetMessage("ButtonText.MoveDown");
			btn4.Text = GetMessageG("Kernel.Delete");

			btn2.ToolTip = GetMessageRaw("ButtonTitle.MoveUp");
			btn3.ToolTip = GetMessageRaw("ButtonTitle.MoveDown");
			btn4.ToolTip = GetMessageRaw("ButtonTitle.Delete");

			// Save in fields
			this._mainTable = tbl;

			// Add table to panel
			Content.Add(tbl);
		}
		
		/// <summary>
		/// Row 0 holds a caption, the sort field list and the direction list. Row 1 holds a caption
		/// and the page size list spanning two cells. HandleSave, HandleLoad and
		/// ExtractFieldsListValues all rely on these positions.
		/// </summary>
		protected virtual void CreateDefaultSettingsTable()
		{
			Table tbl = new Table();
			tbl.CssClass = "GridViewSettings";

			TableRow tr1 = new TableRow();
			TableRow tr2 = new TableRow();

			TableCell tc1 = new TableCell();
			TableCell tc2 = new TableCell();
			TableCell tc3 = new TableCell();

			TableCell tc5 = new TableCell();
			TableCell tc6 = new TableCell();

			tbl.Rows.Add(tr1);
			tbl.Rows.Add(tr2);

			tr1.Cells.Add(tc1);
			tr1.Cells.Add(tc2);
			tr1.Cells.Add(tc3);

			tr2.Cells.Add(tc5);
			tr2.Cells.Add(tc6);

			tc1.Text = GetMessage("SortByField");
			
			DropDownList list1 = new DropDownList();
			DropDownList list2 = new DropDownList();

			list1.ID = "order_field";
			list2.ID = "order_direction";

			list1.EnableViewState = false;
			list2.EnableViewState = false;

			tc2.Controls.Add(list1);
			tc3.Controls.Add(list2);

			tc5.Text = GetMessage("RowsOnPage");

			DropDownList list3 = new DropDownList();
			list3.ID = "nav_page_size";

			list3.EnableViewState = false;

			tc6.Controls.Add(list3);
			tc6.ColumnSpan = 2;

			// Save
			this._defpTable = tbl;
			
			// Add table to panel
			Content.Add(tbl);
		}
		
		/// <summary>
		/// Builds a single row: the "apply to all" checkbox, its label, a separator and the
		/// delete-shared-settings link. HandleSave, HandleLoad and PrepareControlForRendering all
		/// look these up by cell position.
		/// </summary>
		protected virtual void CreateCommonSettingsTable()
		{
			Table tbl = new Table();
			tbl.CssClass = "GridViewSettings";
			
			TableRow tr1 = new TableRow();

			TableCell tc1 = new TableCell();
			TableCell tc2 = new TableCell();
			TableCell tc3 = new TableCell();
			TableCell tc4 = new TableCell();

			tbl.Rows.Add(tr1);

			tr1.Cells.Add(tc1);
			tr1.Cells.Add(tc2);
			tr1.Cells.Add(tc3);
			tr1.Cells.Add(tc4);

			CheckBox chk = new CheckBox();
			chk.ID = "set_default";
			tc1.Controls.Add(chk);

			Label lbl = new Label();
			lbl.Text = GetMessage("DefaultToAll");
			tc2.Controls.Add(lbl);

			tc3.Text = "|";

			// Delete option
			LinkButton del = new LinkButton();
			del.ID = "deleteSettings";
			del.ToolTip = GetMessageRaw("DeleteDefaultSettings");
			del.CommandName = "deletesettings";
			del.CommandArgument = "1";
			// A Command handler is attached to the link itself, because it does not go through the
			// dialog's CommandClick.
			del.Command += new CommandEventHandler(BXGridViewSettings_DeleteSettings);

			tc4.Controls.Add(del);

			// Save
			this._cpTable = tbl;
			
			// Add table to panel
			Content.Add(tbl);
		}
		
		/// <summary>
		/// The order in which items are added to Content is the order they render. DataBind comes
		/// last because it fills lists inside the tables created here.
		/// </summary>
		protected override void CreateChildControls()
		{
			// Intialize popup
			base.CreateChildControls();

			HtmlGenericControl h2 = new HtmlGenericControl("h2");
			h2.InnerText = GetMessage("Header.DefaultColumns");
			Content.Add(h2);
			CreateMainSettingsTable();

			HtmlGenericControl h2a = new HtmlGenericControl("h2");
			h2a.InnerText = GetMessage("Header.DefaultParameters");
			Content.Add(h2a);
			CreateDefaultSettingsTable();

			commonSettingsHeader = new HtmlGenericControl("h2");
			commonSettingsHeader.InnerText = GetMessage("Header.CommonSettings");
			Content.Add(commonSettingsHeader);

			CreateCommonSettingsTable();

			DataBind();
		}

		protected override void PrepareControlForRendering()
		{
			// Cancel closes the dialog on the client and returns false, so no postback happens.
			OnCancelClientClick = string.Format("{0}.ClosePopupDialog(); return false;", GetJSObjectName());

			// Modify settings tables
			if (_mainTable != null)
			{
				_mainTable.CellSpacing = 0;

				HtmlSelect lst1 = _mainTable.Rows[1].Cells[0].Controls[0] as HtmlSelect;
				HtmlSelect lst2 = _mainTable.Rows[1].Cells[2].Controls[0] as HtmlSelect;

				lst1.Size = 10;
				lst2.Size = 10;

				lst1.Attributes["class"] = "select";
				lst2.Attributes["class"] = "select";

				Button btn1 = _mainTable.Rows[1].Cells[1].Controls[0] as Button;
				Button btn2 = _mainTable.Rows[1].Cells[3].Controls[0] as Button;
				Button btn3 = _mainTable.Rows[1].Cells[3].Controls[2] as Button;
				Button btn4 = _mainTable.Rows[1].Cells[3].Controls[4] as Button;

				btn2.CssClass = "button";
				btn3.CssClass = "button";
				btn4.CssClass = "button";

				// All four buttons start disabled. The onchange handlers below enable them once an
				// option is selected.
				btn1.Attributes["disabled"] = "disabled";
				btn2.Attributes["disabled"] = "disabled";
				btn3.Attributes["disabled"] = "disabled";
				btn4.Attributes["disabled"] = "disabled";

				lst1.Attributes["onchange"] = string.Format(@"var obj = document.getElementById('{0}'); if (obj) obj.disabled = (this.selectedIndex == -1);", btn1.ClientID);

				btn1.OnClientClick = string.Format(@"var obj = document.getElementById('{0}'); if (obj) jsSelectUtils.addSelectedOptions({0}, '{1}'); return false;",
					lst1.ClientID, lst2.ClientID);

				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				builder.AppendFormat("var b2 = document.getElementById('{0}');", btn2.ClientID);
				builder.AppendFormat("var b3 = document.getElementById('{0}');", btn3.ClientID);
				builder.AppendFormat("var b4 = document.getElementById('{0}');", btn4.ClientID);

				builder.Append("b2.disabled=b3.disabled=b4.disabled=(this.selectedIndex == -1);");
				
				lst2.Attributes["onchange"] = builder.ToString();

				btn2.OnClientClick = string.Format(@"jsSelectUtils.moveOptionsUp(document.getElementById('{0}')); return false;", lst2.ClientID);
				btn3.OnClientClick = string.Format(@"jsSelectUtils.moveOptionsDown(document.getElementById('{0}')); return false;", lst2.ClientID);
				// After deleting options, the list's onchange is called again so the move and
				// delete buttons match the new selection.
				btn4.OnClientClick = string.Format(@"var d2 = document.getElementById('{0}'); jsSelectUtils.deleteSelectedOptions('{0}'); if (d2) d2.onchange(); return false;", lst2.ClientID);

				Panel panel = GetButtonsPanel();
				if (panel != null && panel.Controls.Count > 0)
				{
					Button btn = panel.Controls[0] as Button;
					// The first button of the buttons panel posts back with the selected-columns
					// JSON as its argument, in place of a normal submit.
					btn.OnClientClick = string.Format(@"var js = jsSelectUtils.getSelectedJSON('{0}'); __doPostBack('{1}', js); return false;",
						lst2.ClientID, btn.UniqueID);
				}
			}

			if (_defpTable != null)
			{
				_defpTable.CellSpacing = 0;
			}

			if (commonSettingsHeader != null)
				commonSettingsHeader.Visible = canManageProductSettings;

			if (_cpTable != null)
			{
				_cpTable.Visible = canManageProductSettings;
				_cpTable.CellSpacing = 0;

				Label lbl1 = _cpTable.Rows[0].Cells[1].Controls[0] as Label;

				lbl1.Attributes["for"] = "set_default";

				LinkButton del = _cpTable.Rows[0].Cells[3].Controls[0] as LinkButton;
				del.CssClass = "delete-icon";
				// The delete link asks for confirmation on the client and posts back only if the
				// user confirms.
				del.OnClientClick = "if(confirm('" + Nordenex.Services.Js.BXJSUtility.Encode(GetMessageRaw("DeleteConfirmation")) +
					"'))" + Page.ClientScript.GetPostBackEventReference(del, string.Empty) + ";return false;";
			}

			base.PrepareControlForRendering();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (!DesignMode)
				writer.WriteLine(@"<style type=""text/css"">table.GridViewSettings td {font-size:11px; padding:3px 3px 4px 0px;}</style>");

			base.Render(writer);
		}
		#endregion
	}
	
	#region Event arguments
	/// <summary>
	/// Event arguments that used to deliver user selected settings
	/// for the client BXGridView-based controls
	/// </summary>
	public class GridSettingsEventArgs : EventArgs
	{		
		#region Private auxiliary fields
		/// <summary>
		/// This stays null until MakeFieldsPermutation or the UserFields getter creates it.
		/// </summary>
		private List<DataControlField> _fields;
		private int[] _indexes;
		
		private string _sortString;
		private string _sortOrder;

		private int _pageSize;
		#endregion
		
		#region Public output properties
		/// <summary>
		/// Returns permutation of original fields
		/// </summary>
		public ReadOnlyCollection<DataControlField> UserFields
		{
			// If MakeFieldsPermutation has not filled the list, this returns an empty read-only
			// list with capacity for the index count.
			get
			{
				if (_fields == null)
				{
					int count = 0;
					if (_indexes != null)
						count = _indexes.Length;

					_fields = new List<DataControlField>(count);
				}

				return _fields.AsReadOnly();
			}
		}

		public int[] UserFieldsI
		{
			get { return _indexes; }
		}

		public string SortField
		{
			get { return _sortString; }
		}

		public string SortOrder
		{
			get { return _sortOrder; }
		}

		public int PageSize
		{
			get { return _pageSize; }
		}
		#endregion
		
		#region Public methods
		/// <summary>
		/// The index array is kept as passed and may be null, for example when no columns were
		/// saved.
		/// </summary>
		public GridSettingsEventArgs(int[] fieldsPermutation, string sort, string order, int pagesize)
		{
			_indexes = fieldsPermutation;
			_sortString = sort;
			_sortOrder = order;
			_pageSize = pagesize;
		}

		/// <summary>
		/// Returns false and leaves the fields unchanged when either input is null. Indexes outside
		/// the range are skipped. For example, [2, 9, 0] over four fields gives the fields at 2 and
		/// 0, in that order. A second call clears and rebuilds the list.
		/// </summary>
		public bool MakeFieldsPermutation(IList originalFields)
		{
			if (originalFields == null || _indexes == null)
				return false;

			if (_fields == null)
				_fields = new List<DataControlField>(_indexes.Length);
			else
				_fields.Clear();

			if (_indexes != null && _indexes.Length > 0)
			{
				int index;

				for (int i = 0; i < _indexes.Length; i++)
				{
					index = _indexes[i];
					
					if (index < 0 || index >= originalFields.Count)
						continue;
					
					_fields.Add((DataControlField)originalFields[index]);
				}
			}

			return true;
		}
		#endregion
	}
	#endregion



	/// <summary>
	/// User-control base whose helpers look up messages through BXLoc with the control as context.
	/// They return HTML-encoded, raw or script-encoded text. GetMessageFormat formats first and
	/// then encodes, so the arguments are encoded too. Encode, JSEncode and UrlEncode pass null
	/// through as null.
	/// </summary>
	public class BXControl : UserControl
	{
		public string GetMessage(string key)
		{
			return HttpUtility.HtmlEncode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}
		public string GetMessageFormat(string key, params object[] args)
		{
			return HttpUtility.HtmlEncode(string.Format(Nordenex.Services.BXLoc.GetMessage(this, key), args));
		}
		public string GetMessageRaw(string key)
		{
			return Nordenex.Services.BXLoc.GetMessage(this, key);
		}
		public string GetMessageJS(string key)
		{
			return Nordenex.Services.Js.BXJSUtility.Encode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}
		public string Encode(string text)
		{
			return (text == null) ? null : HttpUtility.HtmlEncode(text);
		}
		public string JSEncode(string text)
		{
			return (text == null) ? null : Nordenex.Services.Js.BXJSUtility.Encode(text);
		}
		public string UrlEncode(string text)
		{
			return (text == null) ? null : HttpUtility.UrlEncode(text);
		}
	}
}
