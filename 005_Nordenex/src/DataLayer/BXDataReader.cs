/*
 * Extends DbDataReader with one abstract GetStringRaw column accessor for subclasses.
 */
namespace Nordenex.DataLayer
{
	using System.Data.Common;

	public abstract class BXDataReader : DbDataReader
	{
		public abstract string GetStringRaw(int i);
	}
}
