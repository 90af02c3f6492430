/*
 * Lets the page designer edit a tab control in place, with each tab's content as its own editable
 * region. Initialize checks the component and keeps a typed reference to it. GetDesignTimeHtml
 * adds one region per tab, named by the tab's index. Get/SetEditableDesignerRegionContent map a
 * region back to its tab through FindTab, then turn the tab's controls into markup or rebuild them
 * from markup through the designer host.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;

namespace Nordenex.UI.Design
{
	/// <summary>
	/// Design-time support of BXTabControl: the content of each tab is an editable region, named
	/// by the tab's position as the tab marks its panel.
	/// </summary>
	internal class BXTabControlDesigner : CompositeControlDesigner
	{
		/// <summary>
		/// Set only in Initialize; every other method reads it, so the designer must be initialized
		/// before it renders or edits regions.
		/// </summary>
		BXTabControl _component;

		public override void Initialize(IComponent component)
		{
			Type t = typeof(BXTabControl);
			// IsInstanceOfType also accepts subclasses of BXTabControl, and a null component fails
			// the check, so it is rejected with the same ArgumentException.
			if (!t.IsInstanceOfType(component))
			{
				throw new ArgumentException(
					String.Format(System.Globalization.CultureInfo.CurrentCulture,
					"ControlDesigner_ArgumentMustBeOfType", new object[] { t.FullName }), "component");
			}

			base.Initialize(component);
			_component = (BXTabControl)Component;
		}

		public override bool AllowResize
		{
			get { return true; }
		}

		public override string GetDesignTimeHtml(DesignerRegionCollection regions)
		{
			// Without a region collection the control renders as plain HTML, with no editable
			// regions and without rebuilding the child controls first.
			if (regions == null)
				return base.GetDesignTimeHtml();

			// The child controls are built before the regions are added, so the HTML from the base
			// class shows the current tabs.
			CreateChildControls();
			for (int i = 0; i < _component.Tabs.Count; i++)
			{
				// The region name is the tab's zero-based index as text; for example, the third
				// tab gets "2", and FindTab parses it back. The tab text only labels the region.
				EditableDesignerRegion region = new EditableDesignerRegion(this, i.ToString());
				region.Description = _component.Tabs[i].Text;
				regions.Add(region);
			}
			return base.GetDesignTimeHtml();
		}

		public override string GetEditableDesignerRegionContent(EditableDesignerRegion region)
		{
			BXTabControlTab tab = FindTab(region);
			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			// Gives an empty string when the region matches no tab or no designer host is
			// available; otherwise the tab's inner content is written out as markup.
			return host != null && tab != null ? ControlPersister.PersistInnerProperties(tab, host) : string.Empty;
		}

		public override void SetEditableDesignerRegionContent(EditableDesignerRegion region, string content)
		{
			// Null content leaves the tab as it is; any other content replaces the tab's controls,
			// not adds to them. If no host is found, the tab is still cleared and stays empty.
			if (content == null)
				return;
			BXTabControlTab tab = FindTab(region);
			if (tab == null)
				return;

			tab.Controls.Clear();

			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			if (host != null)
			{
				Control[] controls = ControlParser.ParseControls(host, content);
				if (controls != null)
					foreach (Control c in controls)
						tab.Controls.Add(c);
			}
		}

		private BXTabControlTab FindTab(EditableDesignerRegion region)
		{
			int index;
			// Gives null for a missing region, a name that is not an integer, or an index outside
			// the tab list; for example, "5" with three tabs matches nothing.
			if (region == null || !int.TryParse(region.Name, out index) || index < 0 || index >= _component.Tabs.Count)
				return null;
			return _component.Tabs[index];
		}
	}
}
