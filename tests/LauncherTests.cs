using System;
using System.Diagnostics;
using System.IO;

using Eldelin.Client;
using Xunit;

namespace Eldelin.Tests
{
    /// <summary>
    /// The launcher, started from a copy of its build, which holds RAATServer and LantaLia.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly Parts _parts = new Parts();
        private readonly string _dir;

        public LauncherTests()
        {
            // Each test gets its own copy, since tests delete children from it and stage updates
            // in it.
            _dir = _parts.Copy("RoonGoer");
        }

        public void Dispose()
        {
            _parts.Dispose();
        }

        private Program Start()
        {
            return _parts.Start(Path.Combine(_dir, "Launcher.exe"));
        }

        private int Child(string exe)
        {
            int[] pids = null;
            // pids is set inside the condition, so the list returned is the one that had exactly
            // one entry.
            Parts.Until(() => (pids = Parts.Pids(Path.Combine(_dir, exe))).Length == 1, exe);
            return pids[0];
        }

        [Fact]
        public void RestartsEachChildThatEnds()
        {
            var launcher = Start();
            launcher.WaitFor("RoonBridge Status: Initializing");
            launcher.WaitFor("RoonBridge Status: Running");
            foreach (var child in new[] { Tuple.Create("LantaLia.exe", "o."), Tuple.Create("RAATServer.exe", ".o") })
            {
                var pid = Child(child.Item1);
                // Cleared so WaitFor sees only status lines printed after this kill, not the
                // earlier Running.
                launcher.Clear();
                Process.GetProcessById(pid).Kill();
                // The text in parentheses tells which child ended: "o." for LantaLia, ".o" for
                // RAATServer.
                launcher.WaitFor("Status: Not Running (" + child.Item2 + ")");
                launcher.WaitFor("Status: Running");
                // A different pid shows the child was started again.
                Assert.NotEqual(pid, Child(child.Item1));
            }
        }

        [Fact]
        public void ConnectsToARunningRAATServer()
        {
            // Started alone and first, so the launcher must use this server rather than start a
            // second.
            _parts.Start(Path.Combine(_dir, "RAATServer.exe"), "").WaitFor("listening");
            Start().WaitFor("Status: Running");
            Child("LantaLia.exe");
            Assert.Single(Parts.Pids(Path.Combine(_dir, "RAATServer.exe")));
        }

        [Theory]
        [InlineData("RAATServer", "Corrupt Build (1)")]
        [InlineData("LantaLia", "Corrupt Build (2)")]
        public void AMissingChildIsACorruptBuild(string missing, string status)
        {
            File.Delete(Path.Combine(_dir, missing));
            Start().WaitFor("Status: " + status);
            // Pids(_dir) matches every process run from this copy, so only the launcher may be
            // left.
            Assert.Single(Parts.Pids(_dir));
        }

        [Fact]
        public void ASecondLauncherExits10()
        {
            Start().WaitFor("Status: Running");
            var watch = Stopwatch.StartNew();
            Assert.Equal(10, Start().Exit());
            Assert.InRange(watch.Elapsed.TotalSeconds, 4, 15);
        }

        [Fact]
        public void QuitEndsTheChildrenAndTheLauncher()
        {
            var launcher = Start();
            launcher.WaitFor("Status: Running");
            launcher.Type("Quit");
            Assert.Equal(0, launcher.Exit());
            Parts.Until(() => Parts.Pids(_dir).Length == 0, "the children to end");
        }

        [Fact]
        public void KillingTheLauncherEndsItsChildren()
        {
            var launcher = Start();
            launcher.WaitFor("Status: Running");
            launcher.Process.Kill();
            Parts.Until(() => Parts.Pids(_dir).Length == 0, "the children to end");
        }

        [Fact]
        public void LaunchAtStartupSurvivesRestarts()
        {
            // Toggling across three restarts shows the setting is read back at each start.
            foreach (var state in new[] { "[x]", "[ ]", "[x]" })
            {
                var launcher = Start();
                launcher.Type("Launch at startup?");
                launcher.WaitFor(state + " Launch at startup?");
                launcher.Type("Quit");
                Assert.Equal(0, launcher.Exit());
            }
        }

        [Fact]
        public void RelaunchesWithTheUpdateTheHelperStaged()
        {
            _parts.Publish("1.0.1");
            var launcher = Start();
            launcher.WaitFor("Status: Running");
            using (var c = new Client(ZalsabexPorts.ZalsabexBridgePortRange[0]))
                c.Request(new { request = "updates_download_and_install_and_relaunch" });
            // The launcher exits 0 to relaunch; the relaunched one writes to the same output, so a
            // second Running line marks it up.
            Assert.Equal(0, launcher.Exit());
            launcher.WaitFor("Status: Running", 2);
            Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(_dir, "updated.txt")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "LantaLia.app", "update")));
            System.Threading.Thread.Sleep(3000);
            // After 3 s exactly one launcher runs, the relaunched one.
            Assert.Single(Parts.Pids(Path.Combine(_dir, "Launcher.exe")));
        }

        [Fact]
        public void AnUpdateStagedBeforeTheStartRelaunchesFirst()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "LantaLia.app", "update"));
            File.WriteAllText(Path.Combine(_dir, "LantaLia.app", "update", "updated.txt"), "1.0.1");
            var launcher = Start();
            // An update staged before the start makes the launcher relaunch before initializing,
            // so Initializing appears only once, from the relaunched one.
            Assert.Equal(0, launcher.Exit());
            launcher.WaitFor("Status: Running");
            Assert.Equal(1, launcher.Count("Status: Initializing"));
            Assert.True(File.Exists(Path.Combine(_dir, "updated.txt")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "LantaLia.app", "update")));
        }
    }
}
