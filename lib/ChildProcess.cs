using System;
using System.Diagnostics;

namespace Base
{
    /// <summary>
    /// A subset of ProcessStartInfo. EnableProcessReaper registers the child with
    /// ChildProcess.ProcessReaper.
    /// </summary>
    public class ChildProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public bool UseShellExecute { get; set; }
        public bool CreateNoWindow { get; set; }
        public bool EnableProcessReaper { get; set; }
    }

    public class ChildProcess : IDisposable
    {
        public static StandaloneProcessReaper ProcessReaper { get; set; }

        public ChildProcessStartInfo StartInfo { get; } = new ChildProcessStartInfo();
        private Process _process;

        public void Start()
        {
            var si = new ProcessStartInfo(StartInfo.FileName, StartInfo.Arguments);
            si.UseShellExecute = StartInfo.UseShellExecute;
            si.CreateNoWindow = StartInfo.CreateNoWindow;
            _process = Process.Start(si);
            // The child is tracked only when the flag is set and a reaper exists.
            if (StartInfo.EnableProcessReaper && ProcessReaper != null)
                ProcessReaper.Watch(_process.Id);
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        public void Kill()
        {
            _process.Kill();
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }

    /// <summary>
    /// A shell of its own, handed the id of every watched child through a pipe. When this process
    /// goes, even by SIGKILL, the pipe closes and the shell ends those children.
    /// </summary>
    public class StandaloneProcessReaper
    {
        private Process _reaper;

        public void Watch(int pid)
        {
            lock (this)
            {
                // The shell starts lazily on the first watched pid. The lock keeps its start and
                // the writes from interleaving.
                if (_reaper == null)
                {
                    // Each stdin line appends a pid. At end of input all are killed, and errors
                    // for pids already gone are discarded.
                    var si = new ProcessStartInfo("/bin/sh", "-c \"p=; while read c; do p=\\\"$p $c\\\"; done; kill $p 2>/dev/null\"");
                    si.UseShellExecute = false;
                    si.RedirectStandardInput = true;
                    _reaper = Process.Start(si);
                }
                // One pid per line, flushed at once, since the shell reads line by line.
                _reaper.StandardInput.WriteLine(pid);
                _reaper.StandardInput.Flush();
            }
        }
    }
}
