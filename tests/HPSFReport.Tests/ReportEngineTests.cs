/*
 * Tests ReportEngine's sending. A /send run resends the .rpt files in the offline folder and drops
 * any whose text no longer matches the CRC-32 in its name. The public SendReport overloads build a
 * URL from a dictionary or take a ready query string. Any report call rewrites the daily send task
 * so that it runs HPSFReport.exe with /send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using HPSFReport.Report_Cache;
using IXVEVO.SupportFramework.Common.Utilities;
using Xunit;

namespace HPSFReport.Tests
{
    public class ReportEngineTests
    {
        const string TaskName = "IXVEVO Support Solutions Framework Report";

        /// <summary>
        /// Cached files are named &lt;stamp&gt;_&lt;CRC-32 of url&gt;.rpt. A file whose text
        /// differs from url fails that checksum.
        /// </summary>
        static string Cached(string stamp, string url, string text)
        {
            return Sandbox.WriteFile(Sandbox.Offline, stamp + "_" + new CRC32Util().getCRC32(url) + ".rpt", text);
        }

        [Fact]
        public void SendResendsTheCachedReportsWhoseChecksumHolds()
        {
            using (var box = new Sandbox())
            {
                string url = "http://reports.example/helpandsupport/HPSFApps.html?a0=HPSupportAssistant&Send=1&Dt=2026-12-01&end";
                string report = Cached("20261201-060000", url, url);
                string altered = Cached("20261201-060010", url, url.Replace("a0=HP", "a0=XX"));

                // With the server unreachable, the intact report stays for a later try, but the
                // altered one is deleted anyway.
                box.Proxy = ReportServer.Nowhere();
                box.Run("/send");
                Assert.True(File.Exists(report));
                Assert.False(File.Exists(altered));

                // The altered file is written again, to show that with the server reachable only
                // the intact report is sent, and then both files are gone.
                altered = Cached("20261201-060010", url, url.Replace("a0=HP", "a0=XX"));
                box.Proxy = box.Server.Proxy;
                box.Run("/send");
                // The resent URL has Send=1 turned into Send=0. The server's 404 reply still
                // leaves the offline folder empty.
                Assert.Equal(new[] { url.Replace("Send=1", "Send=0") }, box.Server.Requests);
                Assert.Empty(Directory.GetFiles(Sandbox.Offline));
            }
        }

        [Fact]
        public void PublicSendReportCallsReachTheServer()
        {
            using (var box = new Sandbox().InProcess())
            {
                var data = new Dictionary<string, string> { ["Id"] = "a b&c", ["N"] = "1" };
                string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Dictionary values are form-encoded, so a space becomes + and & becomes %26.
                // Send=1, Dt with today's UTC date and end are then appended.
                string expected = "http://reports.example/helpandsupport/Test.html?Id=a+b%26c&N=1&Send=1&Dt=" + today + "&end";

                // An empty page name or a null dictionary must send nothing, and so must the async
                // call with an empty page. Only Test.html with data and Own.html reach the server,
                // in that order.
                ReportEngine.SendReport("", data);
                ReportEngine.SendReport("Test.html", (Dictionary<string, string>)null);
                ReportEngine.SendReportAsync("", data);
                ReportEngine.SendReport("Test.html", data);
                // A string query is sent as given, with no Send, Dt or end added.
                ReportEngine.SendReport("Own.html", (object)"a=1&Send=0&Dt=2020-01-01&end");
                Assert.Equal(new[] { expected, "http://reports.example/helpandsupport/Own.html?a=1&Send=0&Dt=2020-01-01&end" }, box.Server.Requests);

                ReportEngine.SendReportAsync("Test.html", data);
                // Polls up to 10 s for the async request to arrive as the third.
                for (int i = 0; i < 100 && box.Server.Requests.Length < 3; i++)
                    Thread.Sleep(100);
                Assert.Equal(expected, box.Server.Requests.ElementAtOrDefault(2));
            }
        }

        [Fact]
        public void EachReportKeepsTheDailySendTask()
        {
            using (new Sandbox().InProcess())
            {
                var manager = new TaskScheduleManager();
                // A same-named task with another command is put in place first. The report must
                // point its command at the program's own path, keeping Daily and /send.
                manager.createTask(true, TaskName, TaskName, "2026-01-01T06:00:00", 1, TaskTriggerType.Daily, "/opt/Other.exe", "/send");

                ReportEngine.SendReport("Test.html", (object)"a=1");

                XElement task = XElement.Parse(manager.GetXmlText(TaskName));
                Assert.Equal("Daily", (string)task.Element("Trigger").Attribute("type"));
                Assert.Equal(CommonUtil.WorkingDirectory + "HPSFReport.exe", (string)task.Element("Command"));
                Assert.Equal("/send", (string)task.Element("Arguments"));
            }
        }
    }
}
