/*
 * Keeps typed options in the b_Options table, keyed by entity id, option name and site id, with
 * each value stored as XML text written by an XmlSerializer for the option's type. Reads go
 * through two memory cache entries. "BX_MAIN_B_OPTIONS" holds every raw XML string, loaded by one
 * query. "BX_MAIN_B_OPTIONS_R" holds deserialized objects, filled one key at a time on first read.
 * Every set and delete removes both entries, so the next read reloads the table. A nested listener
 * deletes a site's options when that site is deleted. The shared lockObject serializes building
 * and updating the caches.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Modules;
using System.Text;
using Nordenex;
using System.Data;
using System.Collections.Generic;
using Nordenex.Security;
using Nordenex.Services.Js;
using System.Data.SqlClient;

namespace Nordenex.Configuration
{
    public class BXOptionManager
    {
        /// <summary>
        /// Guards the one-time load of the raw option table and every read or update of the
        /// deserialized cache, so concurrent requests do not load or deserialize the same data
        /// twice.
        /// </summary>
        private static Object lockObject = new Object();

        #region Listeners
        /// <summary>
        /// The attribute subscribes this receiver to the site delete event, and ReceiveMessage
        /// checks the action name again, ignoring case, before doing anything.
        /// </summary>
        [BXEventListener("Nordenex.Main.Site.OnDelete")]
        public class EventListener : IBXMessageReceiver
        {
            public void ReceiveMessage(BXCommand command)
            {
                if (String.Equals(command.Action, "Nordenex.Main.Site.OnDelete", StringComparison.OrdinalIgnoreCase))
                {
                    // The deleted site arrives as the "Entity" parameter of the command.
                    BXSite site = command.Parameters.Get<BXSite>("Entity");

                    // Deletes only rows bound to this site; site-independent rows, stored with a
                    // NULL SiteId, do not match the equality and are kept.
                    using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_Options WHERE SiteId = @SiteId"))
                    {
                        cmd.PushParam("@SiteId", SqlDbType.VarChar, site.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        #endregion

        #region GetOption
        /// <summary>
        /// The int and string helpers only fix T. Omitting siteId reads the site-independent value.
        /// </summary>
        public static int GetOptionInt(string entityId, string name, int defaultValue, string siteId)
        {
            return GetOption(entityId, name, defaultValue, siteId);
        }

        public static int GetOptionInt(string entityId, string name, int defaultValue)
        {
            return GetOption(entityId, name, defaultValue, null);
        }

        public static string GetOptionString(string entityId, string name, string defaultValue, string siteId)
        {
            return GetOption(entityId, name, defaultValue, siteId);
        }

        public static string GetOptionString(string entityId, string name, string defaultValue)
        {
            return GetOption(entityId, name, defaultValue, null);
        }

        public static T GetOption<T>(string entityId, string name, T defaultValue)
        {
            return GetOption<T>(entityId, name, defaultValue, null);
        }

        /// <summary>
        /// A site-specific read never falls back to the site-independent value: if no row exists
        /// for that exact siteId, defaultValue is returned.
        /// </summary>
        public static T GetOption<T>(string entityId, string name, T defaultValue, string siteId)
        {
            // Null or empty entityId or name throws here, outside the try, so the exception
            // reaches the caller instead of turning into defaultValue.
            if( string.IsNullOrEmpty(entityId) )
                throw new ArgumentNullException("entityId");
            if( string.IsNullOrEmpty(name) )
                throw new ArgumentNullException("name");

            // Null and empty siteId both become "", the same key the loader below gives to rows
            // whose SiteId is NULL.
            if( string.IsNullOrEmpty(siteId) ) siteId = string.Empty;

            // Any failure inside is swallowed and defaultValue is returned. This covers a database
            // error, XML that does not deserialize, or a cached object of another type.
            try
            {
                Dictionary<string, Dictionary<string, Dictionary<string, String>>> options = null;
                // The first check is done without the lock so that ordinary reads of an already
                // loaded table do not wait; it is repeated under the lock before loading.
                Object o = BXCacheManager.MemoryCache["BX_MAIN_B_OPTIONS"];
                if( o != null )
                    options = o as Dictionary<string, Dictionary<string, Dictionary<string, String>>>;

                if( options == null )
                {
                    lock( lockObject )
                    {
                        // Re-read under the lock: another thread may have loaded and inserted the
                        // table while this one waited, and loading again would repeat the full
                        // query.
                        o = BXCacheManager.MemoryCache["BX_MAIN_B_OPTIONS"];
                        if( o != null )
                            options = o as Dictionary<string, Dictionary<string, Dictionary<string, String>>>;

                        if( options == null )
                        {
                            options = new Dictionary<string, Dictionary<string, Dictionary<string, String>>>();
                            // Loads the whole table into nested dictionaries entity id → name →
                            // site id → XML text, so later lookups need no database access until a
                            // write clears the cache.
                            using( BXSqlCommand cmd = new BXSqlCommand("SELECT uo.EntityId, uo.Name, uo.SiteId, uo.Value FROM b_Options uo"))
                            {
                                using( BXSqlDataReader reader = cmd.ExecuteReader() )
                                {
                                    while( reader.Read() )
                                    {
                                        string _entityId = reader["EntityId"] as String;
                                        string _name = reader["Name"] as String;
                                        string _siteId = reader["SiteId"] as String;
                                        string _value = reader["Value"] as String;

                                        // NULL SiteId columns come back as null from the "as
                                        // String" cast and are keyed as "", matching the
                                        // normalization of the siteId argument.
                                        if( string.IsNullOrEmpty(_siteId) ) _siteId = string.Empty;

                                        if( !options.ContainsKey(_entityId) )
                                            options[_entityId] = new Dictionary<string, Dictionary<string, string>>();

                                        if( !options[_entityId].ContainsKey(_name) )
                                            options[_entityId][_name] = new Dictionary<string, string>();

                                        // If two rows share the same entity, name and site key,
                                        // the one read last overwrites the earlier one.
                                        options[_entityId][_name][_siteId] = _value;
                                    }
                                }
                            }

                            // The dictionary is inserted only after every row is read, so other
                            // threads never see a partly filled table.
                            BXCacheManager.MemoryCache.Insert("BX_MAIN_B_OPTIONS", options);
                        }
                    }
                }

                // A missing entity, name or site key returns defaultValue without touching the
                // deserialized cache.
                if( options.ContainsKey(entityId) && options[entityId].ContainsKey(name) && options[entityId][name].ContainsKey(siteId) )
                {
                    // Cache of already deserialized values, in the same entity → name → site
                    // layout as the raw table, so each XML string is deserialized once per cache
                    // lifetime.
                    string key = "BX_MAIN_B_OPTIONS_R";
                    Dictionary<string, Dictionary<string, Dictionary<string, object>>> defaultEntities = null;

                    lock( lockObject )
                    {
                    Object r = BXCacheManager.MemoryCache[key];
                    if( r != null )
                        defaultEntities = r as Dictionary<string, Dictionary<string, Dictionary<string, Object>>>;

                    // When this cache is absent it is rebuilt one key at a time, and it is
                    // inserted only when a new value is deserialized. Its reads and updates are
                    // under the lock.
                    if( defaultEntities == null )
                        defaultEntities = new Dictionary<string, Dictionary<string, Dictionary<string, Object>>>();

                    if( !defaultEntities.ContainsKey(entityId) )
                        defaultEntities[entityId] = new Dictionary<string, Dictionary<string, object>>();

                    if( !defaultEntities[entityId].ContainsKey(name) )
                        defaultEntities[entityId][name] = new Dictionary<string, object>();

                    if( !defaultEntities[entityId][name].ContainsKey(siteId) )
                    {
                        // The serializer comes from BXSerializerCache for typeof(T), so the stored
                        // XML must have been written for the same type.
                        StringReader sr = new StringReader(options[entityId][name][siteId]);
                        XmlSerializer xs = BXSerializerCache.GetSerializer(typeof(T));

                        // The object is stored as deserialized for the T of the first read. A
                        // later read of the same key with a different T fails the cast below,
                        // lands in the catch and returns defaultValue.
                        defaultEntities[entityId][name][siteId] = xs.Deserialize(sr);

                        BXCacheManager.MemoryCache.Insert(key, defaultEntities);
                    }

                    // For a value type such as int the boxed object is unboxed. The result is
                    // returned while the lock is still held.
                    return (T)defaultEntities[entityId][name][siteId];
                    }
                }
            }
            catch { }
            // Reached when the key does not exist or when anything inside the try threw.
            return defaultValue;
        }
        #endregion

        #region SetOption
        /// <summary>
        /// The int and string helpers only fix T. A null siteId writes the site-independent row,
        /// and a null description stores NULL.
        /// </summary>
        public static void SetOptionInt(string entityId, string name, int value, string siteId, string description)
        {
            SetOption(entityId, name, value, siteId, description);
        }

        public static void SetOptionInt(string entityId, string name, int value, string siteId)
        {
            SetOption(entityId, name, value, siteId, null);
        }

        public static void SetOptionInt(string entityId, string name, int value)
        {
            SetOption(entityId, name, value, null, null);
        }

        public static void SetOptionString(string entityId, string name, string value, string siteId, string description)
        {
            SetOption(entityId, name, value, siteId, description);
        }

        public static void SetOptionString(string entityId, string name, string value, string siteId)
        {
            SetOption(entityId, name, value, siteId, null);
        }

        public static void SetOptionString(string entityId, string name, string value)
        {
            SetOption(entityId, name, value, null, null);
        }

        public static void SetOption<T>(string entityId, string name, T value)
        {
            SetOption<T>(entityId, name, value, null, null);
        }

        public static void SetOption<T>(string entityId, string name, T value, string siteId)
        {
            SetOption<T>(entityId, name, value, siteId, null);
        }
        /// <summary>
        /// Serializes value to XML, then updates the existing row for the entity, name and site
        /// key, or inserts one. A null or empty siteId targets the site-independent row.
        /// </summary>
        public static void SetOption<T>(string entityId, string name, T value, string siteId, string description)
        {
            if( string.IsNullOrEmpty(entityId) )
                throw new ArgumentNullException("entityId");
            if( string.IsNullOrEmpty(name) )
                throw new ArgumentNullException("name");

            // Clearing before the write makes readers during the write reload from the database
            // rather than keep an old cached value.
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");

            XmlSerializer xs = BXSerializerCache.GetSerializer(typeof(T));
            StringBuilder res = new StringBuilder();
            // The invariant culture keeps the written text independent of the server's regional
            // settings.
            StringWriter sw = new StringWriter(res, CultureInfo.InvariantCulture);
            xs.Serialize(sw, value);

            String val = res.ToString();
            try
            {
                bool recordExists = false;
                // Site-independent rows are matched with IS NULL because "SiteId = NULL" never
                // matches in SQL. @SiteId is still pushed, as "", even though that query text does
                // not use it.
                using (BXSqlCommand cmd = new BXSqlCommand("SELECT 'X' FROM b_Options uo WHERE "
                    + (string.IsNullOrEmpty(siteId)
                        ? "uo.SiteId IS NULL "
                        : "uo.SiteId = @SiteId ")
                    + "	AND uo.EntityId = @EntityId "
                    + "	AND uo.Name = @Name ")
                        .PushParam("@SiteId", SqlDbType.VarChar, (string.IsNullOrEmpty(siteId)) ? string.Empty : siteId)
                        .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                        .PushParam("@Name", SqlDbType.NVarChar, name)
                        )
                {
                    using (BXSqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the existence of a row matters. The selected constant 'X' is never
                        // read.
                        if (reader.Read())
                        {
                            recordExists = true;
                        }
                    }
                }

                // An existing row is updated in place; otherwise a new row is inserted, so the key
                // stays unique as long as all writes go through this method.
                if (recordExists)
                {
                    using (BXSqlCommand cmd = new BXSqlCommand(
                        "UPDATE b_Options SET "
                        + "	Value = @Value, "
                        + "	Description = @Description WHERE "
                        + (string.IsNullOrEmpty(siteId) ? "SiteId IS NULL " : "SiteId = @SiteId ")
                        + "	AND EntityId = @EntityId "
                        + "	AND Name = @Name ")
                            .PushParam("@Value", SqlDbType.NVarChar, val)
                            .PushParam("@SiteId", SqlDbType.VarChar, (string.IsNullOrEmpty(siteId)) ? string.Empty : siteId)
                            .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                            .PushParam("@Name", SqlDbType.NVarChar, name)
                        )
                    {
                        // A null or empty description is written as NULL, which clears any
                        // description stored before.
                        SqlParameter parameterDescription = new SqlParameter("@Description", SqlDbType.NVarChar);

                        if (!string.IsNullOrEmpty(description))
                        {
                            parameterDescription.Value = description;
                        }
                        else
                        {
                            parameterDescription.IsNullable = true;
                            parameterDescription.Value = DBNull.Value;
                        }
                        cmd.Parameters.Add(parameterDescription);

                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // The insert writes NULL into SiteId when no site is given. That is the value
                    // the UPDATE, DELETE and loader paths treat as site-independent.
                    using (BXSqlCommand cmd = new BXSqlCommand("INSERT INTO b_Options (EntityId, Name, Value, SiteId, Description) VALUES (@EntityId, @Name, @Value, @SiteId, @Description)")
                        .PushParam("@Value", SqlDbType.NVarChar, val)
                        .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                        .PushParam("@Name", SqlDbType.NVarChar, name)
                        )
                    {
                        SqlParameter paramSiteId = new SqlParameter("@SiteId", SqlDbType.VarChar);
                        if (!string.IsNullOrEmpty(siteId))
                        {
                            paramSiteId.Value = siteId;
                        }
                        else
                        {
                            paramSiteId.IsNullable = true;
                            paramSiteId.Value = DBNull.Value;
                        }
                        cmd.Parameters.Add(paramSiteId);

                        SqlParameter parameterDescription = new SqlParameter("@Description", SqlDbType.NVarChar);
                        if (!string.IsNullOrEmpty(description))
                        {
                            parameterDescription.Value = description;
                        }
                        else
                        {
                            parameterDescription.IsNullable = true;
                            parameterDescription.Value = DBNull.Value;
                        }
                        cmd.Parameters.Add(parameterDescription);

                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch
            {
                // Rethrows database errors unchanged. The caches were already cleared before the
                // write, so they are not left stale by a failed write.
                throw;
            }

            // Cleared again because a reader running between the first clear and the database
            // write may have rebuilt the caches from the old row.
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes one option. An empty siteId removes only the site-independent row and leaves the
        /// per-site rows of the same name in place.
        /// </summary>
        public static void DeleteOption(string entityId, string name, string siteId)
        {
            if (string.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            using (BXSqlCommand cmd = new BXSqlCommand(
                "DELETE FROM b_Options WHERE "
                    + (string.IsNullOrEmpty(siteId)
                        ? "SiteId IS NULL "
                        : "SiteId = @SiteId ")
                + "	AND EntityId = @EntityId "
                + "	AND Name = @Name ")
                    .PushParam("@SiteId", SqlDbType.VarChar, string.IsNullOrEmpty(siteId) ? string.Empty : siteId)
                    .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                    .PushParam("@Name", SqlDbType.NVarChar, name)
                    )
            {
                cmd.ExecuteNonQuery();
            }

            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
        }
        /// <summary>
        /// Removes every option of the entity, for every site and the site-independent rows alike.
        /// </summary>
        public static void DeleteOption(string entityId)
        {
            if (string.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");

            using (BXSqlCommand cmd = new BXSqlCommand(
                "DELETE FROM b_Options WHERE "
                + "EntityId = @EntityId ")
                    .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                    )
            {
                cmd.ExecuteNonQuery();
            }

            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
        }
        /// <summary>
        /// Removes one entity's options bound to the given site. siteId is required here, so this
        /// overload cannot remove the site-independent rows.
        /// </summary>
        public static void DeleteOption(string entityId, string siteId)
        {
            if (string.IsNullOrEmpty(entityId))
                throw new ArgumentNullException("entityId");
            if (string.IsNullOrEmpty(siteId))
                throw new ArgumentNullException("siteId");

            using (BXSqlCommand cmd = new BXSqlCommand(
                "DELETE FROM b_Options WHERE "
                + "EntityId = @EntityId "
                + "AND SiteId = @SiteId ")

                    .PushParam("@SiteId", SqlDbType.VarChar, siteId)
                    .PushParam("@EntityId", SqlDbType.NVarChar, entityId)
                    )
            {
                cmd.ExecuteNonQuery();
            }

            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS");
            BXCacheManager.MemoryCache.Remove("BX_MAIN_B_OPTIONS_R");
        }
        #endregion

        #region Utility
        /// <summary>
        /// Queries the database directly, not the cache, and returns each distinct entity id once,
        /// in ascending order.
        /// </summary>
        public static string[] GetEntityList()
        {
            String[] data;

            List<String> list = new List<string>();
            using (BXSqlCommand cmd = new BXSqlCommand("SELECT DISTINCT uo.EntityId FROM b_Options uo ORDER BY uo.EntityId"))
            {
                using (BXSqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        String name = reader.GetString(0);
                        list.Add(name);
                    }
                }
            }
            data = list.ToArray();

            return data;
        }
        #endregion
    }
}
