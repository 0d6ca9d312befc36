/*
 * Runs the built program against two cee files and checks the report URLs the loopback server
 * records. Each Application element must give one HPSFApps.html request carrying its a0, a1 and a3
 * values plus the shared machine fields, and two.cee must end up in Logs/Send. A repeat run must
 * send nothing new. After Logs/Send is removed, a run with no reachable server must leave the
 * three reports as .rpt files in the offline folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace HPSFReport.Tests
{
    public class CeeReportTests
    {
        [Fact]
        public void EachApplicationOfANewCeeFileIsReportedOnceOrCachedOffline()
        {
            using (var box = new Sandbox())
            {
                box.SetValue(false, @"Control Panel\International\Geo", "Nation", "94");
                box.SetValue(true, @"Software\MellaDor\HPActiveSupport", "Version", "8.1.52.1");
                Sandbox.WriteFile(box.CeeDir, "one.cee", Sandbox.Cee(Sandbox.App("HPSupportAssistant")));
                Sandbox.WriteFile(box.CeeDir, "two.cee", Sandbox.Cee(Sandbox.App("HPAudioCheck", "1.0 beta", "4"), Sandbox.App("HPBatteryCheck", "2.1", "2")));

                box.Run("hpsf");

                // Filtering by page keeps any other requests out of the count: one.cee holds one
                // Application and two.cee holds two, so 1 + 2 = 3.
                string[] reports = box.Server.Requests.Where(r => r.Contains("/helpandsupport/HPSFApps.html?")).ToArray();
                Assert.Equal(3, reports.Length);
                Assert.Contains(reports, r => r.Contains("?a0=HPSupportAssistant&a1=8.1.52.1&a3=1&"));
                Assert.Contains(reports, r => r.Contains("?a0=HPAudioCheck&a1=1.0+beta&a3=4&"));
                Assert.Contains(reports, r => r.Contains("?a0=HPBatteryCheck&a1=2.1&a3=2&"));
                // Every report carries the same tail, and its Hpsa field matches the Version value
                // set above.
                Assert.All(reports, r => Assert.Contains("&Hppc=0&Cc=DE&Lc=en&Hpsa=8.1.52.1&", r));
                Assert.True(File.Exists(Sandbox.Share + "/Logs/Send/two.cee"));
                Assert.Empty(Directory.GetDirectories(Path.Combine(box.Root, "registry"), "hphc", SearchOption.AllDirectories));

                // The same files are already reported, so a second run must add no HPSFApps
                // request and the count stays at three.
                box.Run("hpsf");
                Assert.Equal(3, box.Server.Requests.Count(r => r.Contains("HPSFApps.html")));

                // Nowhere gives a loopback port with nothing listening, so each send fails and the
                // reports must be cached offline.
                box.Proxy = ReportServer.Nowhere();
                Directory.Delete(Sandbox.Share + "/Logs/Send", true);
                box.Run("SomeApp");
                Assert.Equal(3, Directory.GetFiles(Sandbox.Offline, "*.rpt").Length);
            }
        }
    }
}
