// Stand-in for the maker's common library: TaskScheduleManager, its front to the Windows task scheduler.
// A task is one XML file, named after the task, in a Tasks folder under CommonApplicationData.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public enum TaskTriggerType { Daily }

    public class TaskScheduleManager
    {
        private static readonly string TaskFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tasks");

        private static string TaskFile(string name)
        {
            return Path.Combine(TaskFolder, name + ".xml");
        }

        /// <summary>
        /// Writes the task, or replaces the one of that name.
        /// </summary>
        public void createTask(bool enabled, string name, string description, string startTime, short daysOfWeek, TaskTriggerType trigger, string command, string arguments)
        {
            Directory.CreateDirectory(TaskFolder);
            new XElement("Task",
                new XAttribute("name", name),
                new XElement("Enabled", enabled),
                new XElement("Description", description),
                new XElement("StartTime", startTime),
                new XElement("Trigger", new XAttribute("type", trigger), new XAttribute("daysOfWeek", daysOfWeek)),
                new XElement("Command", command),
                new XElement("Arguments", arguments)).Save(TaskFile(name));
        }

        public bool DoesHPSATaskExist(string name)
        {
            return File.Exists(TaskFile(name));
        }

        public string GetXmlText(string name)
        {
            return DoesHPSATaskExist(name) ? File.ReadAllText(TaskFile(name)) : "";
        }

        public DateTime getLocalizedDate()
        {
            return DateTime.Today;
        }

        public string getLocalizedDateString(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Days of the week as the scheduler counts them, Sunday = 1 to Saturday = 64: all seven.
        /// </summary>
        public short getReportBitmask()
        {
            return 0x7F;
        }
    }
}
