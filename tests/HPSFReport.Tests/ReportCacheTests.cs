/*
 * Tests the report cache. A configuration naming an application makes the program hold that
 * application's cee files in Logs/Cache/<name>, each with a _cache copy in Send. Once the cache
 * folder is older than the configured days, the files are merged into one cee named after its
 * CRC-32, which is sent. Also checks that LoadConfigurationFile refuses an empty name, zero days
 * or zero percent, and that CRC32Util gives the standard check value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using HPSFReport.Report_Cache;
using Xunit;

namespace HPSFReport.Tests
{
    public class ReportCacheTests
    {
        /// <summary>
        /// Days and percent go in as text, so tests can pass 0 or 12.5.
        /// </summary>
        static string Config(string name, string days, string percent) =>
            "<HPSFReportingConfig><HPSFApplication><AppName>" + name + "</AppName><NbDayCache>" + days
            + "</NbDayCache><ThrottlePCT>" + percent + "</ThrottlePCT></HPSFApplication></HPSFReportingConfig>";

        [Fact]
        public void CeeFilesOfAConfiguredApplicationAreHeldBackThenMerged()
        {
            using (var box = new Sandbox())
            {
                string cache = Sandbox.Share + "/Logs/Cache/HPAudioCheck", send = Sandbox.Share + "/Logs/Send";
                Sandbox.WriteFile(box.ProgramFiles + "/Hewlett-Calmelix/IXVEVO Support Framework/Resources", "HPSFReportingConfig.xml", Config("HPAudioCheck", "1", "100"));
                Sandbox.WriteFile(box.CeeDir, "a.cee", Sandbox.Cee(Sandbox.App("HPAudioCheck", "1.0")));
                Sandbox.WriteFile(box.CeeDir, "b.cee", Sandbox.Cee(Sandbox.App("HPAudioCheck", "1.1")));
                // c.cee's Application carries an extra attribute a with value 0, yet it is cached
                // like the others.
                Sandbox.WriteFile(box.CeeDir, "c.cee", Sandbox.Cee(Sandbox.App("HPAudioCheck", "1.2", first: "0")));
                Sandbox.WriteFile(box.CeeDir, "other.cee", Sandbox.Cee(Sandbox.App("HPSupportAssistant")));

                box.Run("HPAudioCheck");
                // The three HPAudioCheck files leave the cee folder for the cache while the other
                // application's file stays. Every file is copied to Send, the cached ones with a
                // _cache suffix.
                Assert.Equal(new[] { "a.cee", "b.cee", "c.cee" }, Directory.GetFiles(cache).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(new[] { "other.cee" }, Directory.GetFiles(box.CeeDir).Select(Path.GetFileName));
                Assert.Equal(new[] { "a_cache.cee", "b_cache.cee", "c_cache.cee", "other.cee" }, Directory.GetFiles(send).Select(Path.GetFileName).OrderBy(f => f));

                // Still within the one configured day, nothing is merged and the cache keeps its
                // three files.
                box.Run("HPAudioCheck");
                Assert.Equal(3, Directory.GetFiles(cache).Length);

                // Backdating the cache folder by 3 days, past NbDayCache 1, makes the next run
                // merge and remove it.
                Directory.SetLastWriteTime(cache, DateTime.Now.AddDays(-3));
                box.Run("HPAudioCheck");
                Assert.False(Directory.Exists(cache));
                string merged = Assert.Single(Directory.GetFiles(box.CeeDir), f => !f.EndsWith("other.cee"));
                // The merged file is named after the CRC-32 of its own bytes.
                Assert.Equal(new CRC32Util().getCRC32(File.ReadAllBytes(merged)) + ".cee", Path.GetFileName(merged));
                Assert.Equal(File.ReadAllText(merged), File.ReadAllText(send + "/" + Path.GetFileName(merged)));
                var applications = XDocument.Load(merged).Root.Elements().Where(e => (string)e.Attribute("name") == "Application");
                // Each source Application had id 3; in the merged file they follow the header ids
                // 0 to 2 as 3, 4, 5. Versions are compared sorted, so the merge order is left
                // unchecked.
                Assert.Equal(new[] { "3", "4", "5" }, applications.Select(e => (string)e.Attribute("id")));
                Assert.Equal(new[] { "1.0", "1.1", "1.2" }, applications.Select(e => (string)e.Elements().Single(a => (string)a.Attribute("name") == "a1").Attribute("value")).OrderBy(v => v));
            }
        }

        [Fact]
        public void ConfigurationWithoutNameDaysOrPercentageIsRefused()
        {
            // 12.5 is accepted, so ThrottlePCT may be fractional. Each refused case empties or
            // zeroes one field.
            Assert.True(new ReportCache().LoadConfigurationFile(XDocument.Parse(Config("HPAudioCheck", "1", "12.5"))));
            Assert.False(new ReportCache().LoadConfigurationFile(XDocument.Parse(Config("", "1", "100"))));
            Assert.False(new ReportCache().LoadConfigurationFile(XDocument.Parse(Config("HPAudioCheck", "0", "100"))));
            Assert.False(new ReportCache().LoadConfigurationFile(XDocument.Parse(Config("HPAudioCheck", "1", "0"))));
        }

        [Fact]
        public void Crc32IsTheStandardOneForBytesAndStrings()
        {
            // 0xCBF43926 is the well-known CRC-32 check value of "123456789"; the string and byte
            // overloads must both give it.
            Assert.Equal(0xCBF43926L, new CRC32Util().getCRC32("123456789"));
            Assert.Equal(0xCBF43926L, new CRC32Util().getCRC32(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
