using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Коллекция общей информации ИБ
	/// </summary>
	public class BXIBlockCommonCollection : System.Collections.Generic.List<BXEntity>
	{
	}
}
