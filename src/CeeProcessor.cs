/*
 * Scans the current user's cee folder for .cee XML files. For each file not yet copied into the
 * shared Send log folder, it posts the attributes of each Application element as a name=value
 * query string, with URL-encoded values, through HPSFApp.PostIISLog, then copies the file into the
 * log. The copy marks the file as done, so later runs skip it. A file that fails to load or post
 * is not copied and is tried again on the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace HPSFReport
{
    /// <summary>
    /// Send the HPSFApp report of each new cee file, and keep the file in the Send log
    /// </summary>
    internal class CeeProcessor
    {
        string CeePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\cee";
        string SendLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\Logs\Send";

        public void ProcessCeeFiles()
        {
            if (!Directory.Exists(CeePath))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(CeePath, "*.cee"))
            {
                string logfile = SendLogPath + "\\" + Path.GetFileName(file);
                if (File.Exists(logfile))
                {
                    continue;
                }
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With a null resolver, the loader fetches no external DTDs or entities that
                    // the file refers to.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(file);
                    foreach (XmlNode appNode in xmlDoc.DocumentElement.SelectNodes("//element[@name='Application']"))
                    {
                        List<string> pairs = new List<string>();
                        foreach (XmlNode attribute in appNode.SelectNodes("attribute"))
                        {
                            pairs.Add(attribute.Attributes["name"].Value + "=" + HttpUtility.UrlEncode(attribute.Attributes["value"].Value));
                        }
                        HPSFApp.PostIISLog(string.Join("&", pairs));
                    }
                    // The log copy is made only after every post succeeds. If a later post throws,
                    // the earlier ones for this file have already been sent and are sent again on
                    // retry.
                    Directory.CreateDirectory(SendLogPath);
                    File.Copy(file, logfile);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Fail to process cee file " + file + ": " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }
        }
    }
}
