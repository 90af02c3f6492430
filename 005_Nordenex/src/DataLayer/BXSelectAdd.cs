/*
 * A select fixed to Add mode: the listed items plus any root-scheme default fields they lack.
 */
namespace Nordenex.DataLayer
{
	public class BXSelectAdd : BXSelect
	{
		public BXSelectAdd()
			: base(BXSelectFieldPreparationMode.Add)
		{
		}

		public BXSelectAdd(params BXSchemeFieldBase[] items)
			: base(BXSelectFieldPreparationMode.Add, items)
		{
		}

		public BXSelectAdd(params object[] items)
			: base(BXSelectFieldPreparationMode.Add, items)
		{
		}
	}
}
