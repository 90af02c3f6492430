/*
 * Provides design-time support for BXPopupDialog through a single editable region named "Content".
 * Initialize binds the base designer to the dialog's _root control and keeps the dialog itself in
 * _component. GetDesignTimeHtml registers the region, CreateChildControls tags ContentPanel as
 * region "0", and the region-content methods convert between the dialog's controls and markup
 * text.
 */
namespace Nordenex.UI.Design
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.Design;
	using System.Web.UI.Design.WebControls;
	using System.Globalization;
	using Nordenex.Services;

	class BXPopupDialogDesigner : CompositeControlDesigner
	{
		BXPopupDialog _component;

		public override void Initialize(IComponent component)
		{
			try
			{
				Type refererType = typeof(BXPopupDialog);
				if (!refererType.IsInstanceOfType(component))
				{
					throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "ControlDesigner_ArgumentMustBeOfType", new object[] { refererType.FullName }), "component");
				}
				// The base designer is attached to _root, not to the dialog, so Component refers
				// to _root; the next line assumes _root's parent is the dialog, and the cast fails
				// otherwise.
				base.Initialize(((BXPopupDialog)component)._root);
				_component = (BXPopupDialog)((Control)this.Component).Parent;
			}
			catch (Exception)
			{
				throw;
			}
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			Panel contentPanel = _component.ContentPanel;

			if (contentPanel != null)
				contentPanel.Attributes[DesignerRegion.DesignerRegionAttributeName] = "0";
		}

		public override string GetDesignTimeHtml(DesignerRegionCollection regions)
		{
			EditableDesignerRegion region = new EditableDesignerRegion(this, "Content");
			region.Description = "Content of popup window";
			region.Properties[typeof(Control)] = _component;
			region.EnsureSize = true;
			region.Highlight = false;
			regions.Add(region);
			return base.GetDesignTimeHtml();
		}

		public override string GetEditableDesignerRegionContent(EditableDesignerRegion region)
		{
			IDesignerHost designerHost = (IDesignerHost)base.Component.Site.GetService(typeof(IDesignerHost));
			if (designerHost != null && region.Name == "Content")
			{
				StringBuilder sb = new StringBuilder();
				// Each content control is written as markup on its own line. No controls gives an
				// empty string.
				if (_component.Content.Count > 0)
				{
					for (int i = 0; i < _component.Content.Count; i++)
						sb.AppendLine(ControlPersister.PersistControl(_component.Content[i], designerHost));
				}
				return sb.ToString();
			}
			return string.Empty;
		}

		public override void SetEditableDesignerRegionContent(EditableDesignerRegion region, string content)
		{
			if (content == null)
				return;
			if (region == null)
				return;

			// Existing controls are removed first, so the new markup replaces the panel's content
			// rather than adding to it. If no designer host is available, the panel is left empty.
			_component.ContentPanel.Controls.Clear();

			IDesignerHost designerHost = (IDesignerHost)base.Component.Site.GetService(typeof(IDesignerHost));
			if (designerHost != null)
			{
				Control[] parsedControls = ControlParser.ParseControls(designerHost, content);
				if (parsedControls != null)
				{
					foreach (Control c in parsedControls)
						_component.ContentPanel.Controls.Add(c);
				}
			}

			_component.ContentPanel.Attributes.Remove(DesignerRegion.DesignerRegionAttributeName);
		}
	}
}
