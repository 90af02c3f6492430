/*
 * Maps a site's domain names to rows of table b_Site_Domain, aliased std, with an ID column
 * holding the site id and a Domain column. The entity base class drives creation, update and
 * deletion. Each of the three hooks clears two application memory-cache entries so cached domain
 * data does not outlive a change. SaveList replaces a site's domains by deleting through Delete
 * and then creating one normalized row per given string. The Scheme adds DomainLength, a field
 * that exists only for ordering by the SQL length of Domain.
 */
using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
	public class BXSiteDomain : BXEntity<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>
	{
		#region BXEntity
		public override string ModuleId
		{
			get
			{
				return "main";
			}
		}
		public override string EntityId
		{
			get
			{
				return "SiteDomain";
			}
		}
		#endregion

		#region Конструкторы
		public BXSiteDomain()
		{
		}

		public BXSiteDomain(IBXTextEncoder textEncoder)
		:base(textEncoder)
		{
		}

		public BXSiteDomain(string id)
		{
			this.Id = id;
		}

		public BXSiteDomain(string id, IBXTextEncoder textEncoder)
		:base(textEncoder)
		{
			this.Id = id;
		}

		public BXSiteDomain(string id, string domain)
		{
			this.Id = id;
			this.Domain = domain;
		}

		public BXSiteDomain(string id, string domain, IBXTextEncoder textEncoder)
		:base(textEncoder)
		{
			this.Id = id;
			this.Domain = domain;
		}
		#endregion

        /// <summary>
        /// Id - id сайта
        /// </summary>
        public string Id
        {
            get
            {
                // The site id is passed through the text encoder on read; Domain is returned as
                // stored.
                return base.TextEncoder.Encode(this.GetValue<string>("ID"));
            }
            set
            {
                this.SetValue("ID", value);
            }
        }

        /// <summary>
        /// Domain - имя домена
        /// </summary>
        public string Domain
        {
            get
            {
                return this.GetValue<string>("Domain");
            }
            set
            {
                this.SetValue("Domain", value);
            }
        }

        public static void Delete(string id)
        {
            // Null and empty ids are both rejected with ArgumentNullException; an id with no
            // matching entity does nothing.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }
            BXSiteDomain domain = BXEntity<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>.GetById(id);
            if (domain != null)
            {
                domain.Delete();
            }
        }

        public static void SaveList(string siteId, string[] domains)
        {
            // Clears the existing entry first. An empty siteId throws here, before any row is
            // written, and domains must be a non-null array of non-null strings.
            BXSiteDomain.Delete(siteId);
            string[] array = domains;
            for (int i = 0; i < array.Length; i++)
            {
                string text = array[i];
                // Each string loses CR and LF characters, surrounding whitespace and upper case;
                // for example, " Shop.LOCAL\r\n" is saved as "shop.local".
                new BXSiteDomain(siteId, text.Replace("\r", "").Replace("\n", "").Trim().ToLower()).Create();
            }
        }


		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
            // Drops both cached domain entries after an insert; the update and delete hooks do the
            // same.
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
        {
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
            BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
		}

		protected override string CustomFieldsKey
		{
			get { return null; }
		}

		#region Схема полей
		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				Scheme.SetTable("b_Site_Domain", "std");

				Scheme.AddField("ID", new BXTableField("ID", SqlDbType.VarChar, 50, false, true, false));
				Scheme.AddField("Domain", new BXTableField("Domain", SqlDbType.VarChar, 255, false));
				// This field has no column of its own, only an ORDER BY fragment with no SQL
				// parameters: LEN(std.Domain) ASC for Asc, and DESC for any other direction.
				Scheme.AddField("DomainLength", new BXCalculatedField("DomainLength",
					orderBy: (direction) => new System.Collections.Generic.KeyValuePair<string, System.Data.SqlClient.SqlParameter[]>(
						string.Format("LEN(std.Domain) {0}", (direction == BXOrderByDirection.Asc ? "ASC" : "DESC")),
						null)
					));
			}

			public BXSchemeFieldBase ID { get { return this.GetField("ID"); } }
			public BXSchemeFieldBase Domain { get { return this.GetField("Domain"); } }
			public BXSchemeFieldBase DomainLength { get { return this.GetField("DomainLength"); } }
		}
		#endregion
    }
}
