using System.Web.UI;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.Services.User
{
	/// <summary>
	/// Базовый класс для вывода дополнительных полей профиля посетителям.
	/// </summary>
	public abstract class BXUserProfileFieldPublicView
	{
		/// <summary>
		/// Set by Init; Render implementations rely on Init having been called first, otherwise
		/// this is null.
		/// </summary>
		protected BXUserProfilePublicFacade profile;

		/// <summary>
		/// Эта функция вызывается когда нужно сформировать HTML, содержащий
		/// представление значений данного дополнительного поля.
		/// </summary>
		/// <param name="uniqueID">
		/// Уникальный идентификатор, полученный из клиентской идентификации компонента.
		/// </param>
		/// <returns>
		/// Html представления значений данного дополнительного поля.
		/// </returns>
		/// <remarks>
		/// Метод вызывается только если значение данного дополнительного возможно
		/// показывать публично, т.е. если свойство <c>IsEmpty</c> возвращает <c>false</c>
		/// и если данное поле не требуется скрывать от данного посетителя.
		/// </remarks>
		public abstract string Render(string uniqueID);

		/// <summary>
		/// Возвращает <c>true</c> если данное поле не содержит значений данных.
		/// </summary>
		/// <remarks>
		/// Если данное поле не содержит незначащие, то пустые маркировочная ячейка
		/// таблицы параметров и сама ячейка значения параметра не будут созданы.
		/// </remarks>
		public abstract bool IsEmpty { get; }

		/// <summary>
		/// Инициализирует отобаржение значений дополнительного поля.
		/// </summary>
		/// <param name="profile">
		/// Экземпляр класса <see cref="BXUserProfilePublicFacade"/>, от которого
		/// необходимо отобразить данные.
		/// </param>
		/// <param name="settings">
		/// Параметры, полученные для компонента <c>system.auth.profile</c>.
		/// </param>
		public virtual void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
		{
			// Derived classes that override Init should call the base so this field is filled; the
			// settings bag is not kept here.
			this.profile = profile;
		}

		/// <summary>
		/// Выполняет формирование HTML, содержащий данные о данном дополнительном поле.
		/// </summary>
		/// <param name="uniqueID">
		/// Уникальный идентификатор, полученный из клиентской идентификации компонента.
		/// </param>
		/// <param name="writer">
		/// Класс для быстрого формирования кода страницы.
		/// </param>
		/// <remarks>
		/// Метод вызывается только если значение данного дополнительного возможно
		/// показывать публично, т.е. если свойство <c>IsEmpty</c> возвращает <c>false</c>
		/// и если данное поле не требуется скрывать от данного посетителя.
		/// </remarks>
		public virtual void Render(string uniqueID, HtmlTextWriter writer)
		{
			// The default writer-based rendering just writes the string overload's result, so a
			// derived class only has to implement Render(string) unless it streams directly.
			writer.Write(Render(uniqueID));
		}
	}
}
