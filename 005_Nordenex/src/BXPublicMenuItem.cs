/*
 * Defines a menu entry and its helpers: the kinds of condition an entry can carry, an ordering by
 * Sort, and the item with its links, tree links and request-dependent state. Parent and Children
 * can be set only inside this assembly, where the menu cache builds site maps. IsSelected matches
 * the entry's links, and recursively its children, against the current request; IsAccessible tests
 * the entry's condition against the request, the user or the clock.
 */
using System;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex
{
	/// <summary>
	/// IsAccessible reads each value; None always passes.
	/// </summary>
	public enum ConditionType
	{
		None, FileOrFolder, Group, Time, Url
	}

	/// <summary>
	/// Compares menu item child nodes
	/// </summary>
	public class BXPublicMenuItemSortComparer : IComparer<BXPublicMenuItem>
	{
		#region IComparer<BXPublicMenuItem> Members

		/// <summary>
		/// Ascending by Sort; equal values keep no defined order under List.Sort.
		/// </summary>
		public int Compare(BXPublicMenuItem x, BXPublicMenuItem y)
		{
			return x.Sort.CompareTo(y.Sort);
		}

		#endregion
	}

	public class BXPublicMenuItem
	{
		// ==========================================================
		// Properties
		// ==========================================================

		string title;
		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		/// <summary>
		/// The first of Links, or the empty string when there are none. Setting it replaces the
		/// first link or adds one.
		/// </summary>
		public string Link
		{
			get
			{
				if (this.links.Count == 0)
					return "";
				else
					return this.links[0];
			}
			set
			{
				if (this.links.Count == 0)
					this.links.Add(value);
				else
					this.links[0] = value;
			}
		}

		private int sort;
		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}

		private ConditionType conditionType;
		public ConditionType ConditionType
		{
			get { return this.conditionType; }
			set { this.conditionType = value; }
		}

		private string condition;
		public string Condition
		{
			get { return this.condition; }
			set { this.condition = value; }
		}

		private string paramName;
		public string ParamName
		{
			get { return this.paramName; }
			set { this.paramName = value; }
		}

		private string paramValue;
		public string ParamValue
		{
			get { return this.paramValue; }
			set { this.paramValue = value; }
		}

		/// <summary>
		/// Several links may share one item; IsSelected tests each of them.
		/// </summary>
		List<string> links = new List<string>();
		public List<string> Links
		{
			get { return this.links; }
			set { this.links = value; }
		}

		private BXPublicMenuItemCollection children = null;
		public BXPublicMenuItemCollection Children
		{
			get { return this.children; }
			internal set { this.children = value; }
		}

		private BXPublicMenuItem parent = null;
		public BXPublicMenuItem Parent
		{
			get { return this.parent; }
			internal set { this.parent = value; }
		}

		/// <summary>
		/// True when a relative link's virtual path equals the current menu url, is a folder prefix
		/// of it, or is the 'default.aspx' of a url ending in '/'. Every query parameter in that
		/// link must also be in the request query with an equal value, ignoring case. Any selected
		/// child also makes the item selected.
		/// </summary>
		public bool IsSelected
		{
			get
			{
				NameValueCollection request = HttpContext.Current.Request.QueryString;
				string requestedUrl = Services.BXSefUrlManager.CurrentMenuUrl;
				bool isSamePath; string path;

				foreach (string link in this.Links)
				{
					isSamePath = false;
					path = null;

					try
					{
						// Links that BXUri cannot parse, and absolute links, leave path null and
						// never select.
						BXUri uri = new BXUri(link);
						if (uri.UriType != BXUriType.Absolute)
							path = IO.BXPath.ToVirtualRelativePath(BXUri.GetPath(uri.RelativeUri));
					}
					catch { }

					isSamePath = (path != null && (requestedUrl.StartsWith(path + '/', StringComparison.InvariantCultureIgnoreCase) || string.Equals(requestedUrl, path, StringComparison.InvariantCultureIgnoreCase) || string.Equals(requestedUrl + "default.aspx", path, StringComparison.InvariantCultureIgnoreCase)));

					if (isSamePath)
					{
						bool matches = true;
						DataTypes.BXQueryString qs = BXUri.GetQueryString(link);

						foreach (string qk in qs.Keys)
							if (request[qk] == null || !request[qk].Equals(qs[qk], StringComparison.InvariantCultureIgnoreCase))
								matches = false;

						if (matches)
							return true;
					}
				}

				// Recursive check down the loaded Children.
				if (this.children != null)
					foreach (BXPublicMenuItem item in this.children)
						if (item.IsSelected)
							return true;

				return false;
			}
		}

		/// <summary>
		/// Evaluates the item's condition against the current request. FileOrFolder passes when the
		/// current path starts with the condition path. Group passes when the user is in a listed
		/// role. Time passes when the current time lies between the two bounds, inclusive. Url
		/// passes when a named parameter is present or has a given query value.
		/// </summary>
		public bool IsAccessible
		{
			get
			{
				HttpContext currentContext = HttpContext.Current;
				string currentPath = BXUri.ToRelativeUri(currentContext.Request.AppRelativeCurrentExecutionFilePath);

				switch (this.ConditionType)
				{
					case ConditionType.None:
						return true;

					case ConditionType.FileOrFolder:
						// A case-sensitive prefix test of the relative current path.
						if (currentPath.StartsWith(BXUri.ToRelativeUri(this.Condition)))
							return true;
						break;

					case ConditionType.Group:
						// An empty group list lets everyone see the item.
						if (string.IsNullOrEmpty(this.Condition))
							return true;
						List<string> xlist = new List<string>(Services.Text.BXStringUtility.StringToList(this.Condition));
						string[] allGroups;
						// The current user must be a Nordenex.Security.BXPrincipal here, or the
						// call fails with a null reference.
						allGroups = (currentContext.User as Nordenex.Security.BXPrincipal).GetAllRoles();

						foreach (string role in allGroups)
							if (xlist.Contains(role))
								return true;
						break;

					case ConditionType.Time:
						DateTime startTime = System.DateTime.MinValue;
						DateTime endTime = System.DateTime.MaxValue;
						// The interval string is parsed twice; element 0 is the start and element
						// 1 the end.
						startTime = Services.Text.BXStringUtility.StringToTimeInterval(this.Condition)[0];
						endTime = Services.Text.BXStringUtility.StringToTimeInterval(this.Condition)[1];
						if (System.DateTime.Now >= startTime && System.DateTime.Now <= endTime)
							return true;
						break;

					case ConditionType.Url:
						if (currentContext != null && currentContext.Request != null)
						{
							// One token: the parameter exists anywhere HttpRequest's indexer
							// looks. Two tokens: the query string value equals the second token,
							// ignoring case.
							if (Services.Text.BXStringUtility.StringToParam(this.Condition).Length == 1 && currentContext.Request[Services.Text.BXStringUtility.StringToParam(this.Condition)[0]] != null)
								return true;

							if (Services.Text.BXStringUtility.StringToParam(this.Condition).Length == 2)
								if (currentContext.Request.QueryString[Services.Text.BXStringUtility.StringToParam(this.Condition)[0]] != null &&
								currentContext.Request.QueryString[Services.Text.BXStringUtility.StringToParam(this.Condition)[0]].Equals(Services.Text.BXStringUtility.StringToParam(this.Condition)[1], StringComparison.InvariantCultureIgnoreCase))
									return true;
						}
						break;
				}

				return false;
			}
		}

		/// <summary>
		/// Absolute form through BXUri; links it cannot parse are returned raw.
		/// </summary>
		public string Href
		{
			get
			{
				string raw = this.Link;

				try
				{
					BXUri uri = new BXUri(raw);
					return uri.AbsoluteUri;
				}
				catch
				{
					return raw;
				}
			}
		}

		public BXPublicMenuItem()
		{
			this.links = new List<string>();
			this.children = null;
			this.parent = null;
		}

		/// <summary>
		/// Copies the fields and makes a new Links list; Parent and Children are left null, so the
		/// clone is detached from any tree.
		/// </summary>
		public BXPublicMenuItem Clone()
		{
			BXPublicMenuItem cloned = new BXPublicMenuItem();

			cloned.title = this.title;
			cloned.sort = this.sort;
			cloned.conditionType = this.conditionType;
			cloned.condition = this.condition;
			cloned.paramName = this.paramName;
			cloned.paramValue = this.paramValue;
			cloned.links = new List<string>(this.links);
			cloned.children = null;
			cloned.parent = null;

			return cloned;
		}
	}

}
