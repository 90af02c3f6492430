using System;
using System.Globalization;
using System.Text;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Holds information about banner display total and validity.
	/// </summary>
	public sealed class BXPersistentBannerDisplayInfo
	{
		#region Private fields

		private int _bannerId;
		private int _total;
		private int _incrementedTotalCount;
		private bool _mark;
		private int _timeToLifeInDays;

		private DateTime _expirationDate = DateTime.MinValue;
		private bool _isNew = true;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BXPersistentBannerDisplayInfo"/> class.
		/// </summary>
		/// <param name="bannerId">The banner ID.</param>
		/// <param name="total">The total.</param>
		public BXPersistentBannerDisplayInfo(int bannerId, int total)
		{
			_bannerId = bannerId;
			_total = total;
			// With no time to live, the total expires at the end of today.
			_expirationDate = DateTime.Now.Date;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXPersistentBannerDisplayInfo"/> class.
		/// </summary>
		/// <param name="bannerId">The banner ID.</param>
		/// <param name="total">The total.</param>
		/// <param name="expirationDate">Expiration date of banner display total after which the total is out of date.</param>
		public BXPersistentBannerDisplayInfo(int bannerId, int total, DateTime expirationDate)
		{
			_bannerId = bannerId;
			_total = total;
			// The time part is dropped, so expiry is compared by whole days.
			_expirationDate = expirationDate.Date;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXPersistentBannerDisplayInfo"/> class.
		/// </summary>
		/// <param name="bannerId">The banner ID.</param>
		/// <param name="total">The total.</param>
		/// <param name="timeToLiveInDays">The time to live in days.</param>
		public BXPersistentBannerDisplayInfo(int bannerId, int total, int timeToLiveInDays)
		{
			if (bannerId <= 0)
				throw new ArgumentOutOfRangeException("bannerId", "Must be greater than zero!");
			if (total < 0)
				throw new ArgumentOutOfRangeException("total", "Must be greater than or equals to zero!");
			if (timeToLiveInDays < 0)
				throw new ArgumentOutOfRangeException("timeToLiveInDays", "Must be greater or equals to than zero!");

			_bannerId = bannerId;
			_total = total;
			_timeToLifeInDays = timeToLiveInDays;
			// A time to live of zero keeps the total only for today; with 3 days, a total created
			// today expires three days from now.
			_expirationDate = timeToLiveInDays > 0 ? DateTime.Now.Date.AddDays(timeToLiveInDays) : DateTime.Now.Date;
		}

		#endregion

		#region Properties and methods

		/// <summary>
		/// Gets the banner ID.
		/// </summary>
		public int BannerId
		{
			get { return _bannerId; }
		}

		/// <summary>
		/// Gets the total number of banners displayed.
		/// </summary>
		public int Total
		{
			get { return _total; }
		}

		/// <summary>
		/// Gets the value total number of banners incremented.
		/// </summary>
		public int IncrementedTotalCount
		{
			get { return _incrementedTotalCount; }
		}
		
		/// <summary>
		/// Increments the banner display
		/// </summary>
		/// <param name="count">The banner display to increment.</param>
		public void IncrementTotlal(int count)
		{
			// Zero is accepted and only refreshes the expiration date.
			if (count < 0)
				throw new ArgumentOutOfRangeException("count", "Must be greater than zero!");
			_total += count;
			_incrementedTotalCount += count;
			// Each increment pushes the expiration forward again, so an active banner's total
			// never expires while it keeps being shown. With no time to live, as for an entry read
			// from the cookie, the expiration date it has is kept.
			if (_timeToLifeInDays > 0)
				_expirationDate = DateTime.Now.Date.AddDays(_timeToLifeInDays);
		}

		/// <summary>
		/// Gets the expiration date.
		/// </summary>
		public DateTime ExpirationDate
		{
			get { return _expirationDate; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is new.
		/// </summary>
		/// <value><c>true</c> if this instance is new; otherwise, <c>false</c>.</value>
		public bool IsNew
		{
			get { return _isNew; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="BXPersistentBannerDisplayInfo"/> is marked.
		/// </summary>
		/// <value><c>true</c> if mark; otherwise, <c>false</c>.</value>
		public bool Mark
		{
			get { return _mark; }
			set { _mark = value; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is expired.
		/// </summary>
		/// <value><c>true</c> if this instance is expired; otherwise, <c>false</c>.</value>
		public bool IsExpired
		{
			// The total stays valid through the whole expiration day and counts as expired from
			// the next day on.
			get { return _expirationDate < DateTime.Now.Date; }
		}

		/// <summary>
		/// Gets the time to life in days.
		/// </summary>
		/// <value>The time to life in days.</value>
		public int TimeToLifeInDays
		{
			get { return _timeToLifeInDays; }
		}

		/// <summary>
		/// To the cookie string.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public static string ToCookieString(BXPersistentBannerDisplayInfo source)
		{
			if (source == null)
				return string.Empty;
			// The format is "id_total_yyMMdd"; for example, banner 12 shown 5 times and expiring
			// on the 3rd day of a month gives "12_5_" followed by the six date digits.
			return
				source._bannerId.ToString()
				 + "_" + source._total
				 + "_" + source._expirationDate.ToString("yyMMdd", CultureInfo.InvariantCulture.DateTimeFormat);
		}

		/// <summary>
		/// Writes the banner display info the specified string.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="destination">The destination.</param>
		/// <param name="lengthLimit">The length limit.</param>
		/// <param name="mark">if set to <c>true</c> [mark].</param>
		/// <returns></returns>
		public static bool WriteToCookieString(BXPersistentBannerDisplayInfo source, StringBuilder destination, int lengthLimit, bool mark)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (destination == null)
				throw new ArgumentNullException("destination");

			string cookie = ToCookieString(source);
			if (destination.Length > 0)
			{
				// When the destination is not empty, one extra character is counted for the comma
				// separator. A length limit of zero or less means no limit.
				if (lengthLimit > 0 && destination.Length + cookie.Length + 1 > lengthLimit)
				{
					return false;
				}
				destination.Append(",");
			}
			else
			{
				if (lengthLimit > 0 && destination.Length + cookie.Length > lengthLimit)
				{
					return false;
				}
			}

			// The mark is set only after the entry is known to fit, so an entry that did not fit
			// stays unmarked.
			if (mark)
			{
				source.Mark = true;
			}
			destination.Append(cookie);
			
			return true;
		}

		/// <summary>
		/// Parses the banner display info
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public static BXPersistentBannerDisplayInfo ReadFromCookieString(string source)
		{
			if (string.IsNullOrEmpty(source))
				return null;
			string[] ss = source.Split('_');
			if (ss.Length != 3)
				return null;

			int bannerId = 0;
			int total = 0;
			DateTime? expirationDate = null;

			try
			{
				bannerId = Convert.ToInt32(ss[0]);
				total = Convert.ToInt32(ss[1]);
				// A parse failure leaves the remaining values at their defaults, and the check
				// below rejects the entry.
				expirationDate = DateTime.ParseExact(ss[2], "yyMMdd", CultureInfo.InvariantCulture.DateTimeFormat);
			}
			catch (Exception)
			{
			}

			// A total of zero is rejected, so entries with no displays are never restored from the
			// cookie.
			if (bannerId <= 0 || total <= 0 || !expirationDate.HasValue)
				return null;

			// Entries restored from a cookie are not new and carry a time to live of zero.
			return new BXPersistentBannerDisplayInfo(bannerId, total, expirationDate.Value) { _isNew = false };
		}

		#endregion
	}
}
