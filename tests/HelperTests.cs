using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Eldelin.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eldelin.Tests
{
    /// <summary>
    /// LantaLia for the Mac and for Windows, each started from a copy of its build.
    /// </summary>
    public class HelperTests : IDisposable
    {
        public static readonly object[][] Helpers = { new object[] { "LantaLia", "LantaLia.exe" }, new object[] { "LantaLiaWin", "LantaLiaWin.exe" } };
        private const string ServiceId = "5a955bb8-9673-4f8d-9437-4c6b7b18fba8";

        private readonly Parts _parts = new Parts();
        private string _dir;

        private string Staged => Path.Combine(_dir, "LantaLia.app", "update", "updated.txt");

        private Program Start(string part, string exe)
        {
            // The first Start of a test copies the build, and later Starts reuse that folder, so a
            // restarted helper finds what the earlier one left behind, such as a staged update or
            // its settings.
            _dir = _dir ?? _parts.Copy(part);
            return _parts.Start(Path.Combine(_dir, exe));
        }

        private static Client Connect()
        {
            // Every helper listens on the first port of the range, so only one may run at a time;
            // the assembly turns off test parallelization for this.
            return new Client(ZalsabexPorts.ZalsabexBridgePortRange[0]);
        }

        private static string Status(JToken reply)
        {
            return (string)reply["status"];
        }

        public void Dispose()
        {
            _parts.Dispose();
        }

        [Theory, MemberData(nameof(Helpers))]
        public void UpdatesGetDescribesTheRunningBuild(string part, string exe)
        {
            Start(part, exe);
            using (var c = Connect())
            {
                var reply = c.Request(new { request = "updates_get" });
                Assert.Equal("Success", Status(reply));
                var u = reply["updates"];
                Assert.True((bool)u["is_supported"]);
                Assert.NotNull(u["status"]);
                Assert.NotNull(u["progress"]);
                Assert.Equal(Debug.Version.MachineValue, (long)u["current_version"]["machine_value"]);
                Assert.Equal("stable", (string)u["current_version"]["branch"]);
                Assert.Equal("1.0.0", (string)u["current_version"]["display_value"]);
                Assert.Equal(JTokenType.Null, u["available_version"].Type);
                Assert.Equal("AutoCompatible", (string)u["update_mode"]);
            }
        }

        [Theory, MemberData(nameof(Helpers))]
        public void SubscribersHearOfModeChanges(string part, string exe)
        {
            Start(part, exe);
            using (var c = Connect())
            {
                var sub = c.Send(new { request = "updates_subscribe", subscription_id = "s1" });
                var r = c.Read();
                // The first reply to a subscribe carries the subscribe's own request_id and is not
                // final, so the subscription stays open after it.
                Assert.Equal(sub, (int)r["request_id"]);
                Assert.False((bool)r["final"]);
                Assert.Equal("Success", Status(r["body"]));
                var set = c.Send(new { request = "set_update_mode", mode = "Manual" });
                // Changed discards every other line it reads, so this relies on the Changed
                // message coming before the final reply to set; otherwise Reply would wait for a
                // line already passed over.
                c.Changed(u => (string)u["update_mode"] == "Manual");
                Assert.Equal("Success", Status(c.Reply(set)));
                Assert.Equal("InvalidRequest", Status(c.Request(new { request = "set_update_mode", mode = "Bogus" })));
                Assert.Equal("InvalidRequest", Status(c.Request(new { request = "updates_unsubscribe" })));
                Assert.Equal("NotFound", Status(c.Request(new { request = "updates_unsubscribe", subscription_id = "s2" })));
                Assert.Equal("Success", Status(c.Request(new { request = "updates_unsubscribe", subscription_id = "s1" })));
                Assert.Equal("InvalidRequest", Status(c.Request(new { request = "nonsense" })));
            }
        }

        [Theory, MemberData(nameof(Helpers))]
        public void ModeAndIdSurviveARestart(string part, string exe)
        {
            var first = Start(part, exe);
            string id;
            using (var c = Connect())
            {
                c.Request(new { request = "set_update_mode", mode = "Manual" });
                id = Client.Discover(ServiceId)["unique_id"];
            }
            // Exit waits until the killed process is gone, so the next helper does not meet the
            // old one still holding the port.
            first.Process.Kill();
            first.Exit();
            var second = Start(part, exe);
            using (var c = Connect())
            {
                Assert.Equal("Manual", (string)c.Request(new { request = "updates_get" })["updates"]["update_mode"]);
                Assert.Equal(id, Client.Discover(ServiceId)["unique_id"]);
            }
            // an id that can't be read is replaced, and the new one is kept
            second.Process.Kill();
            second.Exit();
            // The helper keeps its id under the XDG_CONFIG_HOME that Parts sets, in a folder named
            // after the exe without its extension, e.g. LantaLiaWin/unique_id.
            var setting = Path.Combine(_parts.Data, Path.GetFileNameWithoutExtension(exe), "unique_id");
            File.WriteAllText(setting, "not an id");
            Start(part, exe);
            using (var c = Connect())
                c.Request(new { request = "updates_get" });
            Assert.Equal(Client.Discover(ServiceId)["unique_id"], File.ReadAllText(setting));
        }

        [Theory, MemberData(nameof(Helpers))]
        public void AnswersDiscoveryAndAnnouncesItself(string part, string exe)
        {
            // Bound before the helper starts, so its first announcement is not missed; the 30 s
            // timeout makes a silent helper fail the test instead of hanging it.
            using (var announcements = new UdpClient(new IPEndPoint(IPAddress.Loopback, Parts.AnnouncePort)))
            {
                announcements.Client.ReceiveTimeout = 30000;
                var helper = Start(part, exe);
                var announced = Client.Parse(announcements);
                Assert.Equal(ServiceId, announced["service_id"]);
                var port = ZalsabexPorts.ZalsabexBridgePortRange[0].ToString();
                Assert.Equal(port, announced["tcp_port"]);
                Assert.Equal(port, Client.Discover(ServiceId)["tcp_port"]);
                // A random service id gets no answer, so Discover times out after 2 s and gives
                // null.
                Assert.Null(Client.Discover(Guid.NewGuid().ToString()));
                helper.WaitFor("[cloud stand-in] device roonbridge/" + announced["unique_id"]);
                helper.WaitFor("[cloud stand-in] service com.roonlabs.roonbridge.tcp");
            }
        }

        [Theory, MemberData(nameof(Helpers))]
        public void ChecksDownloadsAndRelaunches(string part, string exe)
        {
            _parts.Publish("1.0.1");
            var helper = Start(part, exe);
            using (var c = Connect())
            {
                c.Request(new { request = "set_update_mode", mode = "Manual" });
                c.Send(new { request = "updates_subscribe", subscription_id = "s" });
                Assert.Equal("Success", Status(c.Request(new { request = "updates_check_for_updates" })));
                // SelectToken gives null while available_version is null, so the match fails until
                // the check has found 1.0.1.
                c.Changed(u => (string)u.SelectToken("available_version.display_value") == "1.0.1");
                Assert.Equal("Success", Status(c.Request(new { request = "updates_download_and_install" })));
                Assert.Equal(1.0, (double)c.Changed(u => Status(u) == "Ready")["progress"]);
                Assert.True(File.Exists(Staged));
                Assert.Equal("Success", Status(c.Request(new { request = "updates_relaunch" })));
            }
            // Relaunch makes the helper end by itself with exit code 0; nothing kills it here.
            Assert.Equal(0, helper.Exit());
        }

        [Theory, MemberData(nameof(Helpers))]
        public void DownloadAndInstallAndRelaunchDoesBoth(string part, string exe)
        {
            _parts.Publish("1.0.1");
            var helper = Start(part, exe);
            using (var c = Connect())
                Assert.Equal("Success", Status(c.Request(new { request = "updates_download_and_install_and_relaunch" })));
            Assert.Equal(0, helper.Exit());
            Assert.True(File.Exists(Staged));
        }

        [Theory, MemberData(nameof(Helpers))]
        public void UpToDateOrUnreachableTheHelperGoesOnAnswering(string part, string exe)
        {
            // Publishing the running build's own version makes the check report UpToDate.
            _parts.Publish(Debug.Version.DisplayValue);
            Start(part, exe);
            using (var c = Connect())
            {
                c.Request(new { request = "set_update_mode", mode = "Manual" });
                c.Send(new { request = "updates_subscribe", subscription_id = "s" });
                c.Request(new { request = "updates_check_for_updates" });
                Assert.Equal(JTokenType.Null, c.Changed(u => Status(u) == "UpToDate")["available_version"].Type);
                // With the server folder gone the next check must fail, and the helper must still
                // answer afterwards.
                Directory.Delete(_parts.Server, true);
                c.Request(new { request = "updates_check_for_updates" });
                c.Changed(u => Status(u) == "Failed");
                Assert.Equal("Success", Status(c.Request(new { request = "updates_get" })));
            }
        }

        [Theory, MemberData(nameof(Helpers))]
        public void AutoCompatibleStagesANewerBuildAndOffDoesNotCheck(string part, string exe)
        {
            _parts.Publish("1.0.1");
            var helper = Start(part, exe);
            // AutoCompatible is the starting mode, so the helper stages the newer build without
            // any request.
            Parts.Until(() => File.Exists(Staged), "the staged update");
            using (var c = Connect())
                c.Request(new { request = "set_update_mode", mode = "Off" });
            helper.Process.Kill();
            helper.Exit();
            // With the staged update removed, any file found later can only come from a new
            // download.
            Directory.Delete(Path.GetDirectoryName(Staged), true);
            Start(part, exe);
            // Gives an Off helper 8 s in which it would otherwise have checked; Idle status and no
            // staged file show it did not.
            Thread.Sleep(8000);
            using (var c = Connect())
                Assert.Equal("Idle", (string)c.Request(new { request = "updates_get" })["updates"]["status"]);
            Assert.False(File.Exists(Staged));
        }

        [Fact]
        public void ASecondMacHelperWaitsForTheLockAndExits10()
        {
            var first = Start("LantaLia", "LantaLia.exe");
            using (var c = Connect())
                c.Request(new { request = "updates_get" });
            var watch = Stopwatch.StartNew();
            var second = Start("LantaLia", "LantaLia.exe");
            Assert.Equal(10, second.Exit());
            // Ending between 4 and 15 s shows the second helper waited for the lock before giving
            // up with 10.
            Assert.InRange(watch.Elapsed.TotalSeconds, 4, 15);
            Assert.Contains("Failed to acquire exclusive lock", second.Output);
            first.Process.Kill();
            first.Exit();
            // Once the first is gone, a new helper gets the lock and answers.
            Start("LantaLia", "LantaLia.exe");
            using (var c = Connect())
                Assert.Equal("Success", Status(c.Request(new { request = "updates_get" })));
        }
    }
}
