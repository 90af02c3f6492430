/*
 * Finds controls in ASP.NET control trees and saves or restores the values of form controls.
 * StoreControl turns a control into a plain value (text, checked state, selected values, or editor
 * settings), and any other control into a BXParamsBag of its children's values keyed by ID;
 * RestoreControl reads the same shapes back recursively, skipping values of the wrong type. The
 * two must be kept in step whenever a control type is added.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Linq;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Reflection;
using System.Web.UI.HtmlControls;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using System.Data.SqlClient;
using Nordenex.Services;

namespace Nordenex.UI
{
	public static class BXControlUtility
	{
		/// <summary>
		/// Иищет контрол с заданным Identifier. Не использовать для поиска дочерних контролов!
		/// </summary>
		public static Control FindControlEx(string controlId, Page pageRoot)
		{
			// A null page or empty ID gives null. On admin pages the page's own recursive search
			// is used; otherwise a page with a master page is searched from the master's naming
			// container.
			if (pageRoot == null || String.IsNullOrEmpty(controlId))
				return null;

			BXAdminPage adminPage = pageRoot as BXAdminPage;
			if (adminPage != null)
				return adminPage.FindControlRecursive(controlId);

			return pageRoot.Master == null ? pageRoot.FindControl(controlId) : BXAdminPage.FindControlRecursive(controlId, pageRoot.Master.NamingContainer);
		}

		public static TControl FindParentControlOfType<TControl>(Control childControl) where TControl : Control
		{
			if (childControl == null)
				return null;

			// Only an exact type match counts, not a subclass, and the control itself is tested
			// before its parents.
			if (childControl.GetType() == typeof(TControl))
				return (TControl)childControl;

			return FindParentControlOfType<TControl>(childControl.Parent);
		}

		public static Control FindControl(Control control, string controlID)
		{
			Control parentControl = control;
			Control result = null;
			// Walks up through naming containers, searching each one, until a match is found or
			// the page is reached; a null naming container before the page throws HttpException.
			if (control != control.Page)
			{
				while (result == null && parentControl != control.Page)
				{
					parentControl = parentControl.NamingContainer;
					if (parentControl == null)
						throw new HttpException("No Naming Container");
					result = parentControl.FindControl(controlID);
				}
				return result;
			}
			else
				return control.FindControl(controlID);
		}
		public static Control FindControlInContainer(Control control, string controlID)
		{
			Control result = control.FindControl(controlID);
			if (result == null)
			{
				// Depth-first: only children that are naming containers are searched further, and
				// the first match wins.
				foreach (Control child in control.Controls)
				{
					if (child is INamingContainer)
					{
						result = FindControlInContainer(child, controlID);
						if (result != null)
							break;
					}
				}
			}

			return result;
		}

		public static object StoreControl(Control c)
		{
			TextBox txt = c as TextBox;
			if (txt != null)
				return txt.Text;

			CheckBox check = c as CheckBox;
			if (check != null)
				return check.Checked;

			RadioButton radio = c as RadioButton;
			if (radio != null)
				return radio.Checked;

			DropDownList drop = c as DropDownList;
			if (drop != null)
				return drop.SelectedValue;

			ListBox list = c as ListBox;
			if (list != null)
			{
				List<string> selItems = new List<string>();
				foreach (ListItem item in list.Items)
					if (item.Selected)
						selItems.Add(item.Value);

				return selItems.ToArray();
			}

			CheckBoxList chList = c as CheckBoxList;
			if (chList != null)
			{
				List<string> selItems = new List<string>();
				foreach (ListItem item in chList.Items)
					if (item.Selected)
						selItems.Add(item.Value);

				return selItems.ToArray();
			}

			BXWebEditor webEditor = c as BXWebEditor;
			if (webEditor != null)
				return new object[] { webEditor.UseHTMLEditor, (int)webEditor.StartMode, webEditor.Content };

			// Left null until a child yields a value, so a container with nothing to store returns
			// null and its parent records no entry for it.
			BXParamsBag<object> d = null;
			foreach (Control cc in c.Controls)
			{
				object value = StoreControl(cc);
				if (value != null)
				{
					if (d == null)
						d = new BXParamsBag<object>();
					string id = cc.ID;
					if (id == null)
					{
						id = cc.ClientID;
						id = cc.ID;
					}
					d.Add(cc.ID, value);
				}
			}

			return d;
		}

		public static void RestoreControl(Control c, object v)
		{
			if (v == null)
				return;

			TextBox txt = c as TextBox;
			if (txt != null)
			{
				string t = v as string;
				if (t != null)
					txt.Text = t;
				return;
			}

			CheckBox check = c as CheckBox;
			if (check != null)
			{
				if (v is bool)
					check.Checked = (bool)v;
				return;
			}

			RadioButton radio = c as RadioButton;
			if (radio != null)
			{
				if (v is bool)
					radio.Checked = (bool)v;
				return;
			}

			DropDownList drop = c as DropDownList;
			if (drop != null)
			{
				string val = v as string;
				if (v != null)
					drop.SelectedValue = val;
				return;
			}

			ListBox list = c as ListBox;
			if (list != null)
			{
				string[] items = v as string[];
				if (items != null)
					foreach (ListItem item in list.Items)
						item.Selected = BXSet.Contains(items, item.Value);
				return;
			}

			CheckBoxList chList = c as CheckBoxList;
			if (chList != null)
			{
				string[] items = v as string[];
				if (items != null)
					foreach (ListItem item in chList.Items)
						item.Selected = BXSet.Contains(items, item.Value);
				return;
			}

			BXWebEditor webEditor = c as BXWebEditor;
			if (webEditor != null)
			{
				object[] arr = v as object[];
				// The array must match the three-element shape StoreControl writes: the flag, the
				// start mode as an int, and the content.
				if (arr != null && arr.Length == 3 && arr[0] is bool && arr[1] is int && arr[2] is string)
				{
					webEditor.UseHTMLEditor = (bool)arr[0];
					webEditor.StartMode = (BXWebEditor.StartModeType)arr[1];
					webEditor.Content = (string)arr[2];
				}
				return;
			}

			// Each child whose ID is a key in the bag gets its stored value restored, descending
			// into nested bags.
			BXParamsBag<object> bag = v as BXParamsBag<object>;
			if (bag != null)
				foreach (Control cc in c.Controls)
				{
					string id = cc.ID;
					if (id == null)
					{
						id = cc.ClientID;
						id = cc.ID;
					}
					if (bag.ContainsKey(id))
						RestoreControl(cc, bag[id]);
				}
		}

		public static bool IsChildOf(Control control, Type type)
		{
			// Starts at the parent, so the control itself never counts; subclasses of type match.
			for (Control parent = control.Parent; parent != null; parent = parent.Parent)
			{
				if (type.IsInstanceOfType(parent))
					return true;
			}
			return false;
		}
	}
}
