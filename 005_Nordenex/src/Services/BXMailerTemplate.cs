/*
 * Maps a mail template onto the table b_MailerTemplates, links it to sites through
 * b_MailerTemplates_Sites, and turns a stored template into a MailMessage. Each property reads or
 * writes a named value with GetValue and SetValue, and the nested Scheme binds each of those names
 * to a column in its static constructor. GenerateMessage passes every text field through
 * ProcessString, which replaces #key# placeholders from two parameter collections. GetList(name,
 * siteId) selects templates by name and by a linked site.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Net.Mail;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
	public class BXMailerTemplate : BXEntity<BXMailerTemplate, BXMailerTemplateCollection, BXMailerTemplate.Scheme>
	{
		public override string ModuleId { get { return "Main"; } }
		public override string EntityId { get { return "MailerTemplate"; } }

		public int Id { get { return GetValue<int>("Id"); } }

		/// <summary>
		/// Stored in lower case with the invariant culture, and null becomes an empty string;
		/// "UserInfo" is saved as "userinfo".
		/// </summary>
		public string Name { get { return GetValue<string>("Name"); } set { SetValue("Name", (value ?? string.Empty).ToLowerInvariant()); } }
		public DateTime LastUpdated { get { return GetValue<DateTime>("LastUpdated"); } }
		public bool Active { get { return GetValue<bool>("Active"); } set { SetValue("Active", value); } }
		public string EmailFrom { get { return GetValue<string>("EmailFrom"); } set { SetValue("EmailFrom", value); } }
		public string EmailTo { get { return GetValue<string>("EmailTo"); } set { SetValue("EmailTo", value); } }
		public string Subject { get { return GetValue<string>("Subject"); } set { SetValue("Subject", value); } }
		public string Message { get { return GetValue<string>("Message"); } set { SetValue("Message", value); } }

		public BXMailerTemplateBodyType BodyType
		{
			get
			{
				// Any stored value other than "html" in any letter case, null included, reads as
				// Text.
				return
					string.Equals(GetValue<string>("BodyType"), "html", StringComparison.OrdinalIgnoreCase)
					? BXMailerTemplateBodyType.Html
					: BXMailerTemplateBodyType.Text;
			}
			// Only "html" or "text" is written, and both fit the four-character body_type column.
			set { SetValue("BodyType", (value == BXMailerTemplateBodyType.Html ? "html" : "text")); }
		}

		public string Bcc { get { return GetValue<string>("Bcc"); } set { SetValue("Bcc", value); } }

		public BXSiteCollection Sites { get { return GetLinkedValue<BXSiteCollection>("Sites"); } }

		protected override BXModifyStatus VerifyEntry()
		{
			// LastUpdated is stamped with local time before base verification runs, so each
			// verified save carries a fresh timestamp.
			SetValue("LastUpdated", DateTime.Now);
			return base.VerifyEntry();
		}

		/// <summary>
		/// Default parameters are substituted first and user parameters second, and each pass works
		/// on the text the previous pass left. For example, "#NAME#" already replaced by a default
		/// value is no longer in the text when the user pass looks for it.
		/// </summary>
		private static string ProcessString(string input, NameValueCollection defaultParameters, NameValueCollection userParameters)
		{
			string result = input;

			// Enumerating a NameValueCollection yields its keys. A null or empty key is skipped,
			// so it never matches a bare "##".
			foreach (string key in defaultParameters)
			{
				if (!string.IsNullOrEmpty(key))
					result = result.ReplaceIgnoreCase("#" + key + "#", defaultParameters[key]);
			}

			foreach (string key in userParameters)
			{
				if (!string.IsNullOrEmpty(key))
					result = result.ReplaceIgnoreCase("#" + key + "#", userParameters[key]);
			}

			return result;
		}

		public static BXMailerTemplateCollection GetList(string name, string siteId)
		{
			// Both conditions are applied together: the name must match, and a linked site row
			// must carry the given site id.
			BXFilter filter = new BXFilter(
				new BXFilterItem(Fields.Name, BXSqlFilterOperators.Equal, name),
				new BXFilterItem(Fields.Sites.SiteId, BXSqlFilterOperators.Equal, siteId)
				);
			return GetList(filter, null);
		}

		public MailMessage GenerateMessage(NameValueCollection defaultParameters, NameValueCollection userParameters)
		{
			MailMessage message = new MailMessage();
			// The MailAddress constructor throws when the substituted sender is empty or
			// malformed, so EmailFrom must resolve to a usable address.
			message.From = new MailAddress(ProcessString(this.EmailFrom, defaultParameters, userParameters));

			string to = ProcessString(this.EmailTo, defaultParameters, userParameters);
			// To and Bcc are optional: when either is empty after substitution, it is left out.
			// MailAddressCollection.Add(string) also accepts a comma-separated list.
			if (!string.IsNullOrEmpty(to))
				message.To.Add(to);

			message.Subject = ProcessString(this.Subject, defaultParameters, userParameters);

			message.IsBodyHtml = this.BodyType == BXMailerTemplateBodyType.Html;
			message.Body = ProcessString(this.Message, defaultParameters, userParameters);

			string bcc = ProcessString(this.Bcc, defaultParameters, userParameters);
			if (!string.IsNullOrEmpty(bcc))
				message.Bcc.Add(bcc);

			return message;
		}

		public BXMailerTemplate()
		{
		}

		/// <summary>
		/// Goes through the Name setter, so the mailer type is stored in lower case.
		/// </summary>
		public BXMailerTemplate(string mailerType)
		{
			this.Name = mailerType;
		}

		#region Scheme
		/// <summary>
		/// Each AddField name must equal the string the entity passes to GetValue and SetValue, so
		/// renaming one requires renaming the other. The Sites field links BXSite rows whose
		/// TemplateId equals this template's Id.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			// static ctor to setup table model
			static Scheme()
			{
				// Setup table name and short name
				SetTable("b_MailerTemplates", "mt");

				// Id {PK; Serial}
				AddField(
					"Id",
					new BXTableField("id", SqlDbType.Int, 0, false, true, true)
				);
				// Name
				AddField(
					"Name",
					new BXTableField("name", SqlDbType.NVarChar, 128, false)
				);
				// LastUpdated
				AddField(
					"LastUpdated",
					new BXTableField("last_updated", SqlDbType.DateTime, false)
				);
				// Active
				AddField(
					"Active",
					new BXTableField("active", SqlDbType.Bit, false)
				);
				// EmailFrom - Mail from
				AddField(
					"EmailFrom",
					new BXTableField("email_from", SqlDbType.NVarChar, 256, false)
				);
				// EmailTo - Sent to
				AddField(
					"EmailTo",
					new BXTableField("email_to", SqlDbType.NVarChar, 256, false)
				);
				// Subject - Subject
				AddField(
					"Subject",
					new BXTableField("subject", SqlDbType.NVarChar, 256, false)
				);
				// Message - Message
				AddField(
					"Message",
					new BXTableField("message", SqlDbType.NText, false)
				);
				// BodyType
				AddField(
					"BodyType",
					new BXTableField("body_type", SqlDbType.Char, 4, false)
				);
				// Bcc - BCC
				AddField(
					"Bcc",
					new BXTableField("bcc", SqlDbType.NVarChar, 256, false)
				);
				// Sites
				AddField(
					"Sites",
					new BXLinkedField<BXSite, BXSiteCollection, BXSite.Scheme>(
						"Sites",
						BXSite.Fields.TemplateId,
						SelectField("Id").Name,
						new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "TemplateId", "TS", false)
					)
				);
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase LastUpdated { get { return GetField("LastUpdated"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase EmailFrom { get { return GetField("EmailFrom"); } }
			public BXSchemeFieldBase EmailTo { get { return GetField("EmailTo"); } }
			public BXSchemeFieldBase Subject { get { return GetField("Subject"); } }
			public BXSchemeFieldBase Message { get { return GetField("Message"); } }
			public BXSchemeFieldBase BodyType { get { return GetField("BodyType"); } }
			public BXSchemeFieldBase Bcc { get { return GetField("Bcc"); } }

			/// <summary>
			/// Returns the scheme of the linked site rows, which lets filters reach columns such as
			/// SiteId.
			/// </summary>
			public BXSite.Scheme Sites { get { return ((BXLinkedField)GetField("Sites")).Scheme as BXSite.Scheme; } }
		}
		#endregion

		#region BXMailerTemplateSite
		/// <summary>
		/// One row of the link table, pairing a template id with a site id.
		/// </summary>
		public class BXSite : BXLinkedEntity<BXSite, BXSiteCollection, BXSite.Scheme>
		{
			public override string ModuleId { get { return "main"; } }

			public override string EntityId { get { return "BXMailerTemplateSite"; } }

			/// <summary>
			/// The getter returns the stored id passed through TextEncoder.Encode, while the setter
			/// stores the raw value.
			/// </summary>
			public string SiteId { get { return TextEncoder.Encode(GetValue<string>(Fields.SiteId.Name)); } set { SetValue(Fields.SiteId.Name, value); } }
			public int TemplateId { get { return GetValue<int>(Fields.TemplateId.Name); } set { SetValue(Fields.TemplateId.Name, value); } }

			public BXSite()
			{ }

			public BXSite(string siteId)
			{
				this.SiteId = siteId;
			}

			#region Sheme
			/// <summary>
			/// The link table has a TemplateId column, a SiteId column of up to 50 characters, and
			/// a Site field that joins SiteId to the ID of Nordenex.BXSite.
			/// </summary>
			public new class Scheme : BXScheme<Scheme>
			{
				// static ctor to setup table model
				static Scheme()
				{
					// Setup table name and short name
					SetTable("b_MailerTemplates_Sites", "mts");
					// TemplateId
					AddField(
						"TemplateId",
						new BXTableField("templateId", SqlDbType.Int, false)
					);
					// SiteId {Text<50>}
					AddField(
						"SiteId",
						new BXTableField("siteId", SqlDbType.VarChar, 50, false)
					);
					// Satellite
					AddField(
						"Site",
						new BXSchemeField(
							"Site",
							typeof(Nordenex.BXSite),
							new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "TSS", true)
						)
					);
				}

				public BXSchemeFieldBase TemplateId { get { return GetField("TemplateId"); } }
				public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
				public Nordenex.BXSite.Scheme Site { get { return (Nordenex.BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme; } }
			}
			#endregion
		}

		public class BXSiteCollection : BXEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme>
		{
			public void Add(string siteId)
			{
				this.Add(new BXSite(siteId));
			}

			public bool Contains(string siteId)
			{
				// Compares the getter's encoded SiteId with the argument, ignoring case under the
				// invariant culture.
				return this.Exists(item => string.Equals(item.SiteId, siteId, StringComparison.InvariantCultureIgnoreCase));
			}
		}
		#endregion
	}
}
