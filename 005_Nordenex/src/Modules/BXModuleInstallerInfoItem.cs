using Nordenex;

namespace Nordenex.Modules
{
	/// <summary>
	/// Сообщение установщика/деинсталлятора.
	/// </summary>
	public class BXModuleInstallerInfoItem
	{
		/// <summary>
		/// Type and text are fixed at construction and have no setters.
		/// </summary>
		private BXModuleInstallerInfoItemType _type;
		/// <summary>
		/// Тип сообщения.
		/// </summary>
		public BXModuleInstallerInfoItemType Type
		{
			get { return this._type; }
		}
		private string _description;
		/// <summary>
		/// Текст сообщения.
		/// </summary>
		public string Description
		{
			get { return this._description; }
		}

		/// <summary>
		/// Создает объект сообщения установшика.
		/// </summary>
		/// <param name="type">Тип сообщения.</param>
		/// <param name="description">Текст сообщения.</param>
		public BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType type, string description)
		{
			this._type = type;
			this._description = description;
		}
	}
}
