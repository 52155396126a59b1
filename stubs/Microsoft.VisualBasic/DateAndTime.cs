// Stand-in for Microsoft.VisualBasic.DateAndTime (the Visual Basic runtime), which Debian's Mono lacks and
// whose NuGet package has no DateAndTime. It keeps what Arc2015.DailyTask calls: DateDiff in weeks of the year,
// the number of week starts (FirstDayOfWeek) between two dates.
using System;

namespace Microsoft.VisualBasic
{
    public enum DateInterval { WeekOfYear = 5 }

    public enum FirstDayOfWeek { Sunday = 1, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }

    public enum FirstWeekOfYear { Jan1 = 1 }

    public static class DateAndTime
    {
        public static long DateDiff(DateInterval interval, DateTime date1, DateTime date2,
            FirstDayOfWeek dayOfWeek = FirstDayOfWeek.Sunday, FirstWeekOfYear weekOfYear = FirstWeekOfYear.Jan1)
        {
            if (interval != DateInterval.WeekOfYear) throw new NotSupportedException("DateDiff " + interval);
            return (WeekStart(date2, dayOfWeek) - WeekStart(date1, dayOfWeek)).Days / 7;
        }

        private static DateTime WeekStart(DateTime date, FirstDayOfWeek dayOfWeek)
        {
            int daysIntoWeek = ((int)date.DayOfWeek - ((int)dayOfWeek - 1) + 7) % 7;
            return date.Date.AddDays(-daysIntoWeek);
        }
    }
}
