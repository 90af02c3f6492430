using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Nordenex.DataLayer;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Globalization;
using System.IO;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Typed user and site-wide options stored as XML in b_UsersOptions. Site-wide values are
	/// cached in the shared memory cache and per-user values in the session, under a key per user id.
	/// </summary>
	public class BXProfileManager<T>
	{
		private static object lockObject = new object();
		/// <summary>
		/// Возвращает значение параметра профиля пользователя.
		/// </summary>
		/// <remarks>Если пользователь аутентифицирован, метод попытается загрузить значение для пользователя.</remarks>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Значение параметра</returns>
		/// <seealso cref="SetOption(string, string, bool, T, int)"/>
		public static T GetOption(string category, string name, T defaultValue)
		{
			// The identity is cast with "as", so a principal that is not a BXIdentity leaves this
			// null and the next line throws.
			BXIdentity identity = HttpContext.Current.User.Identity as BXIdentity;
			if (identity.IsAuthenticated)
			{
				return GetOption(category, name, defaultValue, identity.Id);
			}
			else
			{
				// Anonymous callers read the value stored under user id 0.
				return GetOption(
					category,
					name,
					defaultValue,
					0
				);
			}
		}

		/// <summary>
		/// Возвращает значение параметра профиля пользователя.
		/// </summary>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <param name="userId">Код пользователя. </param>
		/// <returns>Значение параметра</returns>
		/// <remarks>
		/// Если задано <param>userId</param>=<c>0</c>, тогда значение будет взято <i>"для администратора"</i>,
		/// иначе значение параметра будет выбрано для указанного пользователя,
		/// а если там не окажется значения то для администратора
		/// </remarks>
		/// <seealso cref="GetOption(string, string, T)"/>
		/// <seealso cref="SetOption(string, string, bool, T, int)"/>
		public static T GetOption(string category, string name, T defaultValue, int userId)
		{
			if (string.IsNullOrEmpty(category))
			{
				throw new ArgumentNullException("category");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}

			// Id 0 reads the application-wide memory cache and any other id reads the current
			// session, so a per-user read needs a session.
			if (userId == 0)
			{
				Dictionary<string, Dictionary<string, BXPair<T, bool>>> current =
					BXCacheManager.MemoryCache["BX_MAIN_B_USERS_OPTIONS"] as
					Dictionary<string, Dictionary<string, BXPair<T, bool>>>;
				lock (lockObject)
				{
					if (current != null && current.ContainsKey(category) && current[category].ContainsKey(name))
					{
						// B marks a remembered miss. It answers with the caller's default and does not
						// query the database again.
						if (!(current[category][name]).B)
						{
							return (current[category][name]).A;
						}
						return defaultValue;
					}
				}
			}
			else
			{
				Dictionary<string, Dictionary<string, BXPair<T, bool>>> userCurrent =
					HttpContext.Current.Session["BX_MAIN_B_USERS_OPTIONS_" + userId] as Dictionary<string, Dictionary<string, BXPair<T, bool>>>;
				if (userCurrent != null && userCurrent.ContainsKey(category) && userCurrent[category].ContainsKey(name))
				{

					if (!(userCurrent[category][name]).B)
					{
						return (userCurrent[category][name]).A;
					}
					return defaultValue;
				}
			}
			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				// The filter matches the user's row or any common row. ORDER BY Common sorts 'N'
				// before 'Y', so the user's own value wins and the first row read is used.
				sqlCommand.CommandText = string.Concat("SELECT uo.Value FROM b_UsersOptions uo WHERE ",
													   "(uo.UserID = @UserID OR uo.Common = 'Y') ",
													   "	AND uo.Category = @Category ",
													   "	AND uo.Name = @Name ",
													   "ORDER BY uo.Common");
				sqlCommand.PushParam("@UserID", SqlDbType.Int, userId);
				sqlCommand.PushParam("@Category", SqlDbType.NVarChar, category);
				sqlCommand.PushParam("@Name", SqlDbType.NVarChar, name);
				using (BXSqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (reader.Read())
					{
						string val = reader.GetStringRaw(0);

						StringReader strReader = new StringReader(val);
						XmlSerializer serializer = BXSerializerCache.GetSerializer(typeof(T));
						// A stored value that no longer deserializes as T throws here and is not
						// cached.
						T option = (T)serializer.Deserialize(strReader);
						FillOptionsCache(category, name, userId, option, false);
						return option;
					}
				}
			}
			// A miss is cached with B set, so a later value written straight to the database stays
			// hidden until the cache or session entry goes.
			FillOptionsCache(category, name, userId, default(T), true);
			return defaultValue;
		}

		/// <summary>
		/// Writes one entry into the cache for the given id, creating the outer dictionaries on
		/// first use. isNotSet records that the database held no value.
		/// </summary>
		private static void FillOptionsCache(string category, string name, int userId, T clone, bool isNotSet)
		{
			object categoryValue;
			if (userId == 0)
			{
				categoryValue = BXCacheManager.MemoryCache["BX_MAIN_B_USERS_OPTIONS"];
				if (categoryValue == null)
				{
					// Double-checked creation, so concurrent first calls do not replace each
					// other's dictionary.
					lock (lockObject)
					{
						categoryValue = BXCacheManager.MemoryCache["BX_MAIN_B_USERS_OPTIONS"];
						if (categoryValue == null)
						{
							BXCacheManager.MemoryCache.Insert("BX_MAIN_B_USERS_OPTIONS", new Dictionary<string, Dictionary<string, BXPair<T, bool>>>());
							categoryValue = BXCacheManager.MemoryCache["BX_MAIN_B_USERS_OPTIONS"];
						}
					}
				}
			}
			else
			{
				categoryValue = HttpContext.Current.Session["BX_MAIN_B_USERS_OPTIONS_" + userId];
				if (categoryValue == null)
				{
					lock (lockObject)
					{
						categoryValue = HttpContext.Current.Session["BX_MAIN_B_USERS_OPTIONS_" + userId];
						if (categoryValue == null)
						{
							HttpContext.Current.Session["BX_MAIN_B_USERS_OPTIONS_" + userId] = new Dictionary<string, Dictionary<string, BXPair<T, bool>>>();
							categoryValue = HttpContext.Current.Session["BX_MAIN_B_USERS_OPTIONS_" + userId];
						}
					}
				}
			}

			Dictionary<string, Dictionary<string, BXPair<T, bool>>> option;
			// Entries are added under the same lock so that Dictionary is never changed by two
			// threads at once.
			lock (lockObject)
			{
				option = categoryValue as Dictionary<string, Dictionary<string, BXPair<T, bool>>>;

				// If the key holds a dictionary of another T, the new dictionary is filled but
				// never stored, so that write is lost.
				if (option == null)
				{
					option = new Dictionary<string, Dictionary<string, BXPair<T, bool>>>();
				}

				if (!option.ContainsKey(category))
				{
					option.Add(category, new Dictionary<string, BXPair<T, bool>>());
				}
				if (!option[category].ContainsKey(name))
				{
					option[category].Add(name, new BXPair<T, bool>(clone, isNotSet));
				}
				else
				{
					option[category][name] = new BXPair<T, bool>(clone, isNotSet);
				}
			}
		}
		/// <summary>
		/// Устанавливает значения параметра профиля пользователя
		/// </summary>
		/// <remarks>Если пользователь аутентифицирован, метод сохранит значение для пользователя.</remarks>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="common">Является ли этот параметр общим для системы</param>
		/// <param name="value">Значение параметра</param>
		/// <seealso cref="GetOption"/>
		public static void SetOption(string category, string name, bool common, T value)
		{
			// Same null-identity rule as GetOption.
			BXIdentity identity = HttpContext.Current.User.Identity as BXIdentity;
			if (identity.IsAuthenticated)
			{
				SetOption(category, name, common, value, identity.Id);
			}
			else
			{
				SetOption(category, name, common, value, 0);
			}
		}

		/// <summary>
		/// Устанавливает значения параметра профиля
		/// </summary>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="common">Является ли этот параметр общим для системы</param>
		/// <param name="value">Значение параметра</param>
		/// <param name="userId">Код пользователя. </param>
		/// <remarks>
		/// Если задано <param>userId</param>=<c>0</c>, обновится значение <i>"по умолчанию"</i>
		/// </remarks>
		/// <seealso cref="GetOption(string, string, T, int)"/>
		public static void SetOption(string category, string name, bool common, T value, int userId)
		{
			if (string.IsNullOrEmpty(category))
			{
				throw new ArgumentNullException("category");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}

			XmlSerializer serializer = BXSerializerCache.GetSerializer(typeof(T));
			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder, CultureInfo.InvariantCulture);
			serializer.Serialize(writer, value);
			string param = builder.ToString();

			int idValue = 0;
			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				sqlCommand.CommandType = CommandType.Text;
				// A common lookup, like one for user id 0 whose rows are stored as common, ignores
				// @UserID and matches only rows with a NULL UserID. The parameter is still added
				// because the text may reference it.
				sqlCommand.CommandText = "SELECT uo.ID FROM b_UsersOptions uo WHERE " +
						(common == true || userId <= 0 ? "uo.UserID IS NULL AND uo.Common = 'Y' "
											: "uo.UserID = @UserID ") +
										"	AND uo.Category = @Category " +
										"	AND uo.Name = @Name ";
				SqlParameter pUid = sqlCommand.Parameters.Add("@UserID", SqlDbType.Int);
				pUid.Value = userId;
				SqlParameter pCat = sqlCommand.Parameters.Add("@Category", SqlDbType.NVarChar);
				pCat.Value = category;
				SqlParameter pCName = sqlCommand.Parameters.Add("@Name", SqlDbType.NVarChar);
				pCName.Value = name;
				using (BXSqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (reader.Read())
					{
						idValue = reader.GetInt32(0);
					}
				}
			}
			// There is no transaction between the SELECT and the INSERT, so two first writes of
			// the same name can both insert.
			if (idValue > 0)
			{
				using (BXSqlCommand sqlCommand = new BXSqlCommand())
				{
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = "UPDATE b_UsersOptions SET \tValue = @Value WHERE ID = @ID";
					SqlParameter pVal = sqlCommand.Parameters.Add("@Value", SqlDbType.NVarChar);
					pVal.Value = param;
					SqlParameter pID = sqlCommand.Parameters.Add("@ID", SqlDbType.Int);
					pID.Value = idValue;
					sqlCommand.ExecuteNonQuery();
				}
			}
			else
			{
				using (BXSqlCommand sqlCommand = new BXSqlCommand())
				{
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = "INSERT INTO b_UsersOptions (UserID, Category, Name, Value, Common) VALUES (@UserID, @Category, @Name, @Value, @Common)";
					string paramC = "Y";
					SqlParameter pUid = new SqlParameter("@UserID", SqlDbType.Int);
					// Only a non-common write for a real user stores the id. Anything else becomes
					// a common row with a NULL UserID and 'Y'.
					if (userId > 0 && !common)
					{
						pUid.Value = userId;
						paramC = "N";
					}
					else
					{
						pUid.IsNullable = true;
						pUid.Value = DBNull.Value;
						paramC = "Y";
					}
					sqlCommand.Parameters.Add(pUid);
					sqlCommand.Parameters.Add("@Category", SqlDbType.NVarChar).Value = category;
					sqlCommand.Parameters.Add("@Name", SqlDbType.NVarChar).Value = name;
					sqlCommand.Parameters.Add("@Value", SqlDbType.NVarChar).Value = param;
					sqlCommand.Parameters.Add("@Common", SqlDbType.NVarChar).Value = paramC;
					sqlCommand.ExecuteNonQuery();
				}
			}
			// Common values are cached under id 0, the same branch that the INSERT above took.
			FillOptionsCache(category, name, userId > 0 && !common ? userId : 0, value, false);
		}

		/// <summary>
		/// Удаляет значения параметра профиля пользователя.
		/// </summary>
		/// <remarks>Если пользователь аутентифицирован, метод удалит значение параметра указанного пользователя.</remarks>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="common">Является ли этот параметр общим для системы</param>
		public static void DeleteOption(string category, string name, bool common)
		{
			// Same null-identity rule as GetOption.
			BXIdentity identity = HttpContext.Current.User.Identity as BXIdentity;
			if (identity.IsAuthenticated)
			{
				DeleteOption(category, name, common, identity.Id);
			}
			else
			{
				DeleteOption(category, name, common, 0);
			}
		}

		/// <summary>
		/// Удаляет значение параметра профиля пользователя.
		/// </summary>
		/// <param name="category">Категория</param>
		/// <param name="name">Имя до 50 байт text в кодировке utf-8</param>
		/// <param name="common">Является ли этот параметр общим для системы</param>
		/// <param name="userId">Код пользователя. </param>
		/// <remarks>
		/// Если задано <param>userId</param>=<c>0</c>, тогда параметр <i>"администратора"</i> удалится.
		/// Иначе будет удалён параметр указанного пользователя
		/// </remarks>
		public static void DeleteOption(string category, string name, bool common, int userId)
		{
			if (string.IsNullOrEmpty(category))
			{
				throw new ArgumentNullException("category");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}

			using (BXSqlCommand sqlCommand = new BXSqlCommand())
			{
				sqlCommand.CommandType = CommandType.Text;
				sqlCommand.CommandText = "DELETE FROM b_UsersOptions WHERE " +
						(common == true || userId <= 0 ? "UserID IS NULL AND Common = 'Y' "
										 : "UserID = @UserID ") +
										"	AND Category = @Category " +
										"	AND Name = @Name ";
				SqlParameter pUid = sqlCommand.Parameters.Add("@UserID", SqlDbType.Int);
				pUid.Value = userId;
				SqlParameter pCat = sqlCommand.Parameters.Add("@Category", SqlDbType.NVarChar);
				pCat.Value = category;
				SqlParameter pCName = sqlCommand.Parameters.Add("@Name", SqlDbType.NVarChar);
				pCName.Value = name;
				sqlCommand.ExecuteNonQuery();
			}
			// Marks the name as unset in the cache, so readers fall back to their default without
			// querying the database.
			FillOptionsCache(category, name, userId > 0 && !common ? userId : 0, default(T), true);
		}
	}
	/// <summary>
	/// Non-generic form whose values are string dictionaries.
	/// </summary>
	public class BXProfileManager: BXProfileManager<BXProfileValue>{}
}
