/*
 * Adds an access rule for the built-in Users group to a file's or a folder's access list; the
 * report and cache code calls it with full control on each path it creates.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace HPSFReport.Report_Cache
{
    class AppSecurity
    {
        public static void AddFileSecurity(string FileName, FileSystemRights Rights, AccessControlType ControlType)
        {
            try
            {
                // A path that does not exist is skipped without any error.
                if (File.Exists(FileName))
                {
                    FileInfo file = new FileInfo(FileName);
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                    FileSecurity ac = file.GetAccessControl();
                    // The rule is added to the existing access list, leaving the rules already
                    // there in place.
                    ac.AddAccessRule(new FileSystemAccessRule(sid, Rights, ControlType));
                    file.SetAccessControl(ac);
                }
            }
            catch (Exception ex)
            {
                // Failures such as access denied are only written to the debug log.
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception in Add AddFileSecurity: " + ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }
            
        }

        public static void AddDirectorySecurity(string DirectoryName, FileSystemRights Rights, AccessControlType ControlType)
        {
            try
            {
                if (Directory.Exists(DirectoryName))
                {
                    DirectoryInfo directory = new DirectoryInfo(DirectoryName);
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                    DirectorySecurity ac = directory.GetAccessControl();
                    // This constructor sets no inheritance flags, so files inside the folder do
                    // not get the rule and need their own AddFileSecurity call.
                    ac.AddAccessRule(new FileSystemAccessRule(sid, Rights, ControlType));
                    directory.SetAccessControl(ac);
                }
            }
            catch (Exception ex)
            {
                // ignore any exception.
            }
        }
    }
}
