using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Typed collection of information block element entities; all behaviour comes from the generic base.
	/// </summary>
	public class BXIBlockElementCollection : BXEntityCollection<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>
	{
	}
}
