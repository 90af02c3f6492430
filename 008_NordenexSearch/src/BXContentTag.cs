using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Data;
using System.Web.Security;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>Таг</summary>
	public class BXContentTag : BXEntity<BXContentTag, BXContentTagCollection, BXContentTag.Scheme>
	{
		internal int count = 0;
		internal DateTime lastUpdate;

		#region Общие свойства сущности

		/// <summary>Идентификатор модуля сущности</summary>
		public override string ModuleId { get { return "Search"; } }
		/// <summary>Идентификатор сущности</summary>
		public override string EntityId { get { return "Tag"; } }

		#endregion

		#region Свойства тега (b_Search_ContentTags)

		/// <summary>Получает идентификатор тега.</summary>
		public int Id { get { return GetValue<int>("Id"); } }

		/// <summary>Название тега.
		/// Задается только для нового тега и приводится к виду <see cref="NormalizeTag(string)"/>.</summary>
		/// <exception cref="InvalidOperationException">Если название пустое или тег уже сохранен.</exception>
		public string Name
		{
			// The stored name is raw; it is encoded with the current TextEncoder on every read.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set
			{
				if (BXStringUtility.IsNullOrTrimEmpty(value))
					throw new InvalidOperationException("Tag can't be empty");
				// The name can be set only before the first save; a saved tag keeps its name.
				if (!IsNew)
					throw new InvalidOperationException("Cannot change 'Name' for a tag");

				// Names are stored normalized, e.g. "  Foo   BAR " becomes "foo bar", so equal
				// tags differing in case or spacing match.
				SetValue("Name", NormalizeTag(value));
			}
		}

		/// <summary>Статус тега. <see cref="BXContentTagStatus">BXContentTagStatus - список значений</see>.</summary>
		public BXContentTagStatus Status
		{
			// Stored values that are not defined in BXContentTagStatus are read as Unknown.
			get { return GetValueOfEnumOrDefault<BXContentTagStatus>("Status", BXContentTagStatus.Unknown, false); }
			set { SetValue("Status", value); }
		}

		/// <summary>Количество проиндексированных фраз с этим тегом (по всем одинаковым тегам, в том числе и не текущим).</summary>
		/// <remarks>Только для ReadOnly !</remarks>
		public int TagCount { get { return count; } }

		/// <summary>Интервал последнего обновления информации о TagCount.</summary>
		/// <remarks>Только для ReadOnly !</remarks>
		public DateTime LastUpdate { get { return lastUpdate; } }

		#endregion

		#region Переопределяемые методы сущности

		/// <summary>Создает обьект и сохраняет его в базу данных.</summary>
		/// <param name="conn">Подключение к базе данных. Если указано <see langword="null"/>, то будет открыто новое подключение.</param>
		/// <param name="trans">Если указано, то транзакция будет использоваться для создания обьекта. Иначе транзакция не будет использоваться.</param>
		/// <exception cref="OperationAbortedException">Если действие было отменено.</exception>
		/// <exception cref="BXEntityUniqueConstraintException">Если произошло нарушение уникальности в базе данных.</exception>
		/// <exception cref="BXEntityValueTooBigException">Длина поля превышает <see cref="BXTableField.FieldLength"/>.</exception>
		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// сработает исключение если действия запрещены
			// это предварительная проверка, она не гарантирует, что действие сработает (см. ниже)
			SendOnBeforeActionCommand("Create", null);

			BXModifyStatus verifyStatus = VerifyEntry();
			// выбрасится исключение в случае нарушения уникальности или неверно заполненных полей
			verifyStatus.TryThrowException();

			using(BXSqlTransactionHelper th = new BXSqlTransactionHelper(conn, trans))
			{
				// это основная проверка, она гарантирует, что действия разрешены
				SendOnActionCommand("Create", null);

				using(BXSqlCommand comm = th.CreateCommand("Search_CreateTag"))
				{
					comm.CommandType = CommandType.StoredProcedure;
					// The name is already normalized by the Name setter, so the lower-cased form
					// is what gets stored in nameLower.
					comm.Parameters.Add("@nameLower", SqlDbType.NVarChar).Value = GetValue("Name");
					comm.Parameters.Add("@status", SqlDbType.Int).Value = GetValue("Status");
					comm.Parameters.Add("@id", SqlDbType.Int).Direction = ParameterDirection.Output;

					comm.ExecuteNonQuery();

					// The stored procedure returns the new id through the output parameter; it
					// must be set before CreateAdditionalEntities so they can refer to this tag.
					SetValue("Id", (int)comm.Parameters["@id"].Value);
				}

				CreateAdditionalEntities(th.Connection, th.Transaction);

				// Commit comes only after the tag row and its additional entities are written, so
				// a failure in either rolls back both.
				th.Commit();
			}

			// After-action events and CreateAfterSuccess run outside the transaction, so they fire
			// only once the commit has succeeded.
			SendOnAfterActionCommand("Create", null);

			CreateAfterSuccess();
		}

		/// <summary>Удаляет дополнительные сущности. Вызывается только из <see cref="Delete(BXSqlConnection,BXSqlTransaction)"/>.</summary>
		/// <param name="conn">Подключение к базе данных. В отличии от родительского метода не может быть <see langword="null"/>.</param>
		/// <param name="trans">Если указано, то объект будет удален в этой транзакции. В отличии от родительского метода не может быть <see langword="null"/>.</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			using(BXSqlTransactionHelper th = new BXSqlTransactionHelper(conn, trans))
			{
				// Removes only the tag's links to content in b_Search_ContentTags; the tag row
				// itself lives in b_Search_Tags.
				using(BXSqlCommand comm = th.CreateCommand("DELETE FROM b_Search_ContentTags WHERE tagId = @id"))
				{
					comm.Parameters.Add("@id", SqlDbType.Int).Value = Id;
					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>Нормализует <paramref name="value"/> к единому представлению.</summary>
		/// <param name="value">Строка для нормализации.</param>
		/// <returns>Нормализованная строка. В строку входят только не пустые слова, разделенные одиночными пробелами. Все буквы в строчные.</returns>
		public static string NormalizeTag(string value)
		{
			// Empty or whitespace-only input yields null rather than an empty string.
			if (BXStringUtility.IsNullOrTrimEmpty(value))
				return null;
			// Trim first, then compact inner whitespace runs to single spaces, then lower-case
			// with invariant culture so results do not depend on the server locale.
			return BXStringUtility.CompactWhitespace(value.Trim()).ToLowerInvariant();
		}

		/// <summary>Проверяет корректность полей, вызывается перед созданием или обновлением объекта.
		/// В случае некорректного значения поля, обрабатывает его соответствующим образом. На вход в качестве <see langword="out"/> параметра подается <see cref="BXModifyStatus">BXModifyStatus</see>,
		/// в который можно добавить информацию об ошибке или исключении (кроме серьезных ошибок, вызванных неправильной работой программы, не нужно выбрасывать исключения).</summary>
		/// <returns>Абстрактное описание состояния с информацией об исключении или ошибке.</returns>
		protected override BXModifyStatus VerifyEntry()
		{
			return base.VerifyEntry();
		}

		#endregion

		#region Load From Reader

		internal static BXContentTag LoadFromReader(BXSqlDataReader reader, IBXTextEncoder textEncoder)
		{
			BXContentTag content = new BXContentTag();
			// The encoder is set before loading so the Name getter can encode values read from
			// this row.
			content.TextEncoder = textEncoder;
			content.InitializeFromReader(reader);
			return content;
		}

		#endregion

		#region Utils

		internal static BXContentTagCollection GetInvalidTags(IEnumerable<string> normalizedTagsToValidate, BXContentTagStatus minimalValidStatus, IBXTextEncoder textEncoder, BXSqlTransaction tran)
		{
			// The caller's transaction may be null; the command then runs without one.
			using(BXSqlCommand comm = new BXSqlCommand("Search_GetInvalidTags").InTransaction(tran))
			{
				comm.CommandType = CommandType.StoredProcedure;

				comm.PushParam("@minStatus", SqlDbType.Int, minimalValidStatus);

				// Tags go to the procedure as one XML document, e.g. ["a", "b&c"] becomes
				// <tags><t>a</t><t>b&amp;c</t></tags>; an empty input sends <tags></tags>.
				StringBuilder tagsListBuilder = new StringBuilder();

				tagsListBuilder.Append("<tags>");
				foreach(String normalizedTag in normalizedTagsToValidate)
				{
					tagsListBuilder.Append("<t>");
					// Each tag is XML-encoded so characters such as < or & cannot break the
					// document.
					tagsListBuilder.Append(BXStringUtility.XmlEncode(normalizedTag));
					tagsListBuilder.Append("</t>");
				}
				tagsListBuilder.Append("</tags>");

				comm.AddParameter("@tags", SqlDbType.Xml, tagsListBuilder.ToString());

				BXContentTagCollection tags = new BXContentTagCollection();

				// Each row returned by the procedure becomes a tag in the result collection; an
				// empty result gives an empty collection, never null.
				using(BXSqlDataReader reader = comm.ExecuteReader())
					while(reader.Read())
						tags.Add(LoadFromReader(reader, textEncoder));

				return tags;
			}
		}

		/// <summary>Теги со статусом не ниже <paramref name="minimalStatus"/>, каждый с числом проиндексированных фраз с ним (<see cref="TagCount"/>) и самой поздней датой их контента (<see cref="LastUpdate"/>).</summary>
		/// <param name="orderBy">Порядок тегов; <see langword="null"/> - без сортировки.</param>
		public static BXContentTagCollection GetListWithCount(BXContentTagStatus minimalStatus, BXContentTagOrderBy orderBy, IBXTextEncoder textEncoder)
		{
			using(BXSqlCommand comm = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder("SELECT tt.id AS Id, tt.nameLower AS Name, tt.status AS Status, COUNT(content.id) AS tagCount, MAX(content.contentDate) AS lastUpdate");
				sql.AppendLine(" FROM b_Search_Tags tt LEFT JOIN b_Search_ContentTags ct ON ct.tagId = tt.id LEFT JOIN b_Search_Content content ON content.id = ct.contentId");
				sql.AppendLine(" WHERE tt.status >= @minStatus GROUP BY tt.id, tt.nameLower, tt.status");
				if(orderBy != null)
					orderBy.BuildSql(sql);
				comm.CommandText = sql.ToString();
				comm.PushParam("@minStatus", SqlDbType.Int, minimalStatus);

				BXContentTagCollection tags = new BXContentTagCollection();
				using(BXSqlDataReader reader = comm.ExecuteReader())
					while(reader.Read())
					{
						BXContentTag tag = LoadFromReader(reader, textEncoder);
						tag.count = Convert.ToInt32(reader["tagCount"]);
						tag.lastUpdate = reader.IsDBNull(reader.GetOrdinal("lastUpdate")) ? DateTime.MinValue : Convert.ToDateTime(reader["lastUpdate"]);
						tags.Add(tag);
					}
				return tags;
			}
		}

		#endregion

		#region Scheme

		/// <summary>Схема сущности BXContentTag.</summary>
		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Search_Tags", "stag");

				AddField("Id", new BXTableField("id", SqlDbType.Int, 0, false, true, true));

				// Names are limited to 64 characters; longer normalized names fail on Create with
				// BXEntityValueTooBigException.
				AddField("Name", new BXTableField("nameLower", SqlDbType.NVarChar, 64, false));
				AddField("Status", new BXTableField("status", SqlDbType.Int, false, 0));
			}

			/// <summary>Идентификатор тега.</summary>
			/// <seealso cref="BXContentTag.Id"/>
			[BXDescription("Идентификатор тега.")]
			[BXBrowsable(true)]
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }

			/// <summary>Название тега.</summary>
			/// <seealso cref="BXContentTag.Name"/>
			[BXDescription("Название тега.")]
			[BXBrowsable(true)]
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }

			/// <summary>Статус тега.</summary>
			/// <seealso cref="BXContentTag.Status"/>
			[BXDescription("Статус тега.")]
			[BXBrowsable(true)]
			public BXSchemeFieldBase Status { get { return GetField("Status"); } }
		}

		#endregion
	}
}
