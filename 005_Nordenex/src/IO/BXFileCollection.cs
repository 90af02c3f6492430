/*
 * Entity collection of BXFile items, typed through BXFile.Scheme.
 */
namespace Nordenex.IO
{
	public class BXFileCollection: Nordenex.DataLayer.BXEntityCollection<BXFile, BXFileCollection, BXFile.Scheme>
	{
		public BXFileCollection()
		{ }
	}
}
