using System.Data;

using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a banner-role relation.
	/// </summary>
	public class BXAdvertisingBanner2Role : BXLinkedEntity<BXAdvertisingBanner2Role, BXAdvertisingBanner2RoleCollection, BXAdvertisingBanner2Role.Scheme>
	{
		#region Scheme

		/// <summary>
		/// Represents a banner-role relation entity record scheme.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Both columns are non-nullable ints, so every relation row needs a banner and a
				// role.
				SetTable("b_AdvBannerInRole", "AdvBannerInRole");
				AddField("BannerId", new BXTableField("BannerId", SqlDbType.Int, false));
				AddField("RoleId", new BXTableField("RoleId", SqlDbType.Int, false));
			}

			/// <summary>
			/// Gets scheme field element represents banner Id.
			/// </summary>
			public BXSchemeFieldBase BannerId
			{
				get { return GetField("BannerId"); }
			}

			/// <summary>
			/// Gets scheme field element represents role Id.
			/// </summary>
			public BXSchemeFieldBase RoleId
			{
				get { return GetField("RoleId"); }
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Role"/> class.
		/// Infrastructural BXEntity base implementation requires this constructor to build this type instances from entity properties.
		/// </summary>
		public BXAdvertisingBanner2Role() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Role"/> class.
		/// </summary>
		/// <param name="bannerId">Banner identifier.</param>
		/// <param name="roleId">Role identifier.</param>
		public BXAdvertisingBanner2Role(int bannerId, int roleId)
		{
			// BannerId has a protected setter, so outside this type it can only be set through
			// this constructor.
			BannerId = bannerId;
			RoleId = roleId;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2Role"/> class.
		/// Parameter <see cref="BannerId"/> must be assigned separately.
		/// </summary>
		/// <param name="roleId">Role identifier.</param>
		public BXAdvertisingBanner2Role(int roleId)
		{
			// BannerId stays at its default until assigned, so the row is incomplete until the
			// owning banner sets it.
			RoleId = roleId;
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
			get { return "BXAdvertisingBanner2Role"; }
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
		/// Gets a value representing the role Id.
		/// </summary>
		/// <value>The role Id.</value>
		public int RoleId
		{
			get { return GetValue<int>("RoleId"); }
			set { SetValue("RoleId", value); }
		}

		#endregion
	}
}
