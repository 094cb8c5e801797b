// Stand-in for the RAAT audio endpoint (a renderer and a device), which can't be had here: it
// listens on the loopback port that RAATServer.ConnectOrStartAndWaitForExit tries and holds every
// connection open until it is killed. It plays nothing.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Eldelin
{
    public static class RAATServerApp
    {
        public static void Go(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, RAATServer.Port);
            listener.Start();
            Console.WriteLine("RAATServer stand-in listening on port " + RAATServer.Port);
            var clients = new List<TcpClient>();
            while (true)
                clients.Add(listener.AcceptTcpClient());
        }
    }
}
