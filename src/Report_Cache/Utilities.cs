/*
 * Supplies the current local time and a pass-through for folder times, used to measure how long a
 * cache folder has existed.
 */
using System;
using System.Globalization;
using System.Threading;

namespace HPSFReport.Report_Cache
{
    class Utilities
    {
        public static DateTime getLocalizedDate()
        {            
            try
            {
                // Covers every culture name beginning "ar"; the time is rebuilt from its parts,
                // which drops fractional seconds.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime myDate = DateTime.Now;
                    DateTimeFormatInfo formatInfo = new CultureInfo("en-US", false).DateTimeFormat;
                    DateTime date = new DateTime(myDate.Year, myDate.Month, myDate.Day, myDate.Hour, myDate.Minute, myDate.Second);
                    // When the value passed to Convert.ToDateTime is already a DateTime, it comes
                    // back unchanged; the format provider does not alter it.
                    return Convert.ToDateTime(date, formatInfo);
                }
                else
                {
                    return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
                }
            }
            catch(Exception ex)
            {
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }
        public static DateTime ConvertToEnUSDatetime(DateTime time)
        {            
            try
            {
                return Convert.ToDateTime(time, new CultureInfo("en-US"));
            }
            catch(Exception ex)
            {
                // If the conversion fails, the current time is returned in place of the given
                // time.
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }
    }
}
