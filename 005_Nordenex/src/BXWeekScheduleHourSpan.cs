using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Web.Script.Serialization;
using Nordenex.Main;

namespace Nordenex
{
	/// <summary>
	/// Represents hour span in week period.
	/// </summary>
	public class BXWeekScheduleHourSpan
	{
		/// <summary>
		/// Hour-of-week values run from 0 (Monday 00:00) to 168 (end of Sunday), so a whole week
		/// spans 7 * 24 hours.
		/// </summary>
		private const int KHoursPerDay = 24;

		private int _from;
		private int _till;

		/// <summary>
		/// Creates a new instance of <see cref="BXWeekScheduleHourSpan"/> class.
		/// </summary>
		public BXWeekScheduleHourSpan()
		{ }
		/// <summary>
		/// Creates a new instance of <see cref="BXWeekScheduleHourSpan"/> class.
		/// </summary>
		/// <param name="from">Start time stamp from week cycle.</param>
		/// <param name="till">Finish time stamp from week cycle.</param>
		public BXWeekScheduleHourSpan(int from, int till)
		{
			this.FromHourOfWeek = from;
			this.TillHourOfWeek = till;
		}

		/// <summary>
		/// Gets or sets hour timestamp from week cycle.
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">if value is out of range [0,168]</exception>
		public int FromHourOfWeek
		{
			get { return _from; }
			set
			{
				// The upper bound 168 is allowed so that a span can end exactly at the end of
				// Sunday.
				if (value < 0 || value > 7 * 24)
				{
					throw new ArgumentOutOfRangeException
						(
							"value",
							value,
							BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange")
						);
				}
				_from = value;
			}
		}

		/// <summary>
		/// Gets or sets hour timestamp from week cycle.
		/// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">if value is out of range [0,168]</exception>
		public int TillHourOfWeek
		{
			get { return _till; }
			set
			{
				if (value < 0 || value > 7 * 24)
				{
					throw new ArgumentOutOfRangeException
						(
							"value",
							value,
							BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange")
						);
				}
				_till = value;
			}
		}

		/// <summary>
		/// Gets day of week.
		/// </summary>
		/// <param name="hourOfWeek">Hour of cycle.</param>
		/// <param name="moveFrom24To0">if <c>true</c>, time stamp 24 count as hour from begin next day 0; if <c>false</c> time stamp 23 is the last hour (result for time stamp 24 is the next day).</param>
		/// <exception cref="InvalidOperationException">if <paramref name="hourOfWeek" /> has invalid value.</exception>
		public static DayOfWeek GetDayOfWeek(int hourOfWeek, bool moveFrom24To0)
		{
			// In "from" mode hour 24 starts the next day, so a start at 24 is Tuesday 0:00.
			if (moveFrom24To0)
			{
				if (hourOfWeek >= 0 * KHoursPerDay && hourOfWeek < 1 * KHoursPerDay)
				{
					return DayOfWeek.Monday;
				}
				else if (hourOfWeek >= 1 * KHoursPerDay && hourOfWeek < 2 * KHoursPerDay)
				{
					return DayOfWeek.Tuesday;
				}
				else if (hourOfWeek >= 2 * KHoursPerDay && hourOfWeek < 3 * KHoursPerDay)
				{
					return DayOfWeek.Wednesday;
				}
				else if (hourOfWeek >= 3 * KHoursPerDay && hourOfWeek < 4 * KHoursPerDay)
				{
					return DayOfWeek.Thursday;
				}
				else if (hourOfWeek >= 4 * KHoursPerDay && hourOfWeek < 5 * KHoursPerDay)
				{
					return DayOfWeek.Friday;
				}
				else if (hourOfWeek >= 5 * KHoursPerDay && hourOfWeek < 6 * KHoursPerDay)
				{
					return DayOfWeek.Saturday;
				}
				else if (hourOfWeek >= 6 * KHoursPerDay && hourOfWeek < 7 * KHoursPerDay)
				{
					return DayOfWeek.Sunday;
				}
			}
			else
			{
				// In "till" mode hour 24 closes the current day, so an end at 24 is Monday 24:00
				// and 25 is Tuesday.
				if (hourOfWeek >= 0 * KHoursPerDay && hourOfWeek <= 1 * KHoursPerDay)
				{
					return DayOfWeek.Monday;
				}
				else if (hourOfWeek > 1 * KHoursPerDay && hourOfWeek <= 2 * KHoursPerDay)
				{
					return DayOfWeek.Tuesday;
				}
				else if (hourOfWeek > 2 * KHoursPerDay && hourOfWeek <= 3 * KHoursPerDay)
				{
					return DayOfWeek.Wednesday;
				}
				else if (hourOfWeek > 3 * KHoursPerDay && hourOfWeek <= 4 * KHoursPerDay)
				{
					return DayOfWeek.Thursday;
				}
				else if (hourOfWeek > 4 * KHoursPerDay && hourOfWeek <= 5 * KHoursPerDay)
				{
					return DayOfWeek.Friday;
				}
				else if (hourOfWeek > 5 * KHoursPerDay && hourOfWeek <= 6 * KHoursPerDay)
				{
					return DayOfWeek.Saturday;
				}
				else if (hourOfWeek > 6 * KHoursPerDay && hourOfWeek <= 7 * KHoursPerDay)
				{
					return DayOfWeek.Sunday;
				}
			}
			// Reached for values outside the covered ranges, e.g. 168 in "from" mode or any
			// negative value.
			throw new InvalidOperationException(BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange"));
		}

		/// <summary>
		/// Gets hour number through day.
		/// </summary>
		/// <param name="hourOfWeek">The hour of week.</param>
		/// <param name="moveFrom24To0">if <c>true</c> 24 count as 0; <c>false</c> 0 count as 24.</param>
		/// <exception cref="ArgumentOutOfRangeException">if <paramref name="hourOfWeek" /> value is out of range [0,168].</exception>
		public static int GetHourOfDay(int hourOfWeek, bool moveFrom24To0)
		{
			if (hourOfWeek < 0 || hourOfWeek > 7 * KHoursPerDay)
			{
				throw new ArgumentOutOfRangeException
					(
						"hourOfWeek",
						hourOfWeek,
						BXMain.GetModuleMessage("Error.WeekSchedule.InvalidHourSpanRange")
					);
			}
			if (moveFrom24To0)
			{
				if (hourOfWeek < KHoursPerDay)
				{
					return hourOfWeek;
				}
				else
				{
					return hourOfWeek % KHoursPerDay;
				}
			}
			else
			{
				// A week start of 0 stays 0 in "till" mode rather than becoming 24.
				if (hourOfWeek == 0)
				{
					return 0;
				}
				else
				{
					// Exact day multiples give 0 here and are returned as 24, e.g. 48 gives
					// Tuesday 24:00 rather than Wednesday 0:00.
					int hour = hourOfWeek > KHoursPerDay ? hourOfWeek % KHoursPerDay : hourOfWeek;
					return hour <= 0 ? KHoursPerDay : hour;
				}
			}
		}

		/// <summary>
		/// Gets first hour of week for specified <see cref="System.DayOfWeek"/> value.
		/// </summary>
		/// <param name="day">The day.</param>
		public static int GetFirstHourOfDay(DayOfWeek day)
		{
			// The week is Monday based, unlike the DayOfWeek numbering where Sunday is 0.
			switch (day)
			{
				case DayOfWeek.Monday:
					return 0 * KHoursPerDay;
				case DayOfWeek.Tuesday:
					return 1 * KHoursPerDay;
				case DayOfWeek.Wednesday:
					return 2 * KHoursPerDay;
				case DayOfWeek.Thursday:
					return 3 * KHoursPerDay;
				case DayOfWeek.Friday:
					return 4 * KHoursPerDay;
				case DayOfWeek.Saturday:
					return 5 * KHoursPerDay;
				case DayOfWeek.Sunday:
					return 6 * KHoursPerDay;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets hour stamp in week period for specified date.
		/// </summary>
		/// <param name="datetime">The datetime.</param>
		public static int GetHourOfWeek(DateTime datetime)
		{
			return BXWeekScheduleHourSpan.GetHourOfWeek(datetime.DayOfWeek, datetime.Hour);
		}
		/// <summary>
		/// Gets hour stamp in week period for specified day and hour.
		/// </summary>
		/// <param name="day">The day.</param>
		/// <param name="hour">The hour.</param>
		public static int GetHourOfWeek(DayOfWeek day, int hour)
		{
			// The hour is not range checked, so hour 24 gives the first hour of the next day, e.g.
			// Monday + 24 = 24.
			return GetFirstHourOfDay(day) + hour;
		}

		/// <summary>
		/// Gets start day and hour.
		/// </summary>
		/// <param name="day">The day.</param>
		/// <param name="hour">The hour.</param>
		public void GetFrom(out DayOfWeek day, out int hour)
		{
			// Start points use "from" mode, so 24 reads as Tuesday 0.
			day = GetDayOfWeek(FromHourOfWeek, true);
			hour = GetHourOfDay(FromHourOfWeek, true);
		}
		/// <summary>
		/// Gets finish day and hour.
		/// </summary>
		/// <param name="day">The day.</param>
		/// <param name="hour">The hour.</param>
		public void GetTill(out DayOfWeek day, out int hour)
		{
			// End points use "till" mode, so 24 reads as Monday 24, keeping a span inside one day
			// where possible.
			day = GetDayOfWeek(TillHourOfWeek, false);
			hour = GetHourOfDay(TillHourOfWeek, false);
		}
		/// <summary>
		/// Gets duration in hours.
		/// </summary>
		public int GetDurationInHours()
		{
			return this.TillHourOfWeek - this.FromHourOfWeek;
		}
	}

	/// <summary>
	/// Represents sequence (collection) of <see cref="BXWeekScheduleHourSpan"/>.
	/// </summary>
	public class BXWeekScheduleHourSpanSequence : IEnumerable<BXWeekScheduleHourSpan>
	{
		/// <summary>
		/// Spans are kept ordered by start and non-overlapping; Add relies on this ordering.
		/// </summary>
		private List<BXWeekScheduleHourSpan> _items;
		private IList<BXWeekScheduleHourSpan> _itemsRO;

		/// <summary>
		/// Gets <see cref="BXWeekScheduleHourSpan"/> items collection.
		/// </summary>
		protected List<BXWeekScheduleHourSpan> InternalItems
		{
			get { return this._items ?? (this._items = new List<BXWeekScheduleHourSpan>()); }
		}

		/// <summary>
		/// Gets <see cref="BXWeekScheduleHourSpan"/> items collection readonly view.
		/// </summary>
		public IList<BXWeekScheduleHourSpan> Items
		{
			get
			{
				// The read-only wrapper is a view over the same list, so it shows later additions.
				return this._itemsRO ?? (this._itemsRO = new ReadOnlyCollection<BXWeekScheduleHourSpan>(this.InternalItems));
			}
		}

		/// <summary>
		/// Adds the specified <see cref="BXWeekScheduleHourSpan"/> to collection.
		/// </summary>
		/// <param name="span">The <see cref="BXWeekScheduleHourSpan"/>.</param>
		public BXWeekScheduleHourSpanSequence Add(BXWeekScheduleHourSpan span)
		{
			if (span == null)
			{
				return this;
			}

			if (this.InternalItems.Count == 0)
			{
				this.InternalItems.Add(span);
				return this;
			}

			//  индекс первой точки
			int firstIndex = -1;
			//  количество объединений (элементов, которые будут удалены)
			int integratedCount = 0;
			//  интервал, который будет добавлен
			BXWeekScheduleHourSpan interval = new BXWeekScheduleHourSpan();

			for (int i = 0, count = this.InternalItems.Count; i < count; i++)
			{
				BXWeekScheduleHourSpan span2 = this.InternalItems[i];
				// A span already covered by a stored one changes nothing.
				if (span2.FromHourOfWeek <= span.FromHourOfWeek
					&& span2.TillHourOfWeek >= span.TillHourOfWeek)
				{
					//  уже в коллекции имеется
					return this;
				}

				// A stored span that starts at or after the new start: the merged span begins at
				// the new start.
				if (span2.FromHourOfWeek >= span.FromHourOfWeek)
				{
					if (firstIndex < 0)
					{
						interval.FromHourOfWeek = span.FromHourOfWeek;
						firstIndex = i;
					}
					// Stops at the first stored span that starts after the new end; ordering means
					// none later can overlap.
					if (span2.FromHourOfWeek > span.TillHourOfWeek)
					{
						if (integratedCount == 0)
						{
							// Nothing merged yet, so the new span is inserted unchanged before
							// this item.
							interval.TillHourOfWeek = span.TillHourOfWeek;
						}
						break;
					}
					else
					{
						// Touching ends count as overlap (start equal to end), so [8,12] and
						// [12,14] merge.
						interval.TillHourOfWeek = span2.TillHourOfWeek >= span.TillHourOfWeek ?
							span2.TillHourOfWeek : span.TillHourOfWeek;
						integratedCount++;
					}
				}
				else if (span2.TillHourOfWeek >= span.FromHourOfWeek)
				{
					if (firstIndex < 0)
					{
						interval.FromHourOfWeek = span2.FromHourOfWeek;
						firstIndex = i;
					}
					interval.TillHourOfWeek = span2.TillHourOfWeek >= span.TillHourOfWeek ?
							span2.TillHourOfWeek : span.TillHourOfWeek;
					integratedCount++;
				}
			}

			if (integratedCount > 0)
			{
				// The merged items form a contiguous run starting at firstIndex, so one range
				// removal covers them all.
				this.InternalItems.RemoveRange(firstIndex, integratedCount);
			}
			if (firstIndex >= 0)
			{
				this.InternalItems.Insert(firstIndex, interval);
			}
			else
			{
				// No stored span starts at or after the new span or overlaps it, so it belongs at
				// the end.
				this.InternalItems.Add(span);
			}
			return this;
		}

		#region IEnumerable<BXWeekScheduleHourSpan> Members

		public IEnumerator<BXWeekScheduleHourSpan> GetEnumerator()
		{
			return this.InternalItems.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.InternalItems.GetEnumerator();
		}

		#endregion
	}

	/// <summary>
	/// Represenst serializer for <see cref="BXWeekScheduleHourSpan"/> class.
	/// </summary>
	public class BXWeekScheduleHourSpanJSONConverter : JavaScriptConverter
	{
		private DateTimeFormatInfo _dfi;
		private string[] _dayNames;

		public BXWeekScheduleHourSpanJSONConverter(DateTimeFormatInfo dfi)
		{
			if (dfi == null)
			{
				throw new ArgumentNullException("dfi");
			}
			this._dfi = dfi;
		}

		public DateTimeFormatInfo DateTimeFormatInfo
		{
			get { return this._dfi; }
		}

		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				// Spans are only serialized; only sequences are deserialized.
				return new ReadOnlyCollection<Type>
					(
						new List<Type>
						(
							new Type[] 
							{
								typeof(BXWeekScheduleHourSpan),
								typeof(BXWeekScheduleHourSpanSequence)
							}
						)
					);
			}
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXWeekScheduleHourSpan span = obj as BXWeekScheduleHourSpan;
			if (span == null)
			{
				// Sequences and other objects serialize as an empty object.
				return new Dictionary<string, object>();
			}
			Dictionary<string, object> items = new Dictionary<string, object>();

			DayOfWeek day;
			int hour;
			span.GetFrom(out day, out hour);
			items.Add("startDayName", GetDayName(day));
			items.Add("startHour", hour);
			span.GetTill(out day, out hour);
			items.Add("finishDayName", GetDayName(day));
			items.Add("finishHour", hour);

			return items;
		}

		/// <summary>
		/// Expects a single range over days and splits it into one span per day. Example: Fri 20 to
		/// Sat 2 gives [116,120] and [120,122], then merged into [116,122]. Any bad or missing
		/// value returns null instead of throwing.
		/// </summary>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			if (type != typeof(BXWeekScheduleHourSpanSequence))
			{
				return null;
			}

			object startDay;
			object startHour;
			object finishDay;
			object finishHour;
			if (!dictionary.TryGetValue("startDayName", out startDay)
				|| !dictionary.TryGetValue("startHour", out startHour)
				|| !dictionary.TryGetValue("finishDayName", out finishDay)
				|| !dictionary.TryGetValue("finishHour", out finishHour))
			{
				return null;
			}

			try
			{
				DayOfWeek? startDayValue = GetDay(Convert.ToString(startDay));
				DayOfWeek? finishDayValue = GetDay(Convert.ToString(finishDay));
				if (!startDayValue.HasValue || !finishDayValue.HasValue)
				{
					return null;
				}

				int day = (int)startDayValue.Value;
				int startHourValue = Convert.ToInt32(startHour);
				List<BXWeekScheduleHourSpan> spans = new List<BXWeekScheduleHourSpan>();
				// Walks day by day in DayOfWeek order until the finish day.
				while (day != (int)finishDayValue.Value)
				{
					spans.Add(
						new BXWeekScheduleHourSpan
							(
								BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)day, startHourValue),
								BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)day, 24)
							)
						);
					if (day < (int)DayOfWeek.Saturday)
					{
						day++;
					}
					else
					{
						// After Saturday the walk wraps to Sunday, the next day in DayOfWeek
						// order.
						day = (int)DayOfWeek.Sunday;
					}
					if (startHourValue != 0)
					{
						// Only the first day starts at the given hour; later days start at 0.
						startHourValue = 0;
					}
				}
				spans.Add(
					new BXWeekScheduleHourSpan
						(
							BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)day, startHourValue),
							BXWeekScheduleHourSpan.GetHourOfWeek((DayOfWeek)day, Convert.ToInt32(finishHour))
						)
					);
				BXWeekScheduleHourSpanSequence sequence = new BXWeekScheduleHourSpanSequence();
				for (int index = 0; index < spans.Count; index++)
				{
					sequence.Add(spans[index]);
				}
				return sequence;
			}
			catch (Exception)
			{}
			return null;
		}

		private string GetDayName(DayOfWeek day)
		{
			if (this._dayNames == null)
			{
				// Names are indexed by DayOfWeek, Sunday first, so the array index equals the enum
				// value.
				this._dayNames = this._dfi.ShortestDayNames;
			}

			return this._dayNames[(int)day];
		}
		private DayOfWeek? GetDay(string dayName)
		{
			if (string.IsNullOrEmpty(dayName))
			{
				throw new ArgumentException("Is not defined!", "dayName");
			}
			if (this._dayNames == null)
			{
				this._dayNames = this._dfi.ShortestDayNames;
			}

			// Matching ignores case through invariant upper casing.
			string upperValue = dayName.ToUpperInvariant();
			for (int i = 0; i < this._dayNames.Length; i++)
			{
				string month = this._dayNames[i].ToUpperInvariant();
				if (string.Equals(month, upperValue, StringComparison.InvariantCulture))
				{
					// The index is the DayOfWeek value, since the names are in DayOfWeek order.
					return (DayOfWeek?)Enum.Parse(typeof(DayOfWeek), i.ToString());
				}
			}
			return null;
		}
	}
}
