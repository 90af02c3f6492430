/*
 * Designer collection editor for lists of BXMultiActionMenuToolbarItem. Its Add menu offers every
 * concrete subclass found in the assemblies loaded in the current AppDomain. New items are built
 * through their public parameterless constructor, and separators are shown as a dashed line.
 */
namespace Nordenex.UI.Design
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Reflection;

    public class BXMultiActionMenuToolbarItemCollectionEditor : CollectionEditor
    {
        public BXMultiActionMenuToolbarItemCollectionEditor(Type type) : base(type)
        {
        }

        protected override bool CanSelectMultipleInstances()
        {
            // Items are edited one at a time.
            return false;
        }

        protected override object CreateInstance(Type itemType)
        {
            // Passing null arguments selects the public parameterless constructor; a type without
            // one throws.
            return Activator.CreateInstance(itemType, BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance, null, null, null);
        }

        protected override Type CreateCollectionItemType()
        {
            return typeof(BXMultiActionMenuToolbarItem);
        }

        protected override Type[] CreateNewItemTypes()
        {
            List<Type> list = new List<Type>();
            // Scans every loaded assembly on each call, so only subclasses from assemblies already
            // loaded appear.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Type[] typeArray = null;
            foreach (Assembly assembly in assemblies)
            {
                typeArray = null;
                try
                {
                    typeArray = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    // When some types fail to load, the ones that did load are still used. The
                    // failed ones appear as null entries, which the check below skips.
                    typeArray = exception.Types;
                }
                if (typeArray != null)
                {
                    foreach (Type type in typeArray)
                    {
                        // IsSubclassOf excludes BXMultiActionMenuToolbarItem itself, and abstract
                        // types are skipped because they cannot be created.
                        if ((type != null) && (type.IsSubclassOf(typeof(BXMultiActionMenuToolbarItem)) && !type.IsAbstract))
                        {
                            list.Add(type);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        protected override string GetDisplayText(object value)
        {
            if (value is BXMamSeparator)
            {
                return "-------";
            }
            return base.GetDisplayText(value);
        }
    }
}
