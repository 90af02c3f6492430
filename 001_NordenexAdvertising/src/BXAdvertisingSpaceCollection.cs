namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a collection of advertising spaces. Provides typesafe access to the list of spaces.
	/// </summary>
	public class BXAdvertisingSpaceCollection : DataLayer.BXEntityCollection<BXAdvertisingSpace, BXAdvertisingSpaceCollection, BXAdvertisingSpace.Scheme>
	{
	}
}
