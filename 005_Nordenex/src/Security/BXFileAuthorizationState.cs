namespace Nordenex.Security 
{
	using System.Collections.Generic;
	using Nordenex.DataTypes;
	using Nordenex.IO;

	/// <summary>
	/// Состояние прав доступа: путь, тип действия, id роли, разрешено ли действие.
	/// Внутри: SortedDict<string, ParamsBag<Dict<int, bool>>>.
	/// </summary>
	public class BXFileAuthorizationState : SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>>
	{
		/// <summary>
		/// Paths are ordered and matched by BXPathComparer rather than by plain string order.
		/// </summary>
		public BXFileAuthorizationState() : base(BXPathComparer.Instance) {}
	}
}
