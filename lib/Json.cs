using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Newtonsoft.Json;

using Eldelin.JSONExtensions;

namespace Eldelin.JSONExtensions
{
    public class JDictionary : Dictionary<string, object>
    {
        public override string ToString()
        {
            // Newtonsoft's default formatting gives one line with no line breaks, which the
            // one-object-a-line replies depend on.
            return JsonConvert.SerializeObject(this);
        }
    }

    public static class JsonObjectExtensions
    {
        /// <summary>
        /// The object's string member, or null when it has none of that name.
        /// </summary>
        public static string GetOptString(this object o, string name)
        {
            // Also null when o is not a string-keyed dictionary or the value is not a string.
            object v = null;
            (o as IDictionary<string, object>)?.TryGetValue(name, out v);
            return v as string;
        }
    }
}

namespace Eldelin.Client
{
    public static class ZalsabexPorts
    {
        /// <summary>
        /// The TCP ports the bridge helper tries in turn.
        /// </summary>
        public static readonly int[] ZalsabexBridgePortRange = Enumerable.Range(9330, 8).ToArray();
    }

    /// <summary>
    /// JSON requests over TCP, one JSON object a line. A reply is
    /// {"request_id": the request's, "final": false while more replies may follow, "body": {...}}.
    /// Requests are handed to the thread that started the server.
    /// </summary>
    public class RnetJsonServer : IDisposable
    {
        private TcpListener _listener;
        private SynchronizationContext _context;
        private int _clients;

        public event Action<RnetJsonRequestContext, object> HandleRequest;

        /// <summary>
        /// Only valid after Start; with port 0 it gives the port the system chose.
        /// </summary>
        public int BoundPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start(int port)
        {
            // With no current context, the plain SynchronizationContext posts to the thread pool,
            // so handlers then run on pool threads and may overlap or reorder.
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    // Client ids start at 1 and are not reused while the server lives.
                    var id = Interlocked.Increment(ref _clients);
                    new Thread(() => Serve(client, id)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client, int id)
        {
            // This client's requests that have had no final reply yet; shared with their contexts
            // and locked on itself.
            var open = new List<RnetJsonRequestContext>();
            using (client)
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A line of invalid JSON throws and drops the client; a line "null" still
                        // reaches the handler, with a null request and a null request_id.
                        var request = JsonConvert.DeserializeObject<JDictionary>(line);
                        object request_id = null;
                        request?.TryGetValue("request_id", out request_id);
                        var cx = new RnetJsonRequestContext(writer, id, request_id, open);
                        lock (open)
                            open.Add(cx);
                        // Handlers run on the captured context, never on this connection thread.
                        _context.Post(_ => HandleRequest?.Invoke(cx, request), null);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteTrace("[rnetjsonserver] client " + id + " dropped: " + e.Message);
                }
            }
            // Posted after the socket is closed and after all of this client's requests, so on an
            // in-order context Gone follows their HandleRequest calls. The ToList copy lets a Gone
            // handler call Respond, which removes from the list.
            _context.Post(_ =>
            {
                lock (open)
                    foreach (var cx in open.ToList())
                        cx.OnGone();
            }, null);
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }

    public class RnetJsonRequestContext
    {
        private readonly TextWriter _writer;
        private readonly object _request_id;
        private readonly List<RnetJsonRequestContext> _open;

        public int ClientId { get; }

        /// <summary>
        /// Raised when the client leaves before the final reply.
        /// </summary>
        public event Action<RnetJsonRequestContext> Gone;

        internal RnetJsonRequestContext(TextWriter writer, int client_id, object request_id, List<RnetJsonRequestContext> open)
        {
            _writer = writer;
            ClientId = client_id;
            _request_id = request_id;
            _open = open;
        }

        /// <summary>
        /// Removed first, so a request that has had its final reply never raises Gone; replying
        /// after the client left fails quietly in Send.
        /// </summary>
        public void Respond(JDictionary body)
        {
            lock (_open)
                _open.Remove(this);
            Send(body, true);
        }

        public void RespondNonFinal(JDictionary body)
        {
            Send(body, false);
        }

        private void Send(JDictionary body, bool final)
        {
            // The request_id is echoed as it came, of any JSON type, or null when the request had
            // none.
            var reply = new JDictionary { { "request_id", _request_id }, { "final", final }, { "body", body } };
            try
            {
                // All of a client's requests share one writer; the lock keeps replies sent from
                // several threads from mixing within a line.
                lock (_writer)
                    _writer.WriteLine(reply);
            }
            catch (Exception)
            {
                // the client has gone; Gone follows
            }
        }

        internal void OnGone()
        {
            Gone?.Invoke(this);
        }
    }
}
