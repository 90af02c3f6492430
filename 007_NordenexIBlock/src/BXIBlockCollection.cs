using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Typed collection of information block entities; all behaviour comes from the generic base.
	/// </summary>
	public class BXIBlockCollection : BXEntityCollection<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>
	{
	}
}
