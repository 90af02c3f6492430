/*
 * A design-time collection editor for filter items. Its list of item types is built by scanning
 * every loaded assembly for non-abstract subclasses of BXAdminFilterBaseItem. Each new item comes
 * from that type's public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;

namespace Nordenex.UI.Design
{
	/// <summary>
	/// Edits the items of BXAdminFilter at design time and offers every concrete
	/// BXAdminFilterBaseItem subclass loaded in the AppDomain.
	/// </summary>
	public class BXAdminFilterItemCollectionEditor : CollectionEditor
	{
		public BXAdminFilterItemCollectionEditor(Type type) : base(type) { }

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
			return typeof(BXAdminFilterBaseItem);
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
					// When some types fail to load, the exception still carries the ones that
					// loaded, with null in place of the others; hence the null checks below.
					types = e.Types;
				}

				if (types == null)
					continue;
				// IsSubclassOf is false for BXAdminFilterBaseItem itself, so the base type is
				// never offered.
				foreach (Type type in types)
					if (type != null && type.IsSubclassOf(typeof(BXAdminFilterBaseItem)) && !type.IsAbstract)
						availableTypes.Add(type);
			}
			return availableTypes.ToArray();
		}
	}
}
