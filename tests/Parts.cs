using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eldelin.Tests
{
    /// <summary>
    /// Starts the parts' builds as a user would, with a data folder, discovery ports and an update
    /// server of the test's own, and ends whatever they left running.
    /// </summary>
    public sealed class Parts : IDisposable
    {
        public const int SoodPort = 9113;
        public const int AnnouncePort = 9114;

        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Data = Temp();
        public readonly string Server = Temp();
        public readonly Dictionary<string, string> Env;
        private readonly List<string> _copies = new List<string>();
        private readonly List<Process> _started = new List<Process>();

        public Parts()
        {
            // Each Parts has its own Data and Server folders, so settings and published builds
            // never carry over between tests.
            Env = new Dictionary<string, string>
            {
                { "XDG_CONFIG_HOME", Data },
                { "ELDELIN_SOOD_PORT", SoodPort.ToString() },
                { "ELDELIN_SOOD_ANNOUNCE", "127.0.0.1:" + AnnouncePort },
                { "ELDELIN_UPDATE_URL", new Uri(Server).AbsoluteUri },
            };
        }

        private static string FindRoot(string dir)
        {
            // Walks up from the test binaries to the folder holding Eldelin.slnx; TrimEnd makes
            // GetDirectoryName go up a level for a path ending in '/'.
            return File.Exists(Path.Combine(dir, "Eldelin.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eldelin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The folder of a part's build.
        /// </summary>
        public static string Build(string part)
        {
            return Path.Combine(Root, part, "bin", "Debug", "net48");
        }

        /// <summary>
        /// A copy of a part's build, for a test to change and to start.
        /// </summary>
        public string Copy(string part)
        {
            var to = Temp();
            // Only files at the top of the build folder are copied, not subfolders.
            foreach (var f in Directory.GetFiles(Build(part)))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            _copies.Add(to);
            return to;
        }

        /// <summary>
        /// The update server holds build version, its package holding one file, updated.txt.
        /// </summary>
        public void Publish(string version)
        {
            File.WriteAllText(Path.Combine(Server, "stable"), version);
            // ZipArchiveMode.Create will not open an existing file, so an earlier package is
            // removed first; File.Delete does nothing when there is none.
            File.Delete(Path.Combine(Server, "stable.zip"));
            using (var zip = ZipFile.Open(Path.Combine(Server, "stable.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("updated.txt").Open()))
                w.Write(version);
        }

        public Program Start(string exe, string args = "-logtoconsole")
        {
            // Builds run under mono; the path is quoted so a space in it stays one argument. The
            // default args put the log on the console for WaitFor to read.
            var si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            si.UseShellExecute = false;
            si.RedirectStandardInput = si.RedirectStandardOutput = true;
            foreach (var e in Env)
                si.EnvironmentVariables[e.Key] = e.Value;
            var p = Process.Start(si);
            _started.Add(p);
            return new Program(p);
        }

        /// <summary>
        /// The processes whose command line holds text.
        /// </summary>
        public static int[] Pids(string text)
        {
            // Each numeric folder in /proc is a process. Contains matches any part of the command
            // line, so a folder path matches every process started from that folder; IOException
            // covers a process that ends between listing and reading.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Where(d =>
            {
                try { return File.ReadAllText("/proc/" + d + "/cmdline").Contains(text); }
                catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();
        }

        public static void Kill(string text)
        {
            foreach (var pid in Pids(text))
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }

        public static void Until(Func<bool> done, string what, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // Fails only once the deadline has passed, checking every 100 ms until then.
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Processes started by the launcher are not in _started, so anything whose command
            // line names a copy is ended too, before the folders are deleted.
            foreach (var p in _started)
                try { p.Kill(); } catch (Exception) { }
            foreach (var dir in _copies)
                Kill(dir);
            foreach (var dir in _copies.Concat(new[] { Data, Server }).Where(Directory.Exists))
                Directory.Delete(dir, true);
        }
    }

    public sealed class Program
    {
        public readonly Process Process;
        private readonly List<string> _lines = new List<string>();

        public Program(Process process)
        {
            Process = process;
            // The handler runs on another thread, hence the lock; a null line marks the end of the
            // output.
            Process.OutputDataReceived += (s, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public void Clear()
        {
            lock (_lines)
                _lines.Clear();
        }

        public int Count(string text)
        {
            // Escaped, so text is matched literally; counts every match in all output since the
            // last Clear.
            return Regex.Matches(Output, Regex.Escape(text)).Count;
        }

        public void WaitFor(string text, int times = 1)
        {
            Parts.Until(() => Count(text) >= times, "\"" + text + "\" in:\n" + Output);
        }

        public void Type(string line)
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
        }

        public int Exit(int seconds = 30)
        {
            // Fails if the process is still running after the given seconds; the exit code is read
            // only after it has ended.
            Assert.True(Process.WaitForExit(seconds * 1000), "still running:\n" + Output);
            return Process.ExitCode;
        }
    }

    /// <summary>
    /// A client of the helper's JSON requests, and of its discovery.
    /// </summary>
    public sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        private readonly StreamReader _in;
        private readonly StreamWriter _out;
        private int _id;

        public Client(int port)
        {
            // Retries for up to 30 s until the helper's port accepts a connection.
            Parts.Until(() =>
            {
                try { _tcp.Connect(IPAddress.Loopback, port); return true; }
                catch (SocketException) { return false; }
            }, "the helper's port");
            // A read with no reply fails after 30 s instead of hanging the test.
            _tcp.ReceiveTimeout = 30000;
            _in = new StreamReader(_tcp.GetStream());
            _out = new StreamWriter(_tcp.GetStream()) { AutoFlush = true };
        }

        /// <summary>
        /// Sends a request and gives its request_id.
        /// </summary>
        public int Send(object request)
        {
            var r = JObject.FromObject(request);
            // Ids start at 1 and rise by one for each request on this client.
            r["request_id"] = ++_id;
            _out.WriteLine(r.ToString(Newtonsoft.Json.Formatting.None));
            return _id;
        }

        public JObject Read()
        {
            return JObject.Parse(_in.ReadLine());
        }

        /// <summary>
        /// The body of the request's final reply; other replies are passed over.
        /// </summary>
        public JToken Request(object request)
        {
            return Reply(Send(request));
        }

        public JToken Reply(int id)
        {
            JObject r;
            // Skips replies to other requests and replies that are not final, such as Changed
            // messages of a subscription.
            while ((int)(r = Read())["request_id"] != id || !(bool)r["final"]) { }
            return r["body"];
        }

        /// <summary>
        /// The next Changed that says what match looks for.
        /// </summary>
        public JToken Changed(Func<JToken, bool> match)
        {
            JObject r;
            while ((string)(r = Read())["body"]["status"] != "Changed" || !match(r["body"]["updates"])) { }
            return r["body"]["updates"];
        }

        public static Dictionary<string, string> Discover(string service_id)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 2000;
                // A query is a "Q" line then key=value lines; Parse skips the first line of the
                // reply the same way and splits each line at its first '='.
                var q = Encoding.UTF8.GetBytes("Q\nservice_id=" + service_id);
                udp.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, Parts.SoodPort));
                // A receive that times out after 2 s throws SocketException, which gives null.
                try { return Parse(udp); }
                catch (SocketException) { return null; }
            }
        }

        public static Dictionary<string, string> Parse(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(udp.Receive(ref from)).Split('\n').Skip(1)
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        public void Dispose()
        {
            _tcp.Dispose();
        }
    }
}
