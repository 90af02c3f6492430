using System;
using System.Web;
using System.Data;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents banner relative url template.
	/// </summary>
	public class BXAdvertisingBannerUrlTemplate : BXLinkedEntity<BXAdvertisingBannerUrlTemplate, BXAdvertisingBannerUrlTemplateCollection, BXAdvertisingBannerUrlTemplate.Scheme>
	{
		#region Constants
		#endregion

		#region Variables
		#region Static variables
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// Identifier of module.
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return BXAdvertisingModuleConfiguration.Id;
			}
		}

		/// <summary>
		/// Identifier of entity.
		/// </summary>
		public override string EntityId
		{
			get
			{
				return "BXAdvertisingBannerUrlTemplate";
			}
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerUrlTemplate"/> class.
		/// </summary>
		public BXAdvertisingBannerUrlTemplate()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerUrlTemplate"/> class.
		/// </summary>
		/// <param name="bannerId">The banner identifier.</param>
		/// <param name="isPermitted">Indicates whether template is permitted (otherwise deny template).</param>
		public BXAdvertisingBannerUrlTemplate(int bannerId, bool isPermitted)
		{
			this.BannerId = bannerId;
			this.IsPermitted = isPermitted;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerUrlTemplate"/> class.
		/// </summary>
		/// <param name="bannerId">The banner identifier.</param>
		/// <param name="isPermitted">Indicates whether template is permitted (otherwise deny template).</param>
		/// <param name="urlTemplate">The url template.</param>
		public BXAdvertisingBannerUrlTemplate(int bannerId, bool isPermitted, string urlTemplate)
		{
			this.BannerId = bannerId;
			this.IsPermitted = isPermitted;
			this.UrlTemplate = urlTemplate;
		}
		#endregion

		#region Methods
		#endregion

		#region Settings & Data
		/// <summary>
		/// Gets or sets id of url template.
		/// </summary>
		public int Id
		{
			get
			{
				return GetValueOrDefault<int>("Id", 0);
			}
			set
			{
				SetValue("Id", value);
			}
		}

		/// <summary>
		/// Gets or sets banner identifier.
		/// </summary>
		public int BannerId
		{
			get
			{
				return GetValueOrDefault<int>("BannerId", 0);
			}
			set
			{
				SetValue("BannerId", value);
			}
		}

		/// <summary>
		/// Gets or sets indicator of rule.
		/// </summary>
		public bool IsPermitted
		{
			get
			{
				// An unset record counts as a permit rule, not a deny rule.
				return GetValueOrDefault<bool>("IsPermitted", true);
			}
			set
			{
				SetValue("IsPermitted", value);
			}
		}

		/// <summary>
		/// Gets or sets relative url template.
		/// </summary>
		public string UrlTemplate
		{
			get
			{
				return GetValueOrDefault<string>("UrlTemplate", string.Empty);
			}
			set
			{
				// The stored form is an app-relative path without the leading "~/", with any query
				// string kept as given. For example, "news/list.aspx?id=1" becomes
				// "~/news/list.aspx?id=1" and is stored as "news/list.aspx?id=1". Null or empty
				// input is stored as an empty string.
				string s = string.Empty;
				if (!string.IsNullOrEmpty(value))
				{
					// A bare path is prefixed with "~/" so it is resolved against the application
					// root, not against the current request.
					if (!value.StartsWith("~") && !value.StartsWith("/"))
					{
						value = "~/" + value;
					}
					// The query string is split off first, so that only the path part passes
					// through ToAppRelative. It is appended back unchanged afterwards.
					int i = value.IndexOf('?');
					string src = VirtualPathUtility.ToAppRelative(i < 0 ? value : value.Substring(0, i));
					// The application root itself ("~" or "~/") is stored as an empty path. With a
					// query, "~/?a=1" is stored as "?a=1".
					if (string.Equals(src, "~", StringComparison.Ordinal) || string.Equals(src, "~/", StringComparison.Ordinal))
					{
						s = string.Empty;
					}
					else if (src.StartsWith("~/"))
					{
						s = src.Substring(2);
					}
					else
					{
						s = src;
					}
					// The query part is appended even when the path part came out empty, so "s"
					// may begin with "?".
					if (i >= 0)
					{
						s += value.Substring(i);
					}
				}
				SetValue("UrlTemplate", s);
			}
		}
		#endregion
		
		/// <summary>
		/// Defines scheme of <see cref="BXAdvertisingBannerUrlTemplate"/>.
		/// </summary>
		public new class Scheme: BXScheme<Scheme>
		{
			#region Constants
			#endregion

			#region Static constructor
			static Scheme()
			{
				BXScheme<Scheme>.SetTable("b_AdvBannerUrlTemplate", "AdvBannerUrlTemplate");
				BXScheme<Scheme>.AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				BXScheme<Scheme>.AddField("BannerId", new BXTableField("BannerId", SqlDbType.Int, false));
				BXScheme<Scheme>.AddField("IsPermitted", new BXTableField("IsPermitted", SqlDbType.Bit, false, true));
				// 0x800 is 2048 characters, the column width for the normalised template.
				BXScheme<Scheme>.AddField("UrlTemplate", new BXTableField("UrlTemplate", SqlDbType.NVarChar, 0x800, false));
				BXScheme<Scheme>.AddField(
					"Banner",
					new BXSchemeField(
						"Banner",
						typeof(BXAdvertisingBanner),
						new BXSchemeFieldBase.BXAssignField(BXScheme<Scheme>.SelectField("BannerId"), "ID", "PB", false)
					)
				);
			}
			#endregion

			#region Properties
			/// <summary>
			/// Gets identifier field.
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get
				{
					return GetField("Id");
				}
			}

			/// <summary>
			/// Gets banner identifier field.
			/// </summary>
			public BXSchemeFieldBase BannerId
			{
				get
				{
					return GetField("BannerId");
				}
			}

			/// <summary>
			/// Gets banner scheme.
			/// </summary>
			public BXAdvertisingBanner.Scheme Banner
			{
				get
				{
					// Note: anyway, always checking is required for inherited scheme.
					return (BXAdvertisingBanner.Scheme)GetField<BXSchemeField>("Banner").Scheme;
				}
			}

			/// <summary>
			/// Gets is permitted field.
			/// </summary>
			public BXSchemeFieldBase IsPermitted
			{
				get
				{
					return GetField("IsPermitted");
				}
			}

			/// <summary>
			/// Gets url template field.
			/// </summary>
			public BXSchemeFieldBase UrlTemplate
			{
				get
				{
					return GetField("UrlTemplate");
				}
			}
			#endregion

			#region Constructors
			#endregion
		}
	}
}
