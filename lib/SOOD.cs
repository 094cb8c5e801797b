using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Base;

namespace Eldelin.SOOD
{
    /// <summary>
    /// UDP discovery. A message is a line naming its type, Q for a query and R for a reply or an
    /// announcement, then a line "key=value" for each property. Only queries reach MessageReceived.
    /// ELDELIN_SOOD_PORT is the port it listens on; ELDELIN_SOOD_ANNOUNCE, "address:port", is where
    /// announcements go.
    /// </summary>
    public class Connection
    {
        public static readonly Connection Instance = new Connection();

        public event Action<IPAddress, Dictionary<string, string>, Action<Dictionary<string, string>>> MessageReceived;

        private readonly UdpClient _udp;
        private readonly IPEndPoint _announce;

        private Connection()
        {
            var port = int.Parse(Utils.Setting("ELDELIN_SOOD_PORT", "9003"));
            var announce = Utils.Setting("ELDELIN_SOOD_ANNOUNCE", IPAddress.Broadcast + ":" + port).Split(':');
            _announce = new IPEndPoint(IPAddress.Parse(announce[0]), int.Parse(announce[1]));
            _udp = new UdpClient(port) { EnableBroadcast = true };
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends props to destination, by default the announce destination, as a message of type,
        /// by default a reply.
        /// </summary>
        public void SendMessage(Dictionary<string, string> props, IPEndPoint destination, string type)
        {
            var text = (type ?? "R") + "\n" + string.Join("\n", props.Select(p => p.Key + "=" + p.Value));
            var bytes = Encoding.UTF8.GetBytes(text);
            _udp.Send(bytes, bytes.Length, destination ?? _announce);
        }

        private void Receive()
        {
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var lines = Encoding.UTF8.GetString(_udp.Receive(ref from)).Split('\n');
                    if (lines[0] != "Q")
                        continue;
                    var props = new Dictionary<string, string>();
                    foreach (var line in lines.Skip(1).Where(l => l.Contains('=')))
                        props[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                    MessageReceived?.Invoke(from.Address, props, r => SendMessage(r, from, null));
                }
                catch (Exception e)
                {
                    Log.WriteException("SOOD::Receive", e);
                }
            }
        }
    }
}
