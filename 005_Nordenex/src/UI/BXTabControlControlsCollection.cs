/*
 * A control collection for the tab control that accepts only BXTabControlTab children. Both Add
 * and AddAt reject null with ArgumentNullException and any other control type with
 * InvalidCastException.
 */
using System;

namespace Nordenex.UI
{
	internal sealed class BXTabControlControlsCollection : System.Web.UI.ControlCollection
	{
		internal BXTabControlControlsCollection(System.Web.UI.Control owner)
			: base(owner)
		{
		}

		public override void Add(System.Web.UI.Control child)
		{
			if (child == null)
			{
				throw new System.ArgumentNullException("child");
			}
			if (!(child is BXTabControlTab))
			{
				// The message carries the rejected control's runtime type name.
				throw new System.InvalidCastException("Cannot Have Children Of Type " + child.GetType().Name);
			}
			base.Add(child);
		}

		public override void AddAt(int index, System.Web.UI.Control child)
		{
			if (child == null)
			{
				throw new System.ArgumentNullException("child");
			}
			if (!(child is BXTabControlTab))
			{
				throw new System.InvalidCastException("Cannot Have Children Of Type " + child.GetType().Name);
			}
			base.AddAt(index, child);
		}
	}
}
