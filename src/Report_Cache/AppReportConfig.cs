/*
 * Holds per-application report settings: an application name, a cache period in days and a
 * percentage, exposed as read-write properties over private fields with no validation.
 */
namespace HPSFReport.Report_Cache
{
    class AppReportConfig
    {
        private string appname;
        private int cachedays;
        private double percentage;

        public string AppName
        {
            get { return appname; }
            set { appname = value; }
        }

        public int CacheDays
        {
            get { return cachedays; }
            set { cachedays = value; }
        }

        public double Percentage
        {
            get { return percentage; }
            set { percentage = value; }
        }
    }
}
