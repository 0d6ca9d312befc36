/*
 * Holds back report files per application and later sends them as one merged document, for the
 * applications listed in an XML configuration. CacheData runs one pass in a fixed order: it
 * creates the cache root, loads per-application settings into appconfigs, clears
 * appinreportprogress, flushes cache folders older than their configured day count, and then moves
 * new .cee files from the cee folder into per-application cache folders. A flushed folder's files
 * are merged into one XML document. A random draw against the application's throttle percentage
 * decides whether that document is copied to the cee and send-log folders as a checksum-named .cee
 * file, and the folder is then deleted. Most failures are swallowed, so a failed step just means
 * the pass does less.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using System.Security.AccessControl;

namespace HPSFReport
{
    class ReportCache
    {
        /// <summary>
        /// CeePath is under the per-user roaming profile, while the cache and send-log folders are
        /// under the all-users application data folder.
        /// </summary>
        string CeePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\cee";
        string CacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\Logs\Cache";
        string SendLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hewlett-Calmelix\IXVEVO Support Framework\Logs\Send";
        /// <summary>
        /// Filled by LoadConfigurationFile; every lookup compares AppName case-insensitively, and
        /// entries are only ever appended.
        /// </summary>
        List<Report_Cache.AppReportConfig> appconfigs=new List<Report_Cache.AppReportConfig>();
        /// <summary>
        /// Lower-cased names of applications whose cache folder was flushed in the current pass.
        /// </summary>
        List<string> appinreportprogress=new List<string>();
        public void CacheData()
        {
            try
            {
                CreateCachefolder();
                LoadConfigFile();
                // Must be emptied before ProcessPendingReport refills it, so an application
                // flushed in an earlier pass is not skipped now.
                this.appinreportprogress.Clear();
                // Pending folders are flushed first, so the applications just flushed are already
                // in appinreportprogress. IsFileCacheNeeded then leaves their freshly copied
                // aggregate .cee in the cee folder instead of caching it again.
                ProcessPendingReport();
                // With no configuration, no file could match an application, so the scan is
                // skipped.
                if (appconfigs.Count > 0)
                {
                    ProcessCacheReports();
                }
            }
            catch (Exception)
            {

            }
           
        }
        /// <summary>
        /// Load Configuration file
        /// </summary>
        public void LoadConfigFile()
        {
            try
            {
                string configfile = Program.strProg + @"\Hewlett-Calmelix\IXVEVO Support Framework\Resources\HPSFReportingConfig.xml";
                if (File.Exists(configfile))
                {
                    // GetXdocumentFromFile returns null for unreadable XML, so a broken
                    // configuration leaves appconfigs as it was.
                    XDocument xdoc = GetXdocumentFromFile(configfile);
                   if (xdoc!=null)
                    {
                        LoadConfigurationFile(xdoc);
                        
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Cache report xml if needed
        /// </summary>
        private void ProcessCacheReports()
        {            
            try
            {                
                if (Directory.Exists(CeePath))
                {                    
                    // Every file in the cee folder is examined, whatever its extension.
                    foreach (string file in Directory.GetFiles(CeePath))
                    {
                        // The name returned uses the spelling from the configuration, so the cache
                        // folder is named consistently even when the report's product name differs
                        // in case.
                        string appname = IsFileCacheNeeded(file);
                        if (!string.IsNullOrEmpty(appname))
                        {                          
                            // The per-application folder's creation time later marks the start of
                            // its cache period in ProcessPendingReport.
                            if (!Directory.Exists(CacheFolder+ "\\" + appname))
                            {
                                string folder = CacheFolder + "\\" + appname;
                                Directory.CreateDirectory(folder);
                                // Users get full control on the new folder; the rule does not flow
                                // down to files, so each moved file gets its own grant below.
                                Report_Cache.AppSecurity.AddDirectorySecurity(folder, FileSystemRights.FullControl, AccessControlType.Allow);

                            }
                            string targetfile = CacheFolder + "\\" + appname + "\\" + Path.GetFileName(file);
                            // File.Move throws if a same-named file is already cached; the
                            // exception reaches the outer catch and ends the scan for the
                            // remaining files.
                            File.Move(file, targetfile);
                            
                            #region delete the file in log as well. because log keep all the files
                            try
                            {
                                // Looks for a copy of the same file in the send log so that it is
                                // marked as cached there too.
                                foreach (string logfile in Directory.GetFiles(this.SendLogPath))
                                {
                                    if (Path.GetFileName(targetfile) == Path.GetFileName(logfile))
                                    {
                                        // Drops the last four characters (the extension) and
                                        // appends a suffix, e.g. "123.cee" becomes
                                        // "123_cache.cee".
                                        string targetlogfile = logfile.Substring(0, logfile.Length - 4)+ "_cache" + ".cee";
                                        File.Move(logfile,targetlogfile);
                                        File.Delete(logfile);
                                        Report_Cache.AppSecurity.AddFileSecurity(targetlogfile, FileSystemRights.FullControl, AccessControlType.Allow);
                                    }
                                    
                                }
                            }
                            catch
                            {
                            }
                            Report_Cache.AppSecurity.AddFileSecurity(targetfile, FileSystemRights.FullControl, AccessControlType.Allow);
                            #endregion
                        }
                    }
                }
            }
            catch
            {
            }
           
        }
        /// <summary>
        /// Returns null for a missing file and for any load or parse failure, so callers only need
        /// a null check.
        /// </summary>
        public XDocument GetXdocumentFromFile(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    return XDocument.Load(file);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Load the configuratio file
        /// </summary>
        public bool LoadConfigurationFile(XDocument xdoc)
        {

            try
            {
                if (xdoc != null)
                {
                    // Each HPSFApplication child of the root describes one application.
                    IEnumerable<XElement> configElements = xdoc.Root.Elements("HPSFApplication");
                    List<XElement> configinfos;
                    try
                    {
                        configinfos = new List<XElement>(configElements);

                    }
                    catch
                    {
                        configinfos = new List<XElement>();
                    }

                    foreach (XElement configinfo in configinfos)
                    {
                        Report_Cache.AppReportConfig reportconfig = new Report_Cache.AppReportConfig();
                        XElement applicationname = configinfo.Element("AppName");
                        // A missing AppName, NbDayCache or ThrottlePCT element leaves that field
                        // at its default; a present but empty or non-positive value rejects the
                        // file.
                        if (applicationname != null)
                        {
                            string result = GetStringXelementValue(applicationname);
                            if (!string.IsNullOrEmpty(result))
                            {
                                reportconfig.AppName = result;
                            }
                            else
                            {
                                // Returning false stops at this element, but configs added for
                                // earlier elements stay in appconfigs.
                                return false;
                            }
                        }

                        XElement cacheDays = configinfo.Element("NbDayCache");
                        if (cacheDays != null)
                        {
                            // Text such as "abc" or "0" yields 0, which fails the check below.
                            int result = GetXelementValue(cacheDays);

                            if (result > 0)
                            {
                                reportconfig.CacheDays = result;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        XElement percentage = configinfo.Element("ThrottlePCT");
                        if (percentage != null)
                        {
                            // For example "12.5" is kept as 12.5, while "-1" or text that is not a
                            // number rejects the file.
                            double result = GetDoubleXelementValue(percentage);
                            if (result > 0)
                            {
                                reportconfig.Percentage = result;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        //Add to the config list
                        this.appconfigs.Add(reportconfig);

                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private string GetStringXelementValue(XElement element)
        {
            try
            {
                // The explicit string conversion returns the element's text, including the text of
                // any child elements.
                return (string)element;
            }
            catch
            {
                return string.Empty;
            }
        }
        private int GetXelementValue(XElement element)
        {
            try
            {
                // The int conversion parses with XML number rules; unparsable text falls back to
                // 0, which callers treat as invalid.
                return (int)element;
            }
            catch
            {
                return 0;
            }
        }
        private double GetDoubleXelementValue(XElement element)
        {
            try
            {
                // Unparsable text falls back to 0, which callers treat as invalid.
                return (double)element;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Create cache folder 
        /// </summary>
        private void CreateCachefolder()
        {
            // Runs only when the folder is missing, so the access rule is added once, at creation.
            if (!Directory.Exists(CacheFolder))
            {
                Directory.CreateDirectory(CacheFolder);
                Report_Cache.AppSecurity.AddDirectorySecurity(CacheFolder, FileSystemRights.FullControl, AccessControlType.Allow);
            }
            
        }
        /// <summary>
        /// Check if a file needs to be cached
        /// </summary>
        private string IsFileCacheNeeded(string file)
        {
            try
            {
                XDocument xdoc = GetXdocumentFromFile(file);
                if (xdoc != null)
                {
                    // The root's fourth child element is read as the product node; a report with
                    // fewer than four children throws, and the catch returns empty.
                    XElement product = xdoc.Root.Elements().ElementAt(3);
                    if (product != null)
                    {
                        // The product name is the value of the last XML attribute on the first
                        // "attribute" child; the value "0" means the second child's value is used
                        // instead.
                        string productname = product.Elements("attribute").ElementAt(0).LastAttribute.Value;
                        if (productname == "0")
                        {
                            productname = product.Elements("attribute").ElementAt(1).LastAttribute.Value;
                        }
                        foreach (Report_Cache.AppReportConfig config in appconfigs)
                        {
                            // Case-insensitive match, skipping any application that was flushed
                            // earlier in this pass.
                            if (config.AppName.ToLower() == productname.ToLower()&&(!this.appinreportprogress.Contains(productname.ToLower())))
                            {
                                return config.AppName;
                            }
                            
                        }
                        return string.Empty;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Process pending report from disk and send out those ones over the maximun cache limit
        /// </summary>
        private void ProcessPendingReport()
        {          
            try
            {
                if (Directory.Exists(CacheFolder))
                {
                    // Current local time, the end point for measuring each cache folder's age.
                    DateTime current = Report_Cache.Utilities.getLocalizedDate();
                    foreach (string folder in Directory.GetDirectories(CacheFolder))
                    {
                        foreach (Report_Cache.AppReportConfig config in appconfigs)
                        {
                            string appname = new DirectoryInfo(folder).Name;
                            if (appname.ToLower() == config.AppName.ToLower())
                            {
                                // The folder is created when its first file is cached and is
                                // deleted after a flush, so its creation time is the age of the
                                // oldest waiting report.
                                DateTime createtime = Report_Cache.Utilities.ConvertToEnUSDatetime(Directory.GetCreationTime(folder));

                                TimeSpan span = current.Subtract(createtime);
                                // TimeSpan.Days counts whole days only. With CacheDays 7, a folder
                                // aged 7 days 23 hours gives 7 and keeps waiting, while 8 days
                                // gives 8 and is flushed.
                                if (span.Days > config.CacheDays)
                                {
                                    // Recorded before aggregation so that ProcessCacheReports
                                    // leaves the resulting aggregate in the cee folder.
                                    this.appinreportprogress.Add(config.AppName.ToLower());
                                    AggregateReports(folder);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        private void AggregateReports(string folder)
        {
            // count serves both as a first-file flag and as the sequence number written into each
            // merged product node.
            int count =0;
            XDocument xdoc=new XDocument();
            bool xflag = false;
            foreach (string file in Directory.GetFiles(folder))
            {
                
                if (count == 0)
                {
                    // The first file's whole document becomes the base that later product nodes
                    // are appended to.
                    xdoc = GetXdocumentFromFile(file);//first file go the xdoc.
                    xflag = true;
                    // Jumping to 3, plus the increment below, gives the second file sequence 4,
                    // the third 5, and so on.
                    count = 3;
                }
                else if (count < 95)
                {
                    XDocument xtwo = GetXdocumentFromFile(file);
                    // The fourth child of each later file's root is taken, its last attribute is
                    // overwritten with the sequence number, and it is appended to the base root.
                    XElement product = xtwo.Root.Elements().ElementAt(3);
                    product.LastAttribute.Value = (count).ToString();
                    if (xdoc != null)
                        xdoc.Root.Add(product);
                }
                count++;

            }
            // xflag stays false only for an empty folder, which is kept.
            if (xflag)
            {
                // If the first file failed to load, nothing is saved and the folder is kept for a
                // later pass.
                if (xdoc != null)
                {
                    string appname = new DirectoryInfo(folder).Name;
                    // Saved inside the folder being flushed, so the final delete also removes it.
                    string file = folder + "\\" + appname + ".xml";
                    Report_Cache.CRC32Util util = new Report_Cache.CRC32Util();
                    xdoc.Save(file);
                    Report_Cache.AppSecurity.AddFileSecurity(file, FileSystemRights.FullControl, AccessControlType.Allow);
                    byte[] bytes = File.ReadAllBytes(file);
                    // The CRC of the saved bytes names the output files, so identical content
                    // always gets the same name.
                    Int64 crc = util.getCRC32(bytes);
                    if (SendReport(appname))
                    {
                        string targetfile = CeePath + "\\" + crc +".cee";
                        // File.Copy throws if that name already exists; the exception is not
                        // caught here, so the folder stays and ProcessPendingReport's catch ends
                        // the remaining folders for this pass.
                        File.Copy(file, targetfile);//myown cee folder
                        Report_Cache.AppSecurity.AddFileSecurity(targetfile, FileSystemRights.FullControl, AccessControlType.Allow);

                        try //additionl send to log folder
                        {
                            // A failed copy to the send log is ignored once the cee copy has
                            // succeeded.
                            string targetlogfile = SendLogPath + "\\" + crc + ".cee";
                            File.Copy(file, targetlogfile); //send  file to log folder
                            Report_Cache.AppSecurity.AddFileSecurity(targetlogfile, FileSystemRights.FullControl, AccessControlType.Allow);
                        }
                        catch
                        {
                        }

                    }
                    // Reached whether or not the draw allowed sending, so a losing draw removes
                    // the folder's reports without sending them.
                    Directory.Delete(folder, true);
                    
                }
            }
           
        }

        /// <summary>
        /// Calculate Percentage of sending repot and return
        /// </summary>
        private bool SendReport(string appname)
        {
            try
            {
                // An application with no config keeps 0 and is never sent.
                double percentage = 0.0;
                foreach (Report_Cache.AppReportConfig config in appconfigs)
                {
                    if (config.AppName.ToLower() == appname.ToLower())
                    {
                        // If several configs share the name, the last one wins.
                        percentage = config.Percentage;
                    }
                }
                if (percentage == 0.0)
                {
                    return false;
                }
                else
                {
                    Random r = new Random();
                    // Next(0, 100) yields 0 to 99. With a percentage of 25, values 0 through 25
                    // pass, i.e. 26 of 100. Any percentage of 99 or more always passes.
                    double end = r.Next(0, 100);
                    if (end <= percentage)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

    }
}
