using System.Collections;

namespace Nordenex.UI
{
	public interface IInsertProvider
	{
		/// <summary>
		/// Inserts a row from the values; returns the number of rows affected.
		/// </summary>
		int Insert(IDictionary values);
	}
}
