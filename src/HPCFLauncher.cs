using System;
using System.Xml;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

namespace HPSFReport
{
    internal class HPCFLauncher
    {
        /// <summary>
        /// Each step returns silently on an empty result and the catch swallows any failure, so a
        /// missing, old or unsigned executable simply means nothing is started.
        /// </summary>
        internal void LaunchHPCF()
        {
            try
            {
                string customerFeedbackPath = RetrieveCustomerFeedbackPath();
                if (string.IsNullOrEmpty(customerFeedbackPath))
                    return;

                string appNameVersion = GetAppNameAndVersion();
                if (string.IsNullOrEmpty(appNameVersion))
                    return;

                string hpcf_customizedArguments = "HPTCE 2 HPSF SysConfig " + appNameVersion + " -1";
                LaunchCustomerFeedbackExecutable(customerFeedbackPath, hpcf_customizedArguments);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the network and version checks run outside the try, so an exception from them
        /// reaches the caller. Everything from the probability read onward is caught, logged when
        /// debugging, and reported as false.
        /// </summary>
        internal bool NeedToLaunchHPCF()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            string ieVersion = getIEVersion();

            // IE version check 
            if (new Version(ieVersion) < new Version("11.0.0.0"))
                return false;

            // The default survey percentage, which the PromptedFeedback value can override. A
            // non-numeric value makes TryParse set it to 0, and since every draw is at least 1,
            // that turns the survey off.
            int doSurveyProbability = 5;
            try
            {
                RegistryKey PromptedFeedback_key = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtil.Set64BitPath() + @"MellaDor\HPSATest");
                if (PromptedFeedback_key != null)
                {
                    string probability = PromptedFeedback_key.GetValue("PromptedFeedback", "").ToString();
                    if (!string.IsNullOrEmpty(probability))
                        int.TryParse(probability, out doSurveyProbability);
                }

                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Probability: " + doSurveyProbability.ToString() + "%", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }

                Random random = new Random();
                // Next(1, 100) returns 1 to 99. A probability of 5 therefore passes only for draws
                // 1 to 5, about 5 in 99, and a probability of 99 or more always passes.
                int randomNumber = random.Next(1, 100);
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Random Number: " + randomNumber.ToString(), IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }

                if (randomNumber > doSurveyProbability)
                    return false;

                bool needToLaunchHPCF = false;

                // This is the per-user roaming AppData folder. If it is missing, the method
                // returns false without drawing any further conclusions.
                string ceeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MellaDor\IXVEVO Support Framework\cee\";
                if (!Directory.Exists(ceeDirectory))
                {
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Directory not exist: " + ceeDirectory, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                    return false;
                }

                // Only .cee files created after this cut-off, five seconds before now, are
                // examined. Older files are logged and ignored.
                DateTime timestamp = DateTime.Now.AddSeconds(-5);

                DirectoryInfo ceeDirInfo = new DirectoryInfo(ceeDirectory);
                foreach (FileSystemInfo fileInfo in ceeDirInfo.GetFileSystemInfos())
                {
                    FileInfo file = fileInfo as FileInfo;
                    if (file != null)
                    {
                        string fileFullName = file.FullName;
                        // EndsWith here is case-sensitive, so a file ending in .CEE is treated as
                        // not matching.
                        if (fileFullName.EndsWith(".cee") && File.GetCreationTime(fileFullName) > timestamp)
                        {
                            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                            {
                                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Cee file is saved within 5 seconds: " + fileFullName, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                            }
                            // One qualifying file is enough, but the loop still visits every file.
                            // An XML error in any recent .cee file throws to the outer catch and
                            // makes the result false.
                            if (IsHPSACee(fileFullName))
                                needToLaunchHPCF = true;
                        }
                        else
                        {
                            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                            {
                                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Cee file isnot saved within 5 seconds: " + fileFullName, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                            }
                        }
                    }
                }


                if (needToLaunchHPCF)
                {
                    // Read only after a qualifying file was found, so the status XML is not
                    // touched otherwise.
                    int pendingStatus = getHPSFPendingStatus();
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("HPSFPendingStatus: " + pendingStatus, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                    if (pendingStatus == 6 || pendingStatus == 5) //HPSFMsgrPendingLaunchFeedback = 6,  HPSFMsgrPendingLaunchFollowupFeedback = 5
                        needToLaunchHPCF = false;
                }

                return needToLaunchHPCF;
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the file, the PendingRequest node or its text is missing, or when the
        /// text is not an integer. Load itself is not guarded, so an unreadable or malformed file
        /// throws to the caller's catch.
        /// </summary>
        private static int getHPSFPendingStatus()
        {
            int pendingStatus = 0;
            string HPSFMsgrStatusXML_Path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Resources\HPSFMessenger\HPSFMsgrStatus.xml";
            if (File.Exists(HPSFMsgrStatusXML_Path))
            {
                XmlDocument HPSFMsgrStatusXML_Doc = new XmlDocument();
                // With XmlResolver set to null, Load does not fetch external DTDs or entities
                // referenced by the file.
                HPSFMsgrStatusXML_Doc.XmlResolver = null;
                HPSFMsgrStatusXML_Doc.Load(HPSFMsgrStatusXML_Path);
                // The // prefix takes the first PendingRequest element anywhere in the document,
                // at any depth.
                XmlNode node = HPSFMsgrStatusXML_Doc.SelectSingleNode("//PendingRequest");
                if (node != null)
                {
                    string pendingStatus_Str = node.InnerText;
                    if (!string.IsNullOrEmpty(pendingStatus_Str))
                    {
                        try
                        {
                            pendingStatus = int.Parse(pendingStatus_Str);
                        }
                        catch (Exception ex)
                        {
                            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                            {
                                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("exception when trying to get PendingRequest value from HPSFMsgrStatus.xml: " + ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                            }
                            return 0;
                        }
                    }
                }
            }
            return pendingStatus;
        }

        /// <summary>
        /// A missing key leaves Key null, so GetValue throws and the catch returns empty, which
        /// stops LaunchHPCF. An existing key without a Version value still yields the non-empty
        /// string HPSF_.
        /// </summary>
        private string GetAppNameAndVersion()
        {
            try
            {
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtil.Set64BitPath() + @"MellaDor\HPActiveSupport");
                String productVer = Key.GetValue("Version", "") as string;

                return "HPSF_" + productVer;
            }
            catch
            {
                return string.Empty;
            }
        }

        private string RetrieveCustomerFeedbackPath()
        {
            // HPSAPath ends in a backslash, so Resources is appended directly.
            string path = CommonUtil.HPSAPath + "Resources\\HPCF.exe";
            if (File.Exists(path))
            {
                if (IsNewHPCF(path))
                {
                    return CommonUtil.HPSAPath + "Resources\\HPCF.exe";
                }
                else
                {
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Old HPCF version detected", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                }
            }
            else
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Can't find HPCF.exe", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }

            return "";
        }

        private bool IsNewHPCF(string fileFullName)
        {
            try
            {
                FileVersionInfo fileVerInfo = FileVersionInfo.GetVersionInfo(fileFullName);
                Version fileVer = new Version(fileVerInfo.FileVersion);
                return (fileVer > new Version("8.0.1.15"));
            }
            catch
            {
                return false;
            }
        }

        private void LaunchCustomerFeedbackExecutable(string path, string arguments)
        {
            // The signature is checked on the same path that is about to be started. A file that
            // fails the check is logged and never run.
            if (!IXVEVO.SupportFramework.Common.Security.WinTrust.VerifyHPSignature(path))
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("HPCF is unsigned", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
                return;
            }
            ProcessStartInfo processStartInfo = new ProcessStartInfo { FileName = path, Arguments = arguments };
            System.Diagnostics.Process.Start(processStartInfo);
            // Blocks the calling thread for 1.5 seconds after the start. The started process is
            // neither awaited nor checked for its exit result.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// Scans every element whose name attribute is Application, anywhere in the document. The
        /// first one whose a0 value equals HPSupportAssistant decides the result from its a3 launch
        /// point; later entries are not looked at. If a0 or a3 is missing, the chained calls throw
        /// to the caller.
        /// </summary>
        private bool IsHPSACee(string fileName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);

            foreach (XmlNode appNode in xmlDoc.DocumentElement.SelectNodes("//element[@name='Application']"))
            {
                string appName = appNode.SelectSingleNode("attribute[@name='a0']").Attributes["value"].Value;
                if (IsHPSAApp(appName))
                {
                    string launchPoint = appNode.SelectSingleNode("attribute[@name='a3']").Attributes["value"].Value;
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Launch point get from cee file: " + launchPoint, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }

                    // The launch point must equal one of these strings exactly. For example, 51
                    // passes, while 5 or 051 do not.
                    string[] lps = { "1", "2", "3", "51", "52" };
                    return lps.Contains(launchPoint);
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers svcVersion over Version when both exist. Returns an empty string when the key or
        /// both values are absent. Exceptions are logged rather than rethrown.
        /// </summary>
        private string getIEVersion()
        {
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("*** getIEVersion **** ", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            string ieVersion = "";
            try
            {
                RegistryKey rKey = null;
                // Uses the same Wow6432Node insertion as CommonUtil, so on 64-bit systems it reads
                // the 32-bit view of the key.
                string subkey = @"Software\" + CommonUtil.Set64BitPath() + "Microsoft\\Internet Explorer";
                try
                {
                    rKey = Registry.LocalMachine.OpenSubKey(subkey, false);
                }
                catch (Exception)
                {
                }

                if (rKey != null)
                {
                    if (rKey.GetValue("svcVersion") != null)
                    {
                        ieVersion = rKey.GetValue("svcVersion").ToString();
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("IE Version (svcVersion) : " + ieVersion, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                        }
                    }
                    else if (rKey.GetValue("Version") != null)
                    {
                        ieVersion = rKey.GetValue("Version").ToString();
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("IE Version (Version) : " + ieVersion, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception in getIEVersion: " + ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }

            return ieVersion;
        }

        private bool IsHPSAApp(string appName)
        {
            // Case-insensitive, so hpsupportassistant also matches. A null appName compares as
            // non-equal and returns false.
            return (string.Compare(appName, "HPSupportAssistant", true) == 0);
        }
    }
}
