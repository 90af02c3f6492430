using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Page adapter that shows the page as a multistep popup dialog, with the Previous, Next, Done
	/// and Cancel buttons.
	/// </summary>
	public class BXPageAsDialogWizardBehaviour : BXPageAsDialogBaseAdapter
	{
		public BXPageAsDialogWizardBehaviour()
		{
			this.ButtonSet.Layout = BXPageAsDialogButtonSetLayout.PreviousNextDoneCancel;
		}

		/// <summary>
		/// The first wizard behaviour on the page, or null.
		/// </summary>
		public static BXPageAsDialogWizardBehaviour Find(Page page)
		{
			return page != null ? Find((Control)page) : null;
		}

		private static BXPageAsDialogWizardBehaviour Find(Control container)
		{
			BXPageAsDialogWizardBehaviour behaviour = container as BXPageAsDialogWizardBehaviour;
			if (behaviour != null)
				return behaviour;
			foreach (Control child in container.Controls)
				if ((behaviour = Find(child)) != null)
					return behaviour;
			return null;
		}
	}
}
