using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;

namespace Nordenex.UI.Design
{
	/// <summary>
	/// Edits the items of BXPopupMenu at design time and offers every concrete BXPopupMenuBaseItem
	/// subclass loaded in the AppDomain.
	/// </summary>
	public class BXPopupMenuItemCollectionEditor : CollectionEditor
	{
		public BXPopupMenuItemCollectionEditor(Type type) : base(type) { }

		protected override bool CanSelectMultipleInstances()
		{
			return false;
		}

		protected override object CreateInstance(Type itemType)
		{
			return Activator.CreateInstance(itemType,
				BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance,
				null, null, null);
		}

		protected override Type CreateCollectionItemType()
		{
			return typeof(BXPopupMenuBaseItem);
		}

		protected override Type[] CreateNewItemTypes()
		{
			List<Type> availableTypes = new List<Type>();
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types;
				}

				if (types == null)
					continue;
				foreach (Type type in types)
					if (type != null && type.IsSubclassOf(typeof(BXPopupMenuBaseItem)) && !type.IsAbstract)
						availableTypes.Add(type);
			}
			return availableTypes.ToArray();
		}

		/// <summary>
		/// A separator is drawn as a line instead of its type name.
		/// </summary>
		protected override string GetDisplayText(object value)
		{
			if (value is BXPopupMenuSeparator)
				return "-------";
			return base.GetDisplayText(value);
		}
	}
}
