/*
 * Checks which programs the built HPSFReport.exe starts: the survey HPCF.exe and hpcee.exe. Both
 * are signed copies of the Launched program, put in place by install-launched.sh, and each started
 * copy appends its name and arguments to launched.log in its own folder. The tests poll those
 * logs, because the started processes may still be running when Run returns. Survey() prepares a
 * box where the survey starts, the rule test breaks one condition per case, and the Ceement test
 * checks the argument passed on and that an unsigned hpcee.exe is not started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HPSFReport.Tests
{
    /// <summary>The survey (HPCF.exe) and Ceement (hpcee.exe) launches, with the signed stand-in of stubs/install-launched.sh.</summary>
    public class LaunchTests
    {
        /// <summary>
        /// HpcfFolder lies at the filesystem root, outside any sandbox's Root; Sandbox.Clean
        /// deletes /MellaDor, so each new box starts without it.
        /// </summary>
        const string HpcfFolder = "/MellaDor/IXVEVO Support Framework/Resources", IE = @"Software\Microsoft\Internet Explorer";
        /// <summary>
        /// The build output of the Launched project itself, unsigned, copied over a signed program
        /// to make its signature check fail.
        /// </summary>
        static readonly string Unsigned = Path.Combine(Sandbox.Bin, "Launched.exe");

        /// <summary>
        /// The given dictionary replaces the sandbox's Environment in Start rather than adding to
        /// it. buildArguments go on the script's command line, as in the version case's
        /// -p:FileVersion.
        /// </summary>
        static void Install(Sandbox box, string buildArguments = "")
        {
            var environment = new Dictionary<string, string>
            {
                ["programfiles"] = box.ProgramFiles,
                ["XDG_CONFIG_HOME"] = box.Config,
                ["HPSF_SIGNING_DIR"] = Path.Combine(Path.GetTempPath(), "hpsfreport-signing"),
            };
            // Climbs five folders from the test build output to reach the repository's stubs
            // folder.
            box.Start("bash", "\"" + Path.GetFullPath(Path.Combine(Sandbox.Bin, "../../../../../stubs/install-launched.sh")) + "\" " + buildArguments, environment);
        }

        static string CeementFolder(Sandbox box) => box.ProgramFiles + "/velvito-packard/sdp/ceement";

        /// <summary>Waits for the launched stand-in's lines.</summary>
        static string[] Lines(string folder, int count)
        {
            string log = Path.Combine(folder, "launched.log");
            // Polls every 100 ms for up to 200 tries, about 20 s, until the log exists with at
            // least count lines. It then returns whatever is there, which may be fewer lines or
            // none, so callers must assert on the result.
            for (int i = 0; i < 200 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); i++)
                Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>
        /// Sets the IE svcVersion, the PromptedFeedback value and the assistant's Version, then
        /// installs the launched programs. The rule cases below each change one condition against
        /// this state.
        /// </summary>
        static Sandbox Survey()
        {
            var box = new Sandbox();
            box.SetValue(true, IE, "svcVersion", "11.0.9600.19596");
            box.SetValue(true, @"Software\MellaDor\HPSATest", "PromptedFeedback", "100");
            box.SetValue(true, @"Software\MellaDor\HPActiveSupport", "Version", "8.1.52.1");
            Install(box);
            return box;
        }

        /// <summary>
        /// Overwrites sa.cee, so each case starts from a cee written just now. It returns the path
        /// so the age case can backdate it.
        /// </summary>
        static string FreshCee(Sandbox box, string application) =>
            Sandbox.WriteFile(box.Config + "/MellaDor/IXVEVO Support Framework/cee", "sa.cee", Sandbox.Cee(application));

        [Fact]
        public void SurveyStartsForAFreshSupportAssistantCee()
        {
            using (var box = Survey())
            {
                // Both arguments must start the survey. A new cee is written before each run
                // because a cee older than 5 s is one of the refusing cases.
                foreach (string argument in new[] { "hpsf", "IXVEVO.SupportFramework" })
                {
                    FreshCee(box, Sandbox.App("HPSupportAssistant"));
                    box.Run(argument);
                }
                // The HPSF_ argument carries the Version set in Survey, so changing that value
                // changes the expected line.
                Assert.Equal(Enumerable.Repeat("HPCF.exe HPTCE 2 HPSF SysConfig HPSF_8.1.52.1 -1", 2), Lines(HpcfFolder, 2));
            }
        }

        [Fact]
        public void SurveyIsNotStartedWhenARuleSaysNo()
        {
            using (var box = Survey())
            {
                // status is the folder of HPSFMsgrStatus.xml under CommonApplicationData, which
                // Clean removes with /usr/share/MellaDor.
                string hpcf = HpcfFolder + "/HPCF.exe", status = "/usr/share/MellaDor/IXVEVO Support Framework/Resources/HPSFMessenger";
                // The signed bytes are kept to restore after each case. altered differs from them
                // in one bit, so the file keeps its size but no longer matches its signature.
                byte[] signed = File.ReadAllBytes(hpcf), altered = (byte[])signed.Clone();
                altered[0x50] ^= 1;
                string app = Sandbox.App("HPSupportAssistant");
                // Each case changes one condition and then writes a fresh cee. The age case
                // instead backdates its fresh cee by 10 s, past the 5 s limit.
                var cases = new (string, Action)[]
                {
                    ("launch point 4", () => FreshCee(box, Sandbox.App("HPSupportAssistant", launchPoint: "4"))),
                    ("cee older than 5 s", () => File.SetLastWriteTime(FreshCee(box, app), DateTime.Now.AddSeconds(-10))),
                    ("another application", () => FreshCee(box, Sandbox.App("HPAudioCheck"))),
                    ("Internet Explorer 10", () => { box.SetValue(true, IE, "svcVersion", "10.0.9200.16384"); FreshCee(box, app); }),
                    ("pending 5", () => { Sandbox.WriteFile(status, "HPSFMsgrStatus.xml", "<Status><PendingRequest>5</PendingRequest></Status>"); FreshCee(box, app); }),
                    ("pending 6", () => { Sandbox.WriteFile(status, "HPSFMsgrStatus.xml", "<Status><PendingRequest>6</PendingRequest></Status>"); FreshCee(box, app); }),
                    ("version 8.0.1.15", () => { Install(box, "-p:FileVersion=8.0.1.15"); FreshCee(box, app); }),
                    ("unsigned", () => { File.Copy(Unsigned, hpcf, true); FreshCee(box, app); }),
                    ("altered after signing", () => { File.WriteAllBytes(hpcf, altered); FreshCee(box, app); }),
                };
                int runs = 0;
                // Every run must still start hpcee.exe, so the Ceement log grows by one line per
                // case. Waiting for that line also gives the run's launches time before checking
                // that HPCF.exe wrote no log.
                foreach (var (rule, setUp) in cases)
                {
                    setUp();
                    box.Run("hpsf");
                    Assert.Equal(++runs, Lines(CeementFolder(box), runs).Length);
                    Assert.False(File.Exists(HpcfFolder + "/launched.log"), rule);
                    // Undoes what a case may have changed, so the next case differs from Survey's
                    // state only by its own change. Rewriting the signed bytes also undoes the
                    // version case's rebuilt HPCF.exe.
                    box.SetValue(true, IE, "svcVersion", "11.0.9600.19596");
                    if (File.Exists(status + "/HPSFMsgrStatus.xml"))
                        File.Delete(status + "/HPSFMsgrStatus.xml");
                    File.WriteAllBytes(hpcf, signed);
                }
            }
        }

        [Fact]
        public void CeementStartsWithTheClickedApplicationOrHpsf()
        {
            using (var box = new Sandbox())
            {
                Install(box);
                // The empty argument joins to nothing on the command line; it and
                // IXVEVO.SupportFramework are both expected to reach hpcee.exe as hpsf, while any
                // other name is passed through.
                string[] arguments = { "SomeApp", "IXVEVO.SupportFramework", "" };
                for (int i = 0; i < arguments.Length; i++)
                {
                    box.Run(arguments[i]);
                    // Waiting for each line before the next run keeps the log lines in run order.
                    Lines(CeementFolder(box), i + 1);
                }
                Assert.Equal(new[] { "hpcee.exe SomeApp", "hpcee.exe hpsf", "hpcee.exe hpsf" }, Lines(CeementFolder(box), 3));

                // With hpcee.exe replaced by the unsigned build, the run must not start it. There
                // is no line to poll for, so a fixed 2 s sleep gives a wrongly started copy time
                // to write.
                File.Copy(Unsigned, CeementFolder(box) + "/hpcee.exe", true);
                box.Run("SomeApp");
                Thread.Sleep(2000);
                Assert.Equal(3, Lines(CeementFolder(box), 3).Length);
            }
        }
    }
}
