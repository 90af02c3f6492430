using Nordenex.Modules;
using Nordenex.DataLayer;
using Nordenex.Configuration;
using System.Data;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Forum
{
	/// <summary>
	/// Категория форумов
	/// Используется для группирования форумов по достаточно общим признакам.
	/// </summary>
	public class BXForumCategory : BXEntity<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>
	{
		/// <summary>
		/// Категория форумов
		/// </summary>
		public class Scheme : BXScheme<BXForumCategory.Scheme>
		{
			static Scheme()
			{
				SetTable("b_ForumCategory", "FC");
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumCategory.Scheme" />
				/// </p>
				/// Идентификатор категории
				/// </summary>
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumCategory.Scheme" />
				/// </p>
				/// Название категории
				/// </summary>
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumCategory.Scheme" />
				/// </p>
				/// Сортировка типа категории
				/// </summary>
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				/// <summary>
				/// <p class="clips">
				///		Описание схемы находится в классе <see cref="BXForumCategory.Scheme" />
				/// </p>
				///  XmlId
				/// </summary>
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
			}

			/// <summary>
			/// Идентификатор категории
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			/// <summary>
			/// Название категории
			/// </summary>
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			/// <summary>
			/// Сортировка типа категории
			/// </summary>
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			/// <summary>
			/// XmlId
			/// </summary>
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}

		#region Constructors
		/// <summary>
		/// Создаёт пустую категорию форумов
		/// </summary>
		public BXForumCategory()
			: base()
		{
		}
		/// <summary>
		/// Создаёт пустую категорию форумов с заданным названием
		/// </summary>
		/// <param name="categoryName">Название категории форумов</param>
		public BXForumCategory(string categoryName)
			: base()
		{
			// Set through the property so the value goes through SetValue like any other
			// assignment.
			this.Name = categoryName;
		}
		/// <summary>
		/// Создаёт пустую категорию форумов с заданным названием и методом экранирования вывода
		/// </summary>
		/// <param name="categoryName">Название категории форумов</param>
		/// <param name="textEncoder">Метод экранирования вывода</param>
		public BXForumCategory(string categoryName, BXTextEncoder textEncoder)
			: base(textEncoder)
		{
			// The encoder passed to the base is the one applied when Name and XmlId are read.
			this.Name = categoryName;
		}
		#endregion

		#region BXEntity Members
		/// <summary>
		/// Возвращает системный идентификатор модуля
		/// </summary>
		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		/// <summary>
		/// Возвращает системный идентификатор сущности
		/// </summary>
		public override string EntityId
		{
			get { return "ForumCategory"; }
		}
		#endregion

		#region Properties
		/// <summary>
		/// Свойство Id категории
		/// </summary>
		public int Id
		{
			// Category keys are read and written under "ID", as the scheme field is named.
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}
		/// <summary>
		/// Свойство Name категории
		/// </summary>
		public string Name
		{
			// Name is encoded on every read, so reading and writing it back can encode it twice.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}
		/// <summary>
		/// Свойство Sort категории
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}
		/// <summary>
		/// Свойство XmlId категории
		/// </summary>
		public string XmlId
		{
			// XmlId is encoded on read like Name, so callers get encoded output.
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}
		#endregion

		/// <summary>
		/// Удаляет все форумы категории путём изменения их ID категории на нулевой
		/// </summary>
		/// <param name="conn">Соединение с БД</param>
		/// <param name="trans">Транзакция</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Selects every board whose CategoryId equals this category's Id before the category
			// row goes.
			BXForumCollection reqForum = BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.CategoryId, BXSqlFilterOperators.Equal, this.Id)), null);
			foreach (BXForum forum in reqForum)
			{
				// Boards are detached, not deleted: CategoryId 0 leaves them without a category.
				forum.CategoryId = 0;
				// Each board is updated separately, and Update is called without the given
				// connection or transaction.
				forum.Update();
			}
		}
	}
}
