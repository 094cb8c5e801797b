using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

using Base;

namespace Eldelin
{
    /// <summary>
    /// The update server, named by the URL in ELDELIN_UPDATE_URL, holds for each branch a file of
    /// that name with the newest build's version, and the build's package, a zip, as BRANCH.zip.
    /// The package is staged, unpacked, where the launcher looks for an update; the launcher lays
    /// it over the app when it relaunches.
    /// </summary>
    public class Updates
    {
        private const int FIRST_CHECK_MS = 5000;
        /// <summary>
        /// First check 5 s after StartWatching, then one an hour.
        /// </summary>
        private const int CHECK_PERIOD_MS = 3600000;

        public enum UpdateMode
        {
            AutoCompatible,
            Manual,
            Off,
        }

        public enum UpdateStatus
        {
            Idle,
            Checking,
            UpToDate,
            UpdateAvailable,
            Downloading,
            Ready,
            Failed,
        }

        public static readonly Updates Instance = new Updates();

        /// <summary>
        /// Checks and installs are posted here, so Changed is raised on this worker's thread, not
        /// the caller's; listeners must move to their own thread.
        /// </summary>
        private readonly SynchronizationContextThread _worker = new SynchronizationContextThread("Updates");
        private readonly string _url = Utils.Setting("ELDELIN_UPDATE_URL", "");
        private Action _relaunch;
        private Timer _timer;

        public bool IsSupported { get; set; }
        public string DeviceId { get; set; }
        public UpdateMode Mode { get; set; }
        public UpdateStatus Status { get; private set; }
        public double Progress { get; private set; }
        public Version AvailableVersion { get; private set; }

        public event Action<Updates> Changed;

        private Updates()
        {
            _worker.Start();
        }

        public void SetRelaunch(Action relaunch)
        {
            _relaunch = relaunch;
        }

        /// <summary>
        /// Soon after the start and then hourly, AutoCompatible checks and stages a newer build of
        /// this branch, Manual only checks, and Off does neither.
        /// </summary>
        public void StartWatching()
        {
            // Kept in a field, as an unreferenced Timer may be collected and stop firing. Mode is
            // read at each tick, so a change applies from the next check.
            _timer = new Timer(_ => _worker.Post(() =>
            {
                if (Mode == UpdateMode.AutoCompatible)
                    CheckAndInstall();
                else if (Mode == UpdateMode.Manual)
                    Check();
            }), null, FIRST_CHECK_MS, CHECK_PERIOD_MS);
        }

        public void CheckForUpdates()
        {
            _worker.Post(Check);
        }

        public void DownloadAndInstall()
        {
            _worker.Post(CheckAndInstall);
        }

        public void DownloadAndInstallAndRelaunch()
        {
            _worker.Post(() =>
            {
                CheckAndInstall();
                // Relaunches only when the package is staged; SetRelaunch must have been called
                // first.
                if (Status == UpdateStatus.Ready)
                    _relaunch();
            });
        }

        /// <summary>
        /// Runs after the work now on the calling thread, so that a reply being sent goes first.
        /// </summary>
        public void Relaunch()
        {
            CallingThread.Current.Post(_relaunch);
        }

        private void CheckAndInstall()
        {
            Check();
            // Check leaves AvailableVersion null on failure or when nothing newer exists, so
            // nothing is downloaded then.
            if (AvailableVersion != null)
                Install();
        }

        private void Check()
        {
            SetStatus(UpdateStatus.Checking);
            try
            {
                using (var web = new WebClient())
                {
                    // The server's file holds e.g. "1.2.4-beta"; surrounding whitespace is trimmed
                    // and its branch is not compared.
                    var newest = new Version(web.DownloadString(ServerUri(Debug.Version.Branch)));
                    // Only a strictly higher MachineValue counts, so a server version equal to or
                    // older than the running one is never installed.
                    AvailableVersion = newest.MachineValue > Debug.Version.MachineValue ? newest : null;
                }
                SetStatus(AvailableVersion != null ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate);
            }
            catch (Exception e)
            {
                Log.WriteError("[updates] check failed: " + e.Message);
                AvailableVersion = null;
                SetStatus(UpdateStatus.Failed);
            }
        }

        private void Install()
        {
            var staged = Utils.PathForResource(Restart.UpdateResource, false);
            // The zip goes beside the staging folder and is deleted in finally whether or not
            // staging succeeds.
            var download = staged + ".zip";
            Progress = 0;
            SetStatus(UpdateStatus.Downloading);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                using (var response = WebRequest.Create(ServerUri(Debug.Version.Branch + ".zip")).GetResponse())
                using (var from = response.GetResponseStream())
                using (var to = File.Create(download))
                {
                    var buffer = new byte[65536];
                    int n;
                    while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, n);
                        // Fraction of the announced length, e.g. 32768 of 131072 bytes gives 0.25;
                        // Changed fires after every chunk of up to 64 KiB.
                        Progress = (double)to.Length / response.ContentLength;
                        Changed?.Invoke(this);
                    }
                }
                // An earlier staged update is cleared first, since ExtractToDirectory throws on a
                // file that already exists.
                if (Directory.Exists(staged))
                    Directory.Delete(staged, true);
                ZipFile.ExtractToDirectory(download, staged);
                SetStatus(UpdateStatus.Ready);
            }
            catch (Exception e)
            {
                Log.WriteError("[updates] install failed: " + e.Message);
                // A half-extracted folder is removed so the launcher never lays a partial update
                // over the app.
                if (Directory.Exists(staged))
                    Directory.Delete(staged, true);
                SetStatus(UpdateStatus.Failed);
            }
            finally
            {
                File.Delete(download);
            }
        }

        private Uri ServerUri(string name)
        {
            // Trailing slashes are trimmed so a URL set with or without a final slash gives
            // exactly one before the name.
            return new Uri(_url.TrimEnd('/') + "/" + name);
        }

        private void SetStatus(UpdateStatus status)
        {
            Status = status;
            Changed?.Invoke(this);
        }
    }
}
