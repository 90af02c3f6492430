/*
 * Designer for BXMultiActionMenuToolbar. The toolbar's ccContainer cell is marked as designer
 * region 0, matching the one editable region that GetDesignTimeHtml adds. This lets the user edit
 * the CustomControls inside it on the design surface. Region content goes out by persisting
 * CustomControls and comes back by parsing markup into new controls. The Items property is
 * rewritten so the property grid opens BXMultiActionMenuToolbarItemCollectionEditor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;
using System.Web.UI.WebControls;

namespace Nordenex.UI.Design
{
	/// <summary>
	/// Design-time support of BXMultiActionMenuToolbar: its custom controls are an editable region,
	/// and its items are edited with BXMultiActionMenuToolbarItemCollectionEditor.
	/// </summary>
	internal class BXMultiActionMenuToolbarDesigner : CompositeControlDesigner
	{
		BXMultiActionMenuToolbar _component;

		public override void Initialize(IComponent component)
		{
			Type t = typeof(BXMultiActionMenuToolbar);
			if (!t.IsInstanceOfType(component))
			{
				throw new ArgumentException(
					String.Format(System.Globalization.CultureInfo.CurrentCulture,
					"ControlDesigner_ArgumentMustBeOfType", new object[] { t.FullName }), "component");
			}

			base.Initialize(component);
			_component = (BXMultiActionMenuToolbar)Component;
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			TableCell tc = _component.ccContainer;
			// The value "0" is the index of the region that GetDesignTimeHtml adds.
			if (tc != null)
				tc.Attributes[DesignerRegion.DesignerRegionAttributeName] = "0";
		}

		public override string GetDesignTimeHtml(DesignerRegionCollection regions)
		{
			EditableDesignerRegion r = new EditableDesignerRegion(this, "Content");
			r.Description = "Custom controls of multi action menu toolbar";
			r.Properties[typeof(Control)] = _component;
			r.Highlight = false;
			// This is the only region added, so it takes index 0, the value set on the cell.
			regions.Add(r);
			return base.GetDesignTimeHtml();
		}

		public override string GetEditableDesignerRegionContent(EditableDesignerRegion region)
		{
			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			if (host != null && region.Name == "Content")
				return ControlPersister.PersistInnerProperties(_component.CustomControls, host);

			return null;
		}

		public override void SetEditableDesignerRegionContent(EditableDesignerRegion region, string content)
		{
			if (content == null || region == null)
				return;

			// Existing custom controls are cleared first, so the parsed markup replaces them
			// rather than adding to them. With no designer host, the collection is left empty.
			_component.CustomControls.Controls.Clear();

			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			if (host != null)
			{
				Control[] parsedControls = ControlParser.ParseControls(host, content);
				if (parsedControls != null)
					foreach (Control c in parsedControls)
						_component.CustomControls.Controls.Add(c);
			}

			// Afterwards the cell no longer carries the region marker.
			_component.ccContainer.Attributes.Remove(DesignerRegion.DesignerRegionAttributeName);
		}

		protected override void PreFilterProperties(IDictionary properties)
		{
			PropertyDescriptor propDesc = (PropertyDescriptor)properties["Items"];
			List<Attribute> attributes = new List<Attribute>();
			foreach (Attribute attr in propDesc.Attributes)
				attributes.Add(attr);

			attributes.Add(new EditorAttribute(typeof(BXMultiActionMenuToolbarItemCollectionEditor), typeof(UITypeEditor)));
			// The new descriptor keeps every existing attribute of Items and adds the editor
			// attribute; it is stored before the base filter runs.
			properties["Items"] = TypeDescriptor.CreateProperty(_component.GetType(), propDesc, attributes.ToArray());

			base.PreFilterProperties(properties);
		}
	}
}
