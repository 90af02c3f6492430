using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Builds the joined entities of one path from the values loaded with the parent entity.
	/// </summary>
	public interface IBXJoinedEntityMapper : ICloneable
	{
		string Path { get; set; }

		BXSchemeBase RootScheme { get; set; }

		BXEntity Parent { get; set; }

		/// <summary>
		/// When set, a joined row whose values are all null still gives an entity.
		/// </summary>
		bool IgnoreNulls { get; set; }

		/// <summary>
		/// Maps a value of the joined entity to the key it is loaded under in the parent.
		/// </summary>
		void AddMapping(string name, string sourceAlias);

		/// <summary>
		/// The joined entities of Parent, or null when Parent holds none of the mapped values.
		/// </summary>
		BXEntity[] Map<E, C, S>()
			where E : BXEntity<E, C, S>, new()
			where C : BXEntityCollection<E, C, S>, new()
			where S : BXScheme<S>, new();
	}
}
