// Stand-in for the maker's programs that HPSFReport launches, HPCF.exe (the customer-feedback survey)
// and hpcee.exe (Ceement): appends its own file name and its arguments, as one line, to launched.log
// in its own folder, and does nothing else.
using System.IO;
using System.Reflection;

namespace Launched
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Started by a Windows path (MONO_IOMAP), mono gives the current folder + "/" + that path, where "\" is the root
            string self = Assembly.GetEntryAssembly().Location;
            int rooted = self.IndexOf("/\\");
            self = (rooted >= 0 ? self.Substring(rooted + 1) : self).Replace('\\', '/');
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "launched.log"), Path.GetFileName(self) + " " + string.Join(" ", args) + "\n");
        }
    }
}
