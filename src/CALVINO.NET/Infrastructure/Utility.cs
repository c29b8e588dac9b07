/*
 * Builds today's date in the Persian calendar from the local clock as an eight-digit string of
 * year, month and day.
 */
using System;
using System.Globalization;

namespace Infrastructure
{
    public class Utility
    {
        public static string GetPersianDateString()
        {
            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            // Zero padding keeps the width fixed, so month 3 becomes "03".
            return calendar.GetYear(now).ToString("0000")
                + calendar.GetMonth(now).ToString("00")
                + calendar.GetDayOfMonth(now).ToString("00");
        }
    }
}
