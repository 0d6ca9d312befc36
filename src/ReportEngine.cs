/*
 * Sends reports as HTTP GET requests and, when the server cannot be reached, stores each request
 * URL on disk to replay later. Callers pass a page name and either a query string or key/value
 * pairs. SendReport normalizes the query, adds Send and Dt markers, and issues the request through
 * PingWebServer, where getting a response counts as delivery. Undelivered URLs go into CacheFolder
 * as .rpt files whose names carry a CRC-32 of the content; SendCachedReport checks that CRC,
 * replays each URL with Send=0, and deletes the files that get through. The synchronous send also
 * makes sure a daily scheduled task running HPSFReport.exe /send exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Globalization;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace HPSFReport
{
    public class ReportEngine
    {

        /// <summary>
        /// Set once in the static constructor; every report URL starts with it.
        /// </summary>
        private static readonly string BASEURL;
        //this is for the cache
        public static String CacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\Data\Offline\";
        /// <summary>
        /// Runs once before the class is first used; failures are swallowed so that sending still
        /// works if logging or folder creation fails.
        /// </summary>
        static ReportEngine()
        {
            BASEURL = @"http://reports.example/helpandsupport/";
            try
            {
                // Initializes the debug log only if no other component in the process has done so.
                if (!CommonUtil.IsDebugLogInited)
                {
                    DebugLog.Init("HPSFReport", false);
                    CommonUtil.IsDebugLogInited = true;
                }
                 CommonUtil.IsDebugLogInited = true;
                // Created up front so that File.WriteAllText can write .rpt files into it later.
                if (!Directory.Exists(CacheFolder))
                {
                    Directory.CreateDirectory(CacheFolder);
                }
            }
            catch
            {
            }
        }

        public static void SendReport(string htmlName, Dictionary<string, string> reportData)
        {

            if (string.IsNullOrEmpty(htmlName) || reportData == null)
            {
                return;
            }

            string query = "";
            bool first = true;
            // Keys are appended unencoded and values URL-encoded, in dictionary order; e.g. {a:"x
            // y", b:"1"} gives "?a=x+y&b=1".
            foreach (KeyValuePair<string, string> kvp in reportData)
            {
                if (first)
                {
                    query = query + "?" + kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value);
                }
                else
                {
                    query = query + "&" + kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value);
                }

                first = false;
            }

            // An empty dictionary produces no query and no request.
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            // The delivered/cached result is discarded.
            SendReport(htmlName, query);

        }

        public static bool SendReport(string htmlName, object query)
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("API is called: " + htmlName + query.ToString(), DebugLog.IndentType.None);
                }
                // Only string queries are built and sent; any other object skips straight to the
                // end.
                if (query is string)
                {
                    //parameters must start with "?", and the ending "end" is important to make sure the whole url is NOT truncated
                    string queryString = query as string;
                    if (!queryString.StartsWith("?"))
                    {
                        queryString = "?" + queryString;
                    }
                    // A trailing "&end" is stripped so that it is not doubled when it is appended
                    // again. For example "a=1&end" becomes "?a=1", then "?a=1&Send=1&Dt=<UTC
                    // day>&end".
                    if (queryString.EndsWith("&end"))
                    {
                        queryString = queryString.Substring(0, queryString.Length - "&end".Length);
                    }
                    // Send=1 marks a live request; SendCachedReport changes it to Send=0 when
                    // replaying.
                    if (!queryString.Contains("&Send="))
                    {
                        queryString = queryString + "&Send=1";
                    }

                    if (!queryString.Contains("&Dt="))
                    {
                        // The UTC day in invariant yyyy-MM-dd form, so the value does not depend
                        // on the user's culture.
                        string nowTime = DateTime.UtcNow.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                        queryString = queryString + "&Dt=" + HttpUtility.UrlEncode(nowTime);
                    }
                    string finalURL = BASEURL + htmlName + queryString + "&end";

                    if (!CheckURLValid(finalURL))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Invalid URL: " + finalURL, DebugLog.IndentType.None);
                        }
                        return false;
                    }

                    // PingWebServer issues the actual GET, so a successful ping is the delivery
                    // itself.
                    if (!NetworkInterface.GetIsNetworkAvailable() || !PingWebServer(finalURL))
                    {
                        //Cache the information to file
                        HPSFReport.Report_Cache.CRC32Util crc32 = new HPSFReport.Report_Cache.CRC32Util();
                        // The CRC covers the final URL exactly as written to the file, which
                        // SendCachedReport checks against the file name.
                        Int64 checkSum = crc32.getCRC32(finalURL);
                        string fileName = GetFileName(checkSum);
                        // CacheFolder ends with a backslash, so plain concatenation forms a valid
                        // path.
                        File.WriteAllText(CacheFolder + fileName, finalURL);

                        HPSFReport.Report_Cache.AppSecurity.AddFileSecurity(CacheFolder + fileName, FileSystemRights.FullControl, AccessControlType.Allow);

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Generated .rpt file: " + CacheFolder + fileName, DebugLog.IndentType.None);
                        }
                        // False here means the report was stored for later, not delivered.
                        return false;
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Send report successful: " + finalURL, DebugLog.IndentType.None);
                        }
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in SendReport: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                //before return, Add the following code to repair scheduled task if needed
                CreateReportTaskIfNeeded();
            }
            return true;
        }

        private static string GetFileName(Int64 checkSum)
        {
            //yyyyMMdd-HHmmss_checkSum.rpt
            string fileName = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + checkSum.ToString() + ".rpt";
            // If the name is taken, each retry moves the timestamp further back: 10, 20, ...
            // seconds. If every candidate through 480 seconds back exists, the 490-second name is
            // returned without being checked.
            for (int i = 1; i < 50; i++)
            {
                if (!File.Exists(CacheFolder + fileName))
                {
                    break;
                }

                fileName = DateTime.Now.AddSeconds((i * (-10))).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + checkSum.ToString() + ".rpt";
            }

            return fileName;
        }

        public static void SendReportAsync(string htmlName, object query)
        {
            // The query must be a string; the URL is checked here, without the Send, Dt and end
            // additions, so an invalid URL throws to the caller before any thread starts.
            string queryString = query as string;
            if (!queryString.StartsWith("?"))
            {
                queryString = "?" + queryString;
            }
            string finalURL = BASEURL + htmlName + queryString;
            if (!CheckURLValid(finalURL))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Invalid URL: " + finalURL, DebugLog.IndentType.None);
                }

                throw new Exception("Invalid URL");
            }

            // The delegate binds to the private SendReport(object) overload, which unpacks
            // Parameter.
            Thread sendReportThread = new Thread(new ParameterizedThreadStart(SendReport));
            // A background thread does not keep the process alive, so a pending send can be cut
            // off when the process exits.
            sendReportThread.IsBackground = true;
            // The original query is passed on, and the synchronous SendReport normalizes it again
            // on the worker thread.
            Parameter para = new Parameter { htmlName = htmlName, query = query };
            sendReportThread.Start(para);
        }

        public static void SendReportAsync(string htmlName, Dictionary<string, string> reportData)
        {
            if (string.IsNullOrEmpty(htmlName) || reportData == null)
            {
                return;
            }

            string query = "";
            bool first = true;
            // Builds the query the same way as the synchronous dictionary overload.
            foreach (KeyValuePair<string, string> kvp in reportData)
            {
                if (first)
                {
                    query = query + "?" + kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value);
                }
                else
                {
                    query = query + "&" + kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value);
                }

                first = false;
            }

            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            SendReportAsync(htmlName, query);
        }

        /// <summary>
        /// Send Cached report
        /// </summary>
        internal static void SendCachedReport()
        {
            // Without a network the files stay for a later call.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }
            try
            {
                DirectoryInfo info = new DirectoryInfo(CacheFolder);
                // Created if missing so that enumerating the folder does not throw.
                if (!Directory.Exists(CacheFolder))
                {
                    Directory.CreateDirectory(CacheFolder);
                }
                foreach (FileSystemInfo fsInfo in info.GetFileSystemInfos())
                {
                    FileInfo fInfo = fsInfo as FileInfo;
                    if (fInfo != null)
                    {
                        string fileName = fInfo.FullName;
                        if (fileName.EndsWith(".rpt"))
                        {
                            string url = File.ReadAllText(fileName);
                            HPSFReport.Report_Cache.CRC32Util util = new HPSFReport.Report_Cache.CRC32Util();
                            // The CRC of the stored URL must equal the number in the file name; a
                            // file whose name or content no longer matches is deleted without
                            // being sent.
                            if (string.Compare(util.getCRC32(url).ToString(), GetCheckSumFromFileName(fileName)) != 0)
                            {
                                if (DebugLog.IsDebug)
                                {                                    
                                    DebugLog.LogDebugMessage("Fail to verify the checksum, delete file: " + fileName, DebugLog.IndentType.None);
                                }
                                try
                                {
                                    File.Delete(fileName);
                                }
                                catch
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("Fail to delete file: " + fileName, DebugLog.IndentType.None);
                                    }
                                }
                                continue;
                            }
                            // Replaced only after the check, because the CRC was computed over the
                            // URL with Send=1.
                            url = url.Replace("Send=1", "Send=0");
                            // A failed replay leaves the file for the next call.
                            if (PingWebServer(url))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Send report successfully, delete file: " + fileName, DebugLog.IndentType.None);
                                }                                
                                
                                try
                                {
                                    File.Delete(fileName);
                                }
                                catch
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("Fail to delete file: " + fileName, DebugLog.IndentType.None);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in SendCachedReport: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }

        private static string GetCheckSumFromFileName(string fileName)
        {
            try
            {
                // Receives the full path and takes the text between the first '_' and ".rpt", e.g.
                // "...\Offline\yyyyMMdd-HHmmss_12345.rpt" gives "12345"; the folder path itself
                // contains no '_'.
                string checkSum = fileName.Substring(fileName.IndexOf('_') + 1);
                return checkSum.Remove(checkSum.IndexOf(".rpt"));
            }
            catch
            {
                // A name without ".rpt" makes Remove throw, and the resulting empty string never
                // equals a CRC.
                return string.Empty;
            }
        }

        /// <summary>
        /// Create Schedule task
        /// </summary>
        private static void CreateReportTaskIfNeeded()
        {
            TaskScheduleManager manager = new TaskScheduleManager();
            // The task is recreated when it is missing or when its definition no longer points at
            // the current executable.
            if (!manager.DoesHPSATaskExist("IXVEVO Support Solutions Framework Report") || ReportTaskHasError())
            {
                //start a Schedule task, that can send report again, when network is up
                //HPSA report at 6:00 a.m. every day
                string reportTaskFilePath = CommonUtil.WorkingDirectory + "HPSFReport.exe";
                // Daily trigger whose start is manager.getLocalizedDate() plus six hours, running
                // HPSFReport.exe from the working directory with "/send".
                manager.createTask(true, "IXVEVO Support Solutions Framework Report", "IXVEVO Support Solutions Framework Report", manager.getLocalizedDateString(manager.getLocalizedDate().AddHours(6)), manager.getReportBitmask(), TaskTriggerType.Daily, reportTaskFilePath, "/send");
            }

        }


        private static bool ReportTaskHasError()
        {
            TaskScheduleManager manager = new TaskScheduleManager();
            string taskXMLText = manager.GetXmlText("IXVEVO Support Solutions Framework Report");
            string reportTaskFilePath = CommonUtil.WorkingDirectory + "HPSFReport.exe";

            // Missing task XML, or XML that does not mention the executable path (compared
            // case-insensitively), counts as an error.
            if (string.IsNullOrEmpty(taskXMLText) || !taskXMLText.ToLowerInvariant().Contains(reportTaskFilePath.ToLowerInvariant()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //this method is async to send report,and is to be used by SA
        private static void SendReport(object para)
        {
            // Anything other than a Parameter is ignored.
            Parameter reportPara = para as Parameter;
            if (reportPara != null)
            {
                SendReport(reportPara.htmlName, reportPara.query);
            }
        }

        private class Parameter
        {
            public string htmlName { get; set; }
            public object query { get; set; }
        }

        private static bool PingWebServer(string url)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(url, DebugLog.IndentType.None);
            }

            // A GET to the full report URL with the system default proxy and a 10-second timeout.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = WebRequest.DefaultWebProxy; //use default proxy
            req.Timeout = 10000;
            WebResponse resp = null;
            try
            {
                // Any successful response counts as reached.
                resp = req.GetResponse();

                return true;
            }
            catch (WebException wex)
            {
                resp = wex.Response;
                //if error is (404) then return true // url is reachable and the file is not there, however the reporting server is up
                //if answer was  error 404  then we reached the server, return true
                //if Nothing or  else we did not reach the server , return false.
                if (wex.Response != null && wex.Response is HttpWebResponse && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exeption in PingWebServer: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                // Closes both normal responses and error responses taken from the WebException.
                if (resp != null)
                {
                    resp.Close();
                }
            }
            return false;
        }

        public static bool CheckURLValid(string uriName)
        {
            Uri uriResult;
            // Only absolute http or https URLs pass; relative paths and schemes such as ftp are
            // rejected.
            return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }
    }
}
