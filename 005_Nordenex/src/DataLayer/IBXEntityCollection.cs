namespace Nordenex.DataLayer
{
	/// <summary>
	/// Non-generic view of an entity collection, used to save linked collections.
	/// </summary>
	public interface IBXEntityCollection
	{
		void SetValue(string columnName, object value);

		void Save(BXSqlConnection conn, BXSqlTransaction trans);
	}
}
