namespace Nordenex.DataLayer
{
	/// <summary>
	/// How a select list is completed with the root scheme's default fields.
	/// </summary>
	public enum BXSelectFieldPreparationMode
	{
		/// <summary>The given fields only; no fields means all default fields.</summary>
		None = 0,
		/// <summary>Same as None.</summary>
		Normal = None,
		/// <summary>The given fields and all default fields.</summary>
		Add,
		/// <summary>All default fields except the given ones.</summary>
		Subtract
	}
}
