/*
 * Gives each test a disposable machine for the built HPSFReport.exe run under mono. A temp Root
 * holds its registry, home, config, program and temp folders, and a loopback ReportServer reached
 * through http_proxy records each requested URL. Run and Start pass the sandbox's Environment to
 * the child process, SetValue writes registry values into Mono's per-key values.xml files, and the
 * static helpers write cee files. Folders at fixed paths under /usr/share and /MellaDor are shared
 * by every sandbox, so both the constructor and Dispose clear them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The jobs share the fixed folders under /usr/share (CommonApplicationData under Mono): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HPSFReport.Tests
{
    /// <summary>
    /// A loopback report server, reached through http_proxy: records each request's URL and answers 404.
    /// </summary>
    public sealed class ReportServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back through LocalEndpoint for Proxy.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Locked on itself, because Serve adds from a background thread while tests read Requests.
        /// </summary>
        private readonly List<string> requests = new List<string>();

        public ReportServer()
        {
            listener.Start();
            // A background thread, so it does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Proxy => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public string[] Requests
        {
            // Returns a copy, so callers can enumerate it while the server keeps adding.
            get { lock (requests) return requests.ToArray(); }
        }

        /// <summary>An address where nothing listens: the server unreachable.</summary>
        public static string Nowhere()
        {
            // Binds a free port and releases it at once, so connections to it are refused
            // afterwards.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return "http://127.0.0.1:" + port;
        }

        private void Serve()
        {
            // Handles one connection at a time until Stop makes accept throw.
            while (true)
            {
                // A disposed listener or a socket error ends the thread, while an IOException
                // drops only that client.
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Through a proxy the request line holds the absolute URL, so its second
                        // space-separated part is what tests compare.
                        string line = reader.ReadLine();
                        // Reads and discards headers up to the empty line; any body is left
                        // unread.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        lock (requests) requests.Add(line.Split(' ')[1]);
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                catch (IOException) { }
            }
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// One user's machine for the built HPSFReport.exe: its own registry, folders and report server.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// CommonApplicationData is /usr/share under Mono, so these paths lie outside Root and are
        /// cleared by Clean.
        /// </summary>
        public const string Share = "/usr/share/Hewlett-Calmelix/IXVEVO Support Framework";
        public const string TaskFile = "/usr/share/Tasks/IXVEVO Support Solutions Framework Report.xml";
        public static readonly string Offline = Share + "/Data/Offline";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A new GUID per sandbox keeps the roots apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "hpsfreport-" + Guid.NewGuid().ToString("N"));
        public readonly ReportServer Server = new ReportServer();
        /// <summary>
        /// Read each time Environment is built, so changing it affects only later runs.
        /// </summary>
        public string Proxy;
        /// <summary>
        /// Set by InProcess so that Dispose also deletes this process's registry trees.
        /// </summary>
        private bool inProcess;

        public Sandbox()
        {
            Proxy = Server.Proxy;
            // Clean runs first so leftovers of an earlier test cannot leak in.
            Clean();
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        }

        public string Config => Path.Combine(Root, "config");
        public string ProgramFiles => Path.Combine(Root, "programs");
        public string CeeDir => Path.Combine(Config, "Hewlett-Calmelix/IXVEVO Support Framework/cee");

        /// <summary>
        /// Built afresh on each read. MONO_IOMAP=all lets Windows-style paths resolve with
        /// backslashes and any case. MONO_REGISTRY_PATH and HOME place the machine and user
        /// registry under Root, where SetValue writes.
        /// </summary>
        public Dictionary<string, string> Environment => new Dictionary<string, string>
        {
            ["MONO_IOMAP"] = "all",
            ["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry"),
            ["HOME"] = Path.Combine(Root, "home"),
            ["XDG_CONFIG_HOME"] = Config,
            ["programfiles"] = ProgramFiles,
            ["TMPDIR"] = Path.Combine(Root, "tmp"),
            ["http_proxy"] = Proxy,
        };

        /// <summary>
        /// Points this test process's own registry (once, before its first use) and web proxy at the sandbox, for calls made in process.
        /// </summary>
        public Sandbox InProcess()
        {
            // The registry path is fixed and shared by every in-process test, so isolation comes
            // from Dispose deleting the HARDWARE and Software trees.
            if (System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "hpsfreport-registry"));
            // Replaces the process-wide default proxy, so in-process reports reach this sandbox's
            // server.
            WebRequest.DefaultWebProxy = new WebProxy(Proxy);
            inProcess = true;
            return this;
        }

        /// <summary>Starts HPSFReport.exe with mono as the support assistant does, and waits for it.</summary>
        public void Run(params string[] args)
        {
            // Arguments are joined unquoted, so an empty argument adds only a trailing space.
            Start("mono", "\"" + Path.Combine(Bin, "HPSFReport.exe") + "\" " + string.Join(" ", args));
        }

        public void Start(string program, string arguments, Dictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            // A given dictionary replaces Environment; variables it does not name are inherited
            // from this process.
            foreach (var pair in environment ?? Environment)
                info.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process process = Process.Start(info))
            {
                // Waits two minutes at most, and a non-zero exit code also fails the test.
                Assert.True(process.WaitForExit(120000), program + " " + arguments + " did not end");
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Writes a registry value where Mono keeps it for this sandbox (HKLM or HKCU).</summary>
        public void SetValue(bool machine, string key, string name, string value)
        {
            // Keys are lowercased with / separators, the way Mono lays them out on disk.
            string hive = machine ? Path.Combine(Root, "registry", "LocalMachine") : Path.Combine(Root, "home", ".mono", "registry", "CurrentUser");
            string dir = Path.Combine(hive, key.ToLowerInvariant().Replace('\\', '/'));
            string file = Path.Combine(dir, "values.xml");
            Directory.CreateDirectory(dir);
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Drops any value of the same name, so a repeat call replaces it, as the svcVersion
            // reset in each rule case does.
            values.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            File.WriteAllText(file, values.ToString());
        }

        public static string WriteFile(string folder, string name, string text)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A cee file as the support assistant writes it (shared/HOST.md), holding the given Application elements.</summary>
        public static string Cee(params string[] applications) =>
            "<cee>\n  <element name=\"Header\" id=\"0\" />\n  <element name=\"System\" id=\"1\" />\n  <element name=\"Session\" id=\"2\" />\n"
            + string.Concat(applications) + "</cee>\n";

        /// <summary>
        /// Every Application gets id 3, and first adds an attribute a before a0. Values go in raw,
        /// so they must need no XML escaping.
        /// </summary>
        public static string App(string name, string version = "8.1.52.1", string launchPoint = "1", string first = null) =>
            "  <element name=\"Application\" id=\"3\">\n"
            + (first == null ? "" : "    <attribute name=\"a\" value=\"" + first + "\" />\n")
            + "    <attribute name=\"a0\" value=\"" + name + "\" />\n    <attribute name=\"a1\" value=\"" + version + "\" />\n"
            + "    <attribute name=\"a3\" value=\"" + launchPoint + "\" />\n  </element>\n";

        private static void Clean()
        {
            // These trees sit at fixed paths shared by every sandbox, including /MellaDor at the
            // root, where the launched programs' logs go.
            foreach (string dir in new[] { "/usr/share/Hewlett-Calmelix", "/usr/share/MellaDor", "/MellaDor" })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            File.Delete(TaskFile);
            // /usr/share/Tasks is removed only when empty, so other entries there are kept.
            if (Directory.Exists("/usr/share/Tasks") && !Directory.EnumerateFileSystemEntries("/usr/share/Tasks").Any())
                Directory.Delete("/usr/share/Tasks");
        }

        public void Dispose()
        {
            // Stops the server, clears the shared folders, then the in-process registry trees if
            // InProcess was used, and last the Root.
            Server.Dispose();
            Clean();
            if (inProcess)
                foreach (string key in new[] { "HARDWARE", "Software" })
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.Delete(Root, true);
        }
    }
}
