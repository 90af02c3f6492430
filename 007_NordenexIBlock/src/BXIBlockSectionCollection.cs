using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Typed collection of information block section entities; all behaviour comes from the generic base.
	/// </summary>
	public class BXIBlockSectionCollection : BXEntityCollection<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>
	{
	}
}
