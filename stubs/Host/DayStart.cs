// Stand-in for the host program's day start shifting and date helpers that the parts call.
// A day starts DayStartShift after midnight; an int date is the day's DateOnly.DayNumber.
namespace Finkit.ManicTime.Shared.DayStartShifting
{
	public readonly struct DayStartShift
	{
		public DayStartShift(TimeSpan shift) => Shift = shift;

		public TimeSpan Shift { get; }

		public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
	}

	public static class DayStartShiftExtensions
	{
		/// <summary>The moment the day starts.</summary>
		public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
			DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

		/// <summary>The calendar date of the day that a moment falls in.</summary>
		public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

		/// <summary>A moment of the shifted day as the calendar's unshifted time.</summary>
		public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
	}

	public static class DateTimeHelper
	{
		/// <summary>The calendar date of an unshifted time.</summary>
		public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
	}
}

namespace Finkit.ManicTime.Shared.DataStorage
{
	using Finkit.ManicTime.Shared.DayStartShifting;

	/// <summary>Day numbers as the host stores them, turned into the moments their days start.</summary>
	public static class WindowsDayStartShiftHelper
	{
		public static DateTime AsStartDateTime(int date, DayStartShift dayStartShift) => date.AsStartDateTime(dayStartShift);
	}
}
