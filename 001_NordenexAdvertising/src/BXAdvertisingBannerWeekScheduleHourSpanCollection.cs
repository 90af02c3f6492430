using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents collection of banner week schedule.
	/// </summary>
	public class BXAdvertisingBannerWeekScheduleHourSpanCollection : BXEntityCollection<BXAdvertisingBannerWeekScheduleHourSpan, BXAdvertisingBannerWeekScheduleHourSpanCollection, BXAdvertisingBannerWeekScheduleHourSpan.Scheme>
	{
		#region Constants
		#endregion

		#region Variables
		#endregion

		#region Properties
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerWeekScheduleHourSpanCollection"/> class.
		/// </summary>
		public BXAdvertisingBannerWeekScheduleHourSpanCollection()
		{
		}

		#endregion

		#region Methods
		#endregion
	}
}
