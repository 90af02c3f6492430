using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Mappers of the joined entities of a loaded entity, by path.
	/// </summary>
	public interface IBXJoinedEntityMap
	{
		IBXJoinedEntityMap Add(IBXJoinedEntityMapper item);

		IBXJoinedEntityMap Add(IEnumerable<IBXJoinedEntityMapper> items);

		/// <summary>
		/// The mapper of the path, or null.
		/// </summary>
		IBXJoinedEntityMapper FindByPath(string path);

		/// <summary>
		/// Gives a joined entity the mappers below its path and the values they read.
		/// </summary>
		void Descend(BXEntity parent, BXEntity child, string childPath);
	}
}
