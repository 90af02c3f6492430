namespace Nordenex.DataLayer
{
	/// <summary>
	/// Kind of link from an entity to a joined entity.
	/// </summary>
	public enum BXSchemeRelationship
	{
		OneToOne,
		OneToMany,
		ManyToMany
	}
}
