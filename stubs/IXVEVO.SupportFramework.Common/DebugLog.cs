// Stand-in for the maker's common library: its debug log (DebugLog).
// Writes each message as a line to <name>.log in Path.GetTempPath(), so that a run can be read afterwards.
using System;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class DebugLog
    {
        public enum IndentType { None }

        private static readonly object sync = new object();
        private static string logFile;

        /// <summary>
        /// Starts the log of the named program; overwrite starts it afresh, else lines are added to it.
        /// </summary>
        public static void Init(string name, bool overwrite)
        {
            lock (sync)
            {
                logFile = Path.Combine(Path.GetTempPath(), name + ".log");
                if (overwrite)
                    File.WriteAllText(logFile, "");
            }
        }

        public static bool IsDebug
        {
            get { return logFile != null; }
        }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            lock (sync)
            {
                try
                {
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Lines are written as they come, so nothing is held back; close ends the log until the next Init.
        /// </summary>
        public static void Flush(bool close)
        {
            lock (sync)
            {
                if (close)
                    logFile = null;
            }
        }
    }
}
