using System.Collections;

namespace Nordenex.UI
{
	public interface IDeleteProvider
	{
		/// <summary>
		/// Deletes the row with the keys; returns the number of rows affected.
		/// </summary>
		int Delete(IDictionary keys, IDictionary oldValues);
	}
}
