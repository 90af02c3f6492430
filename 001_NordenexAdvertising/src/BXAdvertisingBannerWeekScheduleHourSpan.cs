using System;
using System.Data;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents banner week schedule.
	/// </summary>
	public class BXAdvertisingBannerWeekScheduleHourSpan : BXLinkedEntity<BXAdvertisingBannerWeekScheduleHourSpan, BXAdvertisingBannerWeekScheduleHourSpanCollection, BXAdvertisingBannerWeekScheduleHourSpan.Scheme>
	{
		#region Constants

		#endregion

		#region Variables
		/// <summary>
		/// Cached span object. It is built from the stored FromHourOfWeek and TillHourOfWeek fields
		/// on first read and replaced by the Item setter.
		/// </summary>
		private BXWeekScheduleHourSpan _item;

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
				return "BXAdvertisingBannerWeekScheduleHourSpan";
			}
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerWeekScheduleHourSpan"/> class.
		/// </summary>
		public BXAdvertisingBannerWeekScheduleHourSpan()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerWeekScheduleHourSpan"/> class.
		/// </summary>
		/// <param name="item">The week schedule.</param>
		public BXAdvertisingBannerWeekScheduleHourSpan(BXWeekScheduleHourSpan item)
		{
			// This constructor rejects null, whereas the Item setter accepts null and turns it
			// into an empty 0–0 span.
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			this.Item = item;
		}
		#endregion

		#region Methods

		#endregion

		#region Private Methods

		#endregion

		#region Settings & Data

		/// <summary>
		/// Gets or sets week schedule identifier.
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
		/// Gets or sets week schedule.
		/// </summary>
		public BXWeekScheduleHourSpan Item
		{
			get
			{
				// The first read builds the span from the stored bytes, and missing fields read as
				// 0. Later reads return the cached object, so a direct SetValue on the hour fields
				// is not reflected here.
				return this._item ?? (this._item = new BXWeekScheduleHourSpan(GetValueOrDefault<byte>("FromHourOfWeek", 0), GetValueOrDefault<byte>("TillHourOfWeek", 0)));
			}
			set
			{
				// Null becomes a 0–0 span and writes 0 to both columns, so the entity never holds
				// a null span.
				this._item = value ?? new BXWeekScheduleHourSpan(0, 0);
				// The hour values are cast to byte to match the TinyInt columns declared in the
				// scheme.
				this.SetValue("FromHourOfWeek", (byte)(value != null ? value.FromHourOfWeek : 0));
				this.SetValue("TillHourOfWeek", (byte)(value != null ? value.TillHourOfWeek : 0));
			}
		}
		#endregion

		/// <summary>
		/// Defines scheme of <see cref="BXAdvertisingBannerWeekScheduleHourSpan"/>.
		/// </summary>
		public new class Scheme: BXScheme<Scheme>
		{
			#region Constants
			#endregion

			#region Static constructor
			static Scheme()
			{
				BXScheme<Scheme>.SetTable("b_AdvBannerWeekScheduleHourSpan", "AdvBannerWeekScheduleHourSpan");
				BXScheme<Scheme>.AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				BXScheme<Scheme>.AddField("BannerId", new BXTableField("BannerId", SqlDbType.Int, false));
				BXScheme<Scheme>.AddField("FromHourOfWeek", new BXTableField("FromHourOfWeek", SqlDbType.TinyInt, false));
				BXScheme<Scheme>.AddField("TillHourOfWeek", new BXTableField("TillHourOfWeek", SqlDbType.TinyInt, false));
				// The Banner field joins BannerId to the banner's ID under the alias "PB", so
				// queries can filter or select by banner fields.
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
			/// Gets from hour of week field.
			/// </summary>
			public BXSchemeFieldBase FromHourOfWeek
			{
				get
				{
					return GetField("FromHourOfWeek");
				}
			}
			/// <summary>
			/// Gets till hour of week field.
			/// </summary>
			public BXSchemeFieldBase TillHourOfWeek
			{
				get
				{
					return GetField("TillHourOfWeek");
				}
			}
			#endregion

			#region Constructors
			#endregion
		}
	}
}
