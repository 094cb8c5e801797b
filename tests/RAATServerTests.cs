using System.IO;
using System.Threading.Tasks;

using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class RAATServerTests
    {
        private static readonly string RAATServerBuild = Parts.Build("RAATServer");

        [Fact]
        public void ConnectsToTheRunningServerAndReturnsWhenItIsKilled()
        {
            using (var parts = new Parts())
            {
                var server = parts.Start(Path.Combine(RAATServerBuild, "RAATServer.exe"), "");
                server.WaitFor("listening");
                RAATStartStatus? status = null;
                // An out parameter cannot be set from inside the lambda's caller, so the child is
                // caught in a one-element array.
                var slot = new ChildProcess[1];
                var wait = Task.Run(() => RAATServer.ConnectOrStartAndWaitForExit("nowhere", "", s => status = s, out slot[0]));
                Parts.Until(() => status == RAATStartStatus.ConnectedToExisting, "ConnectedToExisting");
                // Still running after 500 ms shows the call blocks while the server runs.
                Assert.False(wait.Wait(500));
                server.Process.Kill();
                Assert.True(wait.Wait(10000));
                // Connecting to a running server hands back no child.
                Assert.Null(slot[0]);
            }
        }

        [Fact]
        public void StartsTheServerWhenNoneRunsAndReturnsWhenItExits()
        {
            RAATStartStatus? status = null;
            var slot = new ChildProcess[1];
            var wait = Task.Run(() => RAATServer.ConnectOrStartAndWaitForExit(Path.Combine(RAATServerBuild, "RAATServer"), "", s => status = s, out slot[0]));
            Parts.Until(() => status == RAATStartStatus.StartedProcess, "StartedProcess");
            // No Parts is used here, so the started server is ended only through slot[0].Kill.
            Parts.Until(() => Parts.Pids(Path.Combine(RAATServerBuild, "RAATServer.exe")).Length == 1, "the started server");
            slot[0].Kill();
            Assert.True(wait.Wait(10000));
        }

        [Fact]
        public void WinVersionPrintsOneReleaseName()
        {
            using (var parts = new Parts())
            {
                var p = parts.Start(Path.Combine(Parts.Build("winversion"), "winversion.exe"), "");
                Assert.Equal(0, p.Exit());
                // Without Multiline, the pattern holds only if the whole output is one line
                // starting "Windows ".
                Assert.Matches("^Windows .+$", p.Output);
            }
        }
    }
}
