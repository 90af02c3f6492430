using Nordenex.DataLayer;
using Nordenex.UI;

namespace Nordenex.Search
{
	#region BXSearchContentFilterInfo

	/// <summary>Описывает необходимые для выбора сущности параметры.</summary>
	/// <seealso cref="BXSearchContentFilter.GetFilters()"/>
	public sealed class BXSearchContentFilterInfo
	{
		internal string name;
		internal string systemName;

		internal BXFormFilter formFilter;

		/// <summary>Название фильтра.</summary>
		public string Name { get { return name; } }
		/// <summary>Системное имя фильтра. Может переводиться.</summary>
		public string SystemName { get { return systemName; } }

		/// <summary>
		/// Internal constructor: only this assembly creates filter descriptions and fills the
		/// internal fields directly.
		/// </summary>
		internal BXSearchContentFilterInfo()
		{
		}

		/// <summary>Возвращает Фильтр для отбора информации, который можно добавлять в свои запросы и определяет выбранные в форме фильтрации параметры. Возвращается только копия фильтра, измененения не будут учитываться.</summary>
		/// <returns>Фильтр, критерии которого можно добавлять в своих запросы.</returns>
		/// <seealso cref="BXSearchContentFilter.GetFormFilter()"/>
		public BXFormFilter GetFormFilter()
		{
			// A null filter stays null; otherwise callers get a clone, so changes to the returned
			// filter never reach this instance.
			return formFilter != null ? formFilter.Clone() : null;
		}
	}

	#endregion
}
