using System;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a flaggable enumeration of reasons of banner rotation stop.
	/// </summary>
	[Flags]
	public enum BXAdvertisingBannerRotationStopReason
	{
		/// <summary>
		/// None. The banner is ready for rotation.
		/// </summary>
		None = 0x0000,

		/// <summary>
		/// Active flag is off.
		/// </summary>
		Active = 0x0001,

		/// <summary>
		/// Not reached a period start date.
		/// </summary>
		PeriodStart = 0x0002,

		/// <summary>
		/// Exceeded a period finish date.
		/// </summary>
		PeriodFinish = 0x0004,

		/// <summary>
		/// Exceeded a view limit.
		/// </summary>
		DisplayLimit = 0x0008,

		/// <summary>
		/// Exceeded a visitor limit.
		/// </summary>
		VistorLimit = 0x0010,

		/// <summary>
		/// Exceeded a redirection limit.
		/// </summary>
		RedirectionLimit = 0x0020,
	}
}
