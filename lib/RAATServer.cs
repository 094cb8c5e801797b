using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Base;

namespace Eldelin
{
    public enum RAATStartStatus
    {
        ConnectedToExisting,
        StartedProcess,
    }

    public static class RAATServer
    {
        /// <summary>
        /// The loopback port a running RAAT server listens on.
        /// </summary>
        public const int Port = 9201;

        /// <summary>
        /// Connects to the RAAT server running on this machine and returns when it goes away; with
        /// none running, starts the one at path, hands it out at once and returns when it exits.
        /// </summary>
        public static void ConnectOrStartAndWaitForExit(string path, string args, Action<RAATStartStatus> cb_status, out ChildProcess process)
        {
            process = null;
            using (var client = new TcpClient())
            {
                try
                {
                    client.Connect(IPAddress.Loopback, Port);
                }
                catch (SocketException)
                {
                    // none is running
                }
                if (client.Connected)
                {
                    cb_status(RAATStartStatus.ConnectedToExisting);
                    var buffer = new byte[256];
                    try
                    {
                        while (client.GetStream().Read(buffer, 0, buffer.Length) > 0) { }
                    }
                    catch (IOException) { }
                    return;
                }
            }
            process = new ChildProcess();
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.EnableProcessReaper = true;
            process.Start();
            cb_status(RAATStartStatus.StartedProcess);
            process.WaitForExit();
        }
    }
}
