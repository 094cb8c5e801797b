using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Base
{
    public static class DebugBits
    {
        /// <summary>
        /// Without -logtoconsole or -colorconsole the log goes to a file in the app's data folder.
        /// </summary>
        public static void Init()
        {
            Eldelin.Debug.OpenLog();
        }
    }
}

namespace Eldelin
{
    public static class Debug
    {
        /// <summary>
        /// Read once, when the class is first used; either flag sends every line to standard output
        /// instead of a file.
        /// </summary>
        public static readonly bool IsLogToConsole = Environment.GetCommandLineArgs().Contains("-logtoconsole");
        public static readonly bool IsColorConsole = Environment.GetCommandLineArgs().Contains("-colorconsole");
        /// <summary>
        /// The assembly's informational version must parse as a Version, e.g. "1.2.3-beta"; if it
        /// doesn't, the type initializer fails and every use of Debug throws.
        /// </summary>
        public static readonly Version Version = new Version(typeof(Debug).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);

        private static TextWriter _log;

        public static string Product { get; set; }

        [Obsolete("call DebugBits.Init and set Debug.Product")]
        public static void Init(string product)
        {
            // Product is set before OpenLog because the file name is taken once, when the file is
            // opened.
            Product = product;
            OpenLog();
        }

        internal static void OpenLog()
        {
            if (IsLogToConsole || IsColorConsole)
                return;
            var folder = Path.Combine(Base.Utils.DataFolder, "Logs");
            Directory.CreateDirectory(folder);
            // Appends across runs, and AutoFlush puts each line on disk as it is written. Without
            // Product the file is named after AppName.
            _log = new StreamWriter(Path.Combine(folder, (Product ?? Base.Utils.AppName) + "_log.txt"), true) { AutoFlush = true };
        }

        public static void WriteInfo(string msg)
        {
            Write("Info", msg);
        }

        public static void WriteWarning(string msg)
        {
            Write("Warn", msg);
        }

        internal static void Write(string level, string msg)
        {
            // The time is taken before the lock, so lines from racing threads may land slightly
            // out of time order.
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + ": " + msg;
            // One lock covers the file and the console, so a line's colour is reset before another
            // line prints.
            lock (typeof(Debug))
            {
                if (_log != null)
                {
                    _log.WriteLine(line);
                    return;
                }
                if (IsColorConsole)
                    Console.ForegroundColor = level == "Error" ? ConsoleColor.Red : level == "Warn" ? ConsoleColor.Yellow : ConsoleColor.Gray;
                Console.WriteLine(line);
                if (IsColorConsole)
                    Console.ResetColor();
            }
        }
    }

    public static class Log
    {
        public static void WriteError(string msg)
        {
            Debug.Write("Error", msg);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Debug.Write("Warn", string.Format(format, args));
        }

        public static void WriteTrace(string msg)
        {
            Debug.Write("Trace", msg);
        }

        public static void WriteException(string where, Exception e)
        {
            Debug.Write("Error", where + ": " + e);
        }
    }

    /// <summary>
    /// A build's version, written "1.2.3-branch"; without a branch it is stable.
    /// </summary>
    public class Version
    {
        public long MachineValue { get; }
        public string Branch { get; }
        public string DisplayValue { get; }

        public Version(string text)
        {
            var parts = text.Trim().Split('-');
            var v = new System.Version(parts[0]);
            // "1.2.3" gives 1002003; "1.2" has Build -1 and gives 1002000. The revision is
            // ignored, and a Minor or Build of 1000 or more spills into the next field and breaks
            // the ordering.
            MachineValue = v.Major * 1000000L + v.Minor * 1000L + Math.Max(v.Build, 0);
            // Only the text between the first and second dash counts: "1.2.3-beta-2" gives "beta".
            Branch = parts.Length > 1 ? parts[1] : "stable";
            DisplayValue = parts[0];
        }
    }

    /// <summary>
    /// One persistent named setting, a file in the app's data folder.
    /// </summary>
    public class EldelinSettings
    {
        private readonly string _path;

        public EldelinSettings(string name)
        {
            _path = Path.Combine(Base.Utils.DataFolder, name);
        }

        public bool Exists => File.Exists(_path);

        public string String
        {
            // Throws when the file is missing; check Exists first.
            get { return File.ReadAllText(_path); }
            set
            {
                // The data folder may not exist before the first setting is written.
                Directory.CreateDirectory(Base.Utils.DataFolder);
                File.WriteAllText(_path, value);
            }
        }
    }
}
