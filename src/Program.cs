/*
 * Runs the report tool while holding a named mutex, so another instance that reaches WaitOne waits
 * for the first to release it. A /send argument only forwards cached reports and exits. Otherwise,
 * Main may start a helper through HPCFLauncher, then processes cee files and caches report data.
 * Finally, it starts the executable chosen by getCeementFile, but only if that file exists and
 * passes WinTrust.VerifyHPSignature, passing on the first argument or hpsf. getCeementFile relies
 * on is64BitSystem and set64BitPath to pick the Program Files folder and the registry view.
 */
namespace HPSFReport
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using IXVEVO.SupportFramework.Common.Security;
    using Microsoft.Win32;
    using IXVEVO.SupportFramework.Common.Utilities;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The main entry of the HPSFReport
    /// </summary>
    internal static class Program
    {

        /// <summary>
        /// Set by getCeementFile, as a side effect, to the Program Files folder it chose; null
        /// until that runs.
        /// </summary>
        public static string strProg;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                DebugLog.Init("HPSFReport", false);
                CommonUtil.IsDebugLogInited = true;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============"
                        , DebugLog.IndentType.None);
                }

                // WaitOne has no timeout, so a second instance blocks here until the first reaches
                // ReleaseMutex in the finally block. The /send path below also runs while holding
                // the mutex.
                mut.WaitOne();

                // /send is matched case-insensitively and only as the first argument. It sends
                // cached reports and skips every later step, while the finally block still
                // releases the mutex.
                if (args.Length > 0 && String.Compare(args[0], "/send", true) == 0)
                {
                    ReportEngine.SendCachedReport();
                    return;
                }

               
                //Launch HPCF if needed
                try
                {
                    bool IslaunchHPCF = false;
                    if (args.Length > 0)
                    {
                        // Unlike /send, these two names are compared case-sensitively.
                        if ((args[0].Equals("IXVEVO.SupportFramework")) || (args[0].Equals("hpsf")))
                        {
                            IslaunchHPCF = true;
                        }
                    }
                    if (IslaunchHPCF)
                    {
                        Process[] cfprocess = Process.GetProcessesByName("HPCF");
                        // Launching is skipped only when more than one process with that name
                        // exists; with exactly one, NeedToLaunchHPCF still decides.
                        if (cfprocess != null && cfprocess.Length > 1)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("HPCF is running, the app exit", DebugLog.IndentType.None);
                        }
                        else
                        {
                            HPCFLauncher launcher = new HPCFLauncher();
                            if (launcher.NeedToLaunchHPCF())
                            {
                                launcher.LaunchHPCF();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(ex.Message, DebugLog.IndentType.None);
                }

                string strCeementPath = getCeementFile();
                // Failures in processing or caching are swallowed, so the launch step below still
                // runs after them.
                try
                {
                    CeeProcessor processor = new CeeProcessor();
                    processor.ProcessCeeFiles();

                    ReportCache cache = new ReportCache();
                    cache.CacheData();

                }
                catch (Exception)
                { }

                //launch ceement after sending report
                if (File.Exists(strCeementPath) && WinTrust.VerifyHPSignature(strCeementPath))
                {

                    // The long framework name and an absent argument both pass hpsf. Any other
                    // first argument, hpsf included, is passed through unchanged.
                    if (args.Length > 0)
                    {
                        if (args[0].Equals("IXVEVO.SupportFramework")) //launch default app
                        {
                            startCeement(strCeementPath, "hpsf");
                        }
                        else
                        {
                            startCeement(strCeementPath, args[0]); //launch app user clicked on
                        }
                    }
                    else
                    {
                        startCeement(strCeementPath, "hpsf"); //launch default app if no argument is provided
                    }
                }


            }
            catch { }
            finally
            {
                // Runs on every exit after WaitOne, including the /send return, so the next
                // waiting instance can proceed.
                mut.ReleaseMutex();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("============ End ============", DebugLog.IndentType.None);
                    DebugLog.Flush(true);
                }
            }
        }



        internal static string getCeementFile()
        {
            // Picks the 32-bit Program Files folder when is64BitSystem reports true, and returns
            // the first fixed path if that file exists. Otherwise it starts from a second default
            // path. That path is replaced by the registry CeePath only when the SDPApp key exists
            // and the value is non-empty and names an existing file. The returned path may not
            // exist; Main checks it before launching.
            strProg = Environment.GetEnvironmentVariable("programfiles");
            if (is64BitSystem())
                strProg = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            string strPath = strProg + "\\velvito-packard\\sdp\\ceement\\hpcee.exe";
            if (File.Exists(strPath))
                return strPath;

            strPath = strProg + "\\velvito-packard\\IXVEVO Ceement\\HPCee.exe";
            if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "Velvito-Packard\\SDPApp") != null && !string.IsNullOrEmpty((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "Velvito-Packard\\SDPApp").GetValue("CeePath", "")) && File.Exists((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "Velvito-Packard\\SDPApp").GetValue("CeePath", "")))
                strPath = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "Velvito-Packard\\SDPApp").GetValue("CeePath", "");

            return strPath;

        }
        internal static void startCeement(string path, string args)
        {
            // Waits two seconds, then starts the process with the given argument string; the
            // caller does not wait for it to finish.
            Thread.Sleep(2000);
            new Process() { StartInfo = new ProcessStartInfo(path, args) }.Start();

        }
        internal static string set64BitPath()
        {
            try
            {
                string strbit = "";
                // Returns the Wow6432Node prefix only when that key exists under the 32-bit
                // registry view and holds a Version value. In any other case, or on any exception,
                // it returns an empty prefix, which selects the plain Software path.
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Velvito-Packard\\HPActiveSupport") != null && Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Velvito-Packard\\HPActiveSupport").GetValue("Version", null) != null)
                {
                    strbit = "Wow6432Node\\";
                }
                return strbit;
            }
            catch
            {
                return "";
            }
        }
        //set Hpsysinfo uuid
        internal static void setUUID()
        {
            // Wraps the WMI UUID in braces, so ABC gives {ABC} and an empty result gives {}. The
            // key is opened for writing; if it is missing, SetValue is called on null and the
            // exception reaches the caller.
            string temp = "{" + getUUID() + "}";
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + set64BitPath() + "Velvito-Packard\\System Properties", true).SetValue("UUID", temp);
        }

        internal static bool is64BitSystem()
        {

            // Reports a 64-bit system only when this file exists at this fixed path.
            if (File.Exists("c:\\windows\\syswow64\\notepad.exe"))
                return true;
            else
                return false;

        }

        /// <summary>
        /// Wmi call.
        /// </summary>
        private static ManagementObjectCollection wmiCall(string nSpace, string query)
        {
            try
            {
                // Any failure building or running the query returns null instead of throwing;
                // getUUID copes with that through its own catch.
                ManagementScope ms = new ManagementScope("\\\\localhost\\root\\" + nSpace);
                ObjectQuery objectQuery = new ObjectQuery(query);
                ManagementObjectSearcher search = new ManagementObjectSearcher(ms, objectQuery);
                return search.Get();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// get UUID from wmi class query
        /// </summary>
        public static string getUUID()
        {
            string UUID = "";
            try
            {
                // A null collection makes the foreach throw, and the catch returns an empty
                // string. With several products the last UUID wins, and a null UUID property also
                // ends in the catch.
                ManagementObjectCollection wmiProducts = wmiCall("cimv2", "Select * from Win32_ComputerSystemProduct");
                foreach (ManagementObject wmi in wmiProducts)
                {
                    UUID = wmi["UUID"].ToString();
                }
            }
            catch
            {
            }

            return UUID;
        }

        /// <summary>
        /// Created by the static initializer before Main runs, and initially not owned by any
        /// thread.
        /// </summary>
        private static Mutex mut = new Mutex(false, "Mutex_HPSFReport");

    }
}
