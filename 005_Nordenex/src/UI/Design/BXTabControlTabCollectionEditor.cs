/*
 * Design-time collection editor for tab-control tabs that allows only one item to be picked at a
 * time and creates each new item through its public parameterless constructor.
 */
using System;
using System.ComponentModel.Design;
using System.Reflection;

namespace Nordenex.UI.Design
{
	public class BXTabControlTabCollectionEditor : CollectionEditor
	{
		public BXTabControlTabCollectionEditor(Type type) : base(type)
		{
		}

		protected override bool CanSelectMultipleInstances()
		{
			return false;
		}

		protected override object CreateInstance(Type itemType)
		{
			return System.Activator.CreateInstance(itemType, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.CreateInstance, null, null, null);
		}
	}
}
