/*
 * Provides design-time support for BXContextMenuToolbar. The collection editor lets the property
 * grid add items of any concrete BXContextMenuToolbarItem subclass found in the loaded assemblies.
 * The designer exposes the toolbar's CustomControls as one editable region. PreFilterProperties
 * attaches the editor to the Items property, and CreateChildControls marks ccContainer as region
 * 0, which matches the single region GetDesignTimeHtml adds. GetEditableDesignerRegionContent and
 * SetEditableDesignerRegionContent persist that region's markup and parse it back into controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel.Design;

namespace Nordenex.UI.Design
{
	/// <summary>
	/// Менеджер редактирования коллекции BXСmToolbarItemCollection
	/// </summary>
	public class BXContextMenuToolbarItemCollectionEditor : CollectionEditor
	{
		public BXContextMenuToolbarItemCollectionEditor(Type type) : base(type) { }


		protected override bool CanSelectMultipleInstances()
		{
			return false;
		}

		protected override object CreateInstance(Type itemType)
		{
			// Null arguments select the public parameterless constructor, so an item type without
			// one throws here.
			return Activator.CreateInstance(itemType,
				BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance,
				null, null, null);
		}


		protected override Type[] CreateNewItemTypes()
		{
			List<Type> availableTypes = new List<Type>();

			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly assembly in assemblies)
			{
				Type[] types = null;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					// When some types fail to load, the successfully loaded ones are still
					// offered. The slots of failed types are null, which is why the loop below
					// checks for null.
					types = e.Types;
				}

				if (types != null)
				{
					foreach (Type type in types)
					{
						// IsSubclassOf excludes BXContextMenuToolbarItem itself, and abstract
						// subclasses are left out because they cannot be created.
						if (type != null && type.IsSubclassOf(typeof(BXContextMenuToolbarItem)) && !type.IsAbstract)
						{
							availableTypes.Add(type);
						}
					}
				}
			}

			return availableTypes.ToArray();
		}


		// DisplayText для значений коллекции отличный от Type.FullName
		protected override string GetDisplayText(object value)
		{
			if (value is BXCmSeparator)
			{
				// A plain separator is shown as dashes and a section separator as equals signs.
				if(!((BXCmSeparator)value).SectionSeparator)
					return "-------";
				return "=====";
			}

			return base.GetDisplayText(value);
		}
	}

	internal class BXContextMenuToolbarDesigner : CompositeControlDesigner
	{
		BXContextMenuToolbar _component;


		public override void Initialize(IComponent component)
		{
			Type t = typeof(BXContextMenuToolbar);
			if (!t.IsInstanceOfType(component))
			{
				throw new ArgumentException(
					String.Format(System.Globalization.CultureInfo.CurrentCulture,
					"ControlDesigner_ArgumentMustBeOfType", new object[] { t.FullName }), "component");
			}

			base.Initialize(component);
			_component = (BXContextMenuToolbar)Component;
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			TableCell tc = _component.ccContainer;
			// Region index 0 refers to the first region added in GetDesignTimeHtml, which is the
			// Content region.
			if (tc != null)
				tc.Attributes[DesignerRegion.DesignerRegionAttributeName] = "0";
		}

		public override string GetDesignTimeHtml(DesignerRegionCollection regions)
		{
			EditableDesignerRegion r = new EditableDesignerRegion(this, "Content");
			r.Description = "Custom controls of context menu toolbar";
			r.Properties[typeof(Control)] = _component;
			r.Highlight = false;
			regions.Add(r);
			return base.GetDesignTimeHtml();
		}

		public override string GetEditableDesignerRegionContent(EditableDesignerRegion region)
		{
			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			if (host != null && region.Name == "Content")
			{
				// Only the Content region has persisted markup. The toolbar's CustomControls are
				// written as inner content through the designer host.
				return ControlPersister.PersistInnerProperties(_component.CustomControls, host);
			}

			return null;
		}

		public override void SetEditableDesignerRegionContent(EditableDesignerRegion region, string content)
		{
			if (content == null)
				return;

			if (region == null)
				return;

			// Existing children are cleared before parsing, so the new markup replaces the old
			// content rather than being appended. Without a designer host, the container stays
			// empty.
			_component.CustomControls.Controls.Clear();

			IDesignerHost host = (IDesignerHost)(Component.Site.GetService(typeof(IDesignerHost)));
			if (host != null)
			{
				Control[] parsedControls = ControlParser.ParseControls(host, content);
				if (parsedControls != null)
				{
					foreach (Control c in parsedControls)
					{
						_component.CustomControls.Controls.Add(c);
					}
				}
			}

			// The region marker is removed once the content is set. CreateChildControls puts it
			// back the next time child controls are created.
			_component.ccContainer.Attributes.Remove(DesignerRegion.DesignerRegionAttributeName);
		}


		protected override void PreFilterProperties(IDictionary properties)
		{
			PropertyDescriptor propDesc = (PropertyDescriptor)properties["Items"];
			List<Attribute> attributes = new List<Attribute>();
			foreach (Attribute attr in propDesc.Attributes)
			{
				attributes.Add(attr);
			}

			// The Items descriptor is rebuilt with its original attributes plus an
			// EditorAttribute, so the property grid opens BXContextMenuToolbarItemCollectionEditor
			// for Items.
			attributes.Add(new EditorAttribute(typeof(BXContextMenuToolbarItemCollectionEditor), typeof(UITypeEditor)));
			properties["Items"] = TypeDescriptor.CreateProperty(_component.GetType(), propDesc, attributes.ToArray());

			base.PreFilterProperties(properties);
		}
	}
}
