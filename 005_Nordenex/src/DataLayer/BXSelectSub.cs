namespace Nordenex.DataLayer
{
	/// <summary>
	/// A select that lists the fields to exclude from the root scheme's default fields.
	/// </summary>
	public class BXSelectSub : BXSelect
	{
		public BXSelectSub()
			: base(BXSelectFieldPreparationMode.Subtract)
		{
		}

		public BXSelectSub(params BXSchemeFieldBase[] items)
			: base(BXSelectFieldPreparationMode.Subtract, items)
		{
		}

		public BXSelectSub(params object[] items)
			: base(BXSelectFieldPreparationMode.Subtract, items)
		{
		}
	}
}
