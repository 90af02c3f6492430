using System.Data;

using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a banner-site relation.
	/// </summary>
	public class BXAdvertisingBanner2Site : BXLinkedEntity<BXAdvertisingBanner2Site, BXAdvertisingBanner2SiteCollection, BXAdvertisingBanner2Site.Scheme>
	{
		#region Scheme

		/// <summary>
		/// Represents a banner-site relation entity record scheme.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Both the banner and the site columns are non-nullable, so every relation row
				// needs both values.
				SetTable("b_AdvBannerInSite", "AdvBannerInSite");
				AddField("BannerId", new BXTableField("BannerId", SqlDbType.Int, false));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				// The joined site row is read through SiteId matched against the site's ID column,
				// with "S" as its alias.
				AddField("Site", new BXSchemeField("Site", typeof(BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "S", true)));
			}

			/// <summary>
			/// Gets scheme field element represents banner Id.
			/// </summary>
			public BXSchemeFieldBase BannerId
			{
				get { return GetField("BannerId"); }
			}

			/// <summary>
			/// Gets scheme field element represents site Id.
			/// </summary>
			public BXSchemeFieldBase SiteId
			{
				get { return GetField("SiteId"); }
			}

			/// <summary>
			/// Gets scheme field element represents site.
			/// </summary>
			public BXSite.Scheme Site
			{
				get { return (BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme; }
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Site"/> class.
		/// Infrastructural BXEntity base implementation requires this constructor to build this type instances from entity properties.
		/// </summary>
		public BXAdvertisingBanner2Site() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Site"/> class.
		/// </summary>
		/// <param name="bannerId">Banner identifier.</param>
		/// <param name="siteId">Site identifier.</param>
		public BXAdvertisingBanner2Site(int bannerId, string siteId)
		{
			// BannerId has a protected setter, so outside this type it can only be set through
			// this constructor.
			BannerId = bannerId;
			SiteId = siteId;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Site"/> class.
		/// Parameters <see cref="BannerId"/> must be assigned separately.
		/// </summary>
		/// <param name="siteId">Site identifier.</param>
		public BXAdvertisingBanner2Site(string siteId)
		{
			// BannerId stays at its default until assigned, so the row is incomplete until the
			// owning banner sets it.
			SiteId = siteId;
		}

		#endregion

		/// <summary>
		/// ModuleId of entity record.
		/// </summary>
		public override string ModuleId
		{
			get { return BXAdvertisingModuleConfiguration.Id; }
		}

		/// <summary>
		/// Id of entity record.
		/// </summary>
		public override string EntityId
		{
			get { return "BXAdvertisingBanner2Site"; }
		}

		#region Properties

		/// <summary>
		/// Gets banner identifier.
		/// </summary>
		public int BannerId
		{
			get { return GetValue<int>("BannerId"); }
			protected set { SetValue("BannerId", value); }
		}

		/// <summary>
		/// Gets a value representing the site Id.
		/// </summary>
		/// <value>The site Id.</value>
		public string SiteId
		{
			// The getter returns the stored value encoded by TextEncoder, so a value read back can
			// differ from the one assigned through the setter.
			get { return TextEncoder.Encode(GetValue<string>("SiteId")); }
			set { SetValue("SiteId", value); }
		}

		#endregion
	}
}
