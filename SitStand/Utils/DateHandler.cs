/*
 * The starts and names of the history periods: today, this week, this month and this year.
 */
using System;
using System.Globalization;

namespace SitStand.Utils
{
    public static class DateHandler
    {
        public static DateTime GetTimeNow()
        {
            return DateTime.Now;
        }

        public static DateTime GetDateOfToday()
        {
            return DateTime.Today;
        }

        /// <summary>
        /// The first day of this week, as the user's culture starts a week.
        /// </summary>
        public static DateTime GetWeekFrom()
        {
            DateTime today = GetDateOfToday();
            int days = (7 + (today.DayOfWeek - CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
            return today.AddDays(-days);
        }

        public static DateTime GetMonthStart()
        {
            DateTime today = GetDateOfToday();
            return new DateTime(today.Year, today.Month, 1);
        }

        public static string GetMonthName()
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(GetDateOfToday().Month);
        }

        public static DateTime GetYearStart()
        {
            return new DateTime(GetDateOfToday().Year, 1, 1);
        }

        public static int GetYear()
        {
            return GetDateOfToday().Year;
        }
    }
}
