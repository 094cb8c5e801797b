using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Base
{
    public static class Utils
    {
        private static string _foldername;
        private static readonly List<FileStream> _locks = new List<FileStream>();

        public static string AppName { get; private set; } = (Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly).GetName().Name;

        /// <summary>
        /// "-NAME" when the program was started with -app=NAME, else empty; it keeps copies of the
        /// app that run side by side apart.
        /// </summary>
        public static readonly string AppNameModifier = Environment.GetCommandLineArgs()
            .Where(a => a.StartsWith("-app=")).Select(a => "-" + a.Substring(5)).FirstOrDefault() ?? "";

        public static string ApplicationStartupPath => AppDomain.CurrentDomain.BaseDirectory;
        public static string MachineName => Environment.MachineName;
        public static string OSVersion => Environment.OSVersion.Platform == PlatformID.Win32NT ? Eldelin.WinVersion.OSVersion : Environment.OSVersion.ToString();
        public static bool IsDevEnvironment => Eldelin.Debug.Version.Branch == "dev";

        /// <summary>
        /// The app's data folder, under the user's application data (XDG_CONFIG_HOME here).
        /// </summary>
        internal static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), (_foldername ?? AppName) + AppNameModifier);

        /// <summary>
        /// Names the app, and the folder its data goes in.
        /// </summary>
        public static void SetApplicationName(string name, string foldername)
        {
            AppName = name;
            _foldername = foldername;
        }

        internal static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        public static void Exit(int code)
        {
            Environment.Exit(code);
        }

        /// <summary>
        /// False when the lock file can't be made; created is false while another process holds it.
        /// The lock is held until this process ends.
        /// </summary>
        public static bool GetLockFile(string path, out bool created)
        {
            created = false;
            FileStream fs;
            try
            {
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                fs.Lock(0, 1);
            }
            catch (IOException)
            {
                fs.Dispose();
                return true;
            }
            _locks.Add(fs);
            created = true;
            return true;
        }

        /// <summary>
        /// The path of name in the app's resource folder; with mustExist, null when nothing is there.
        /// </summary>
        public static string PathForResource(string name, bool mustExist)
        {
            var path = Path.Combine(ApplicationStartupPath, name);
            if (mustExist && !File.Exists(path) && !Directory.Exists(path))
                return null;
            return path;
        }

        public static T Parse<T>(this string s)
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(s);
        }
    }

    public static class Unix
    {
        [DllImport("libc")]
        public static extern uint getuid();
    }

    public static class MachineId
    {
        /// <summary>
        /// Hashed from the machine's name, so the same at every start.
        /// </summary>
        public static Guid GetMachineId()
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Utils.MachineName)));
        }
    }

    public static class Restart
    {
        /// <summary>
        /// Where the helper stages an update, in the resources it shares with the launcher.
        /// </summary>
        internal const string UpdateResource = "LantaLia.app/update";

        /// <summary>
        /// A shell waits for this process to go, lays the staged update over the app's folder,
        /// removes it and starts the app again with its arguments.
        /// </summary>
        public static void RestartAppAfterShutdown()
        {
            const string script = "while kill -0 $1 2>/dev/null; do sleep 0.2; done; cp -R \"$2\"/. \"$3\" && rm -rf \"$2\"; shift 3; exec \"$@\"";
            var args = new[] { "-c", script, "sh", Process.GetCurrentProcess().Id.ToString(), Utils.PathForResource(UpdateResource, false),
                Utils.ApplicationStartupPath, Process.GetCurrentProcess().MainModule.FileName }.Concat(Environment.GetCommandLineArgs());
            var si = new ProcessStartInfo("/bin/sh", string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            si.UseShellExecute = false;
            Process.Start(si);
        }
    }
}
