/*
 * Starts a background bridge process on macOS, keeps one instance per user through a lock file,
 * and serves update control requests over a JSON server. App runs the startup steps in a fixed
 * order and then blocks in the Core Foundation run loop. LantaLiaServer binds the first free port
 * in a range on its own thread and advertises itself through SOOD replies and internet discovery.
 * It re-announces on network or wake events and pushes update status changes to subscribed
 * clients. Its UniqueId is cached once and persisted, and is reused for the device map, update
 * checks and discovery.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using AppKit;

using OSXUtils;

using Eldelin.Client;
using Eldelin.JSONExtensions;

using Base;
using Client.Core;

namespace Eldelin {
    public class App {

        /// <summary>
        /// The constructor does all the work and only returns once CFRunLoopRun returns, so Main
        /// has nothing left to do afterwards.
        /// </summary>
        [STAThread]
        public static void Main(string[] argv) {
            new App(argv);
        }

        public App(string[] argv) {

            // The lock is taken before any logging or networking starts, so a second copy exits
            // before it touches shared state.
            GetAppLock();

#pragma warning disable 618
            Debug.Init("ZalsabexBridge");
#pragma warning restore 618

            Debug.Product = "ZalsabexBridge";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Updates.Instance.IsSupported = true;
            // The relaunch callback only exits the process with code 0.
            Updates.Instance.SetRelaunch(() => { Utils.Exit(0); });

            NSApplication.Init();

            RunLoopHelper.ApplicationWillSpinMainRunLoop = true;
            // The context is read on the main thread after NSApplication.Init, and the poster
            // installed below sends every callback through it.
            var ctx = SynchronizationContext.Current;
            ApplicationHelper.InstallMainThreadPoster(cb => ctx.Post(r => cb(), null));


            // The server is started first because its UniqueId becomes the host id handed to
            // DeviceMap just below.
            var helper_server = new LantaLiaServer();
            helper_server.Start();

            var appname = "roonbridge";
            var apphostid = helper_server.UniqueId.ToString();
            var appinstanceid = new JDictionary()
                {
                    { "type", Utils.AppName },
                };

            DeviceMap.InitInstance(appname, apphostid, appinstanceid);

            ZalsabexPushCommonHelpers.InitInstance(ZalsabexPush.Instance);
            ClientSupport.Init(true);
            // The push service is started only after DeviceMap and the helpers have been
            // initialised, because it depends on them.
            ZalsabexPush.Instance.Start(10000);

            // Blocks the main thread for the rest of the process, so callbacks posted through ctx
            // run here.
            CoreFoundation.CFRunLoopRun();
        }


        /// <summary>
        /// Exits with code 9 if the lock file cannot be created and with code 10 if another holder
        /// keeps it exclusive for the whole retry window.
        /// </summary>
        static void GetAppLock()
        {
            int retries = 50;
            string lockfolder = "/tmp";
            string lockbasename = ".rnbhgem";
            string lockpath;

            var uid = Base.Unix.getuid();
            // The path is per user and per modifier, so uid 501 with modifier "X" gives
            // "/tmp/.rnbhgem501-X", and other users or variants never contend for the same file.
            lockpath = Path.Combine(lockfolder, lockbasename + uid + "-" + Utils.AppNameModifier);

            // The pre-decrement makes this loop run 49 times, not 50, and with the 100 ms sleep
            // the process waits roughly 4.9 seconds for an earlier instance to let go.
            while ((--retries) != 0)
            {
                bool exclusive;
                if (!Utils.GetLockFile(lockpath, out exclusive))
                {
                    Log.WriteError("Could not create required lock file");
                    Utils.Exit(9);
                }

                if (exclusive)
                    return;

                Thread.Sleep(100);
            }

            Log.WriteError("Failed to acquire exclusive lock");
            Utils.Exit(10);
        }
    }

    /// <summary>
    /// Runs its setup and request handling on a private SynchronizationContextThread, and stores
    /// its id and update mode in EldelinSettings.
    /// </summary>
    public class LantaLiaServer
    {
        public static readonly Guid ZalsabexBridgeServiceId = new Guid("5a955bb8-9673-4f8d-9437-4c6b7b18fba8");

        /// <summary>
        /// Init, the request handler and update change notifications are all run on this thread, so
        /// _updates_subs is only touched here.
        /// </summary>
        readonly SynchronizationContextThread _thread = new SynchronizationContextThread("LantaLiaServer");
        readonly Updates _updates = Updates.Instance;

        /// <summary>
        /// Stays null until Init has bound a port, and the SOOD handler and Announce skip sending
        /// while it is null.
        /// </summary>
        private Dictionary<string, string> _discoverydata;
        private RnetJsonServer _server;

        NetworkReachability _netreachability;
        readonly EldelinSettings _prop_update_mode = new EldelinSettings("update_mode");

        Guid _unique_id = Guid.Empty;
        /// <summary>
        /// Computed once and cached. A stored value is reused when it parses. A missing or
        /// unparseable value is replaced by a new Guid and written back. If that write fails, the
        /// id holds only for this process and a new one appears on the next start.
        /// </summary>
        public Guid UniqueId
        {
            get
            {
                if (_unique_id == Guid.Empty)
                {
                    var reg = new EldelinSettings("unique_id");
                    var stored = false;
                    if (reg.Exists)
                    {
                        try
                        {
                            _unique_id = Guid.Parse(reg.String);
                            stored = true;
                        }
                        catch
                        {
                            _unique_id = Guid.NewGuid();
                        }
                    }
                    else
                    {
                        _unique_id = Guid.NewGuid();
                    }
                    if (!stored)
                    {
                        try
                        {
                            reg.String = _unique_id.ToString();
                        }
                        catch // don't really care if we cant write to the registry
                        {
                        }
                    }
                }
                return _unique_id;
            }
        }

        public LantaLiaServer()
        {
        }

        /// <summary>
        /// UniqueId is read here, on the calling thread, before the worker thread starts, so Init
        /// later reads the cached value.
        /// </summary>
        public void Start()
        {
            _updates.DeviceId = UniqueId.ToString();
            _updates.StartWatching();

            // Init is queued before the thread starts, so it is the first work item the thread
            // runs.
            _thread.Post(() => Init());
            _thread.Start();

            // A fresh install defaults to AutoCompatible. A stored value that does not parse turns
            // updates Off and overwrites the bad value, so the next start parses cleanly.
            if (!_prop_update_mode.Exists)
                _prop_update_mode.String = Updates.UpdateMode.AutoCompatible.ToString();
            try
            {
                _updates.Mode = Utils.Parse<Updates.UpdateMode>(_prop_update_mode.String);
            }
            catch
            {
                _updates.Mode = Updates.UpdateMode.Off;
                _prop_update_mode.String = _updates.Mode.ToString();
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so a failed announce does not propagate into the
        /// reachability event source.
        /// </summary>
        void ev_reachability_changed(NetworkReachability r)
        {
            try
            {
                Log.WriteTrace("[lantaliaserver] network reachability changed, refreshing discovery");

                // Reannounce
                Announce();
            }
            catch (System.Exception e)
            {
                Log.WriteException("LantaLiaServer::ev_reachability_changed", e);
            }
        }

        void ev_didwake()
        {
            try
            {
                Log.WriteTrace("[lantaliaserver] woke from sleep, refreshing discovery");

                // Reannounce
                Announce();
            }
            catch (System.Exception e)
            {
                Log.WriteException("LantaLiaServer::ev_didwake", e);
            }
        }

        /// <summary>
        /// Messages without a parseable service_id are ignored silently. A reply goes out only for
        /// this bridge's service id and only once Init has built the discovery data.
        /// </summary>
        void ev_sood_message(IPAddress addr, Dictionary<string, string> data, Action<Dictionary<string, string>> cb_respond)
        {
            try
            {
                string service_id_s;
                Guid service_id;
                if (!data.TryGetValue("service_id", out service_id_s) || !Guid.TryParse(service_id_s, out service_id))
                    return;

                // The field is read once into a local, so the null check and the copy below use
                // the same dictionary.
                var discoverydata = _discoverydata;
                if (service_id == ZalsabexBridgeServiceId && discoverydata != null)
                {
                    // A new dictionary is handed to the responder, so the shared discovery data
                    // cannot be modified through it.
                    cb_respond(new Dictionary<string, string>(discoverydata));
                }
            }
            catch (System.Exception e)
            {
                Log.WriteError("[lantaliaserver] error processing SOOD query: " + e);
            }
        }

        /// <summary>
        /// Sends the SOOD broadcast when discovery data exists, then registers both the device and
        /// its TCP service for internet discovery under the appname string followed by UniqueId.
        /// Called from Init and again on network or wake events.
        /// </summary>
        void Announce()
        {
            Log.WriteTrace("[lantaliaserver] SOOD announce");

            var discoverydata = _discoverydata;
            if (discoverydata != null)
                Eldelin.SOOD.Connection.Instance.SendMessage(discoverydata, null, null);


            InternetDiscovery.Registration.AddOrUpdateDevice(
                string.Format("roonbridge/{0}", this.UniqueId),
                new[] { "addr:__ADDR__" },
                new JDictionary
                    {
                        { "machineId",      MachineId.GetMachineId().ToString() },
                        { "machineName",    Utils.MachineName + Utils.AppNameModifier },
                        { "osVersion",      Utils.OSVersion },
                        { "displayVersion", Debug.Version.DisplayValue },
                        { "isDev",          Utils.IsDevEnvironment },
                    });

            InternetDiscovery.Registration.AddOrUpdateService(
                string.Format("roonbridge/{0}", this.UniqueId),
                "com.roonlabs.roonbridge.tcp",
                new[] { string.Format("tcp://{0}:{1}", "__LOCALADDR__", _server.BoundPort) },
                null,
                new JDictionary
                    {
                        { "protocolVersion", "1" },
                    });
        }

        /// <summary>
        /// Tries each port in the range in order and keeps the first server that starts. A failed
        /// attempt disposes its server and moves to the next port.
        /// </summary>
        void Init()
        {
            foreach (var port in ZalsabexPorts.ZalsabexBridgePortRange)
            {
                try
                {
                    _server = new RnetJsonServer();
                    _server.Start(port);
                    // The handler is attached only after Start succeeds, so a server that failed
                    // to bind never receives a subscriber.
                    _server.HandleRequest += OnRequest;

                    // we successfully bound a port, we are done
                    break;
                }
                catch
                {
                    _server.Dispose();
                    _server = null;
                }
            }

            var machine_id = MachineId.GetMachineId();
            var machine_name = Utils.MachineName + Utils.AppNameModifier;
            var os_version = Utils.OSVersion;
            var data = new Dictionary<string, string>()
                {
                    { "service_id",     ZalsabexBridgeServiceId.ToString() },
                    { "unique_id",      UniqueId.ToString() },
                    { "machine_id",     machine_id.ToString() },
                    { "machine_name",   machine_name },
                    { "tcp_port",       _server.BoundPort.ToString() },
                    { "os_version",     os_version },
                    { "display_version",Debug.Version.DisplayValue },
                    { "protocol_version","1" },
                    { "is_dev",         Utils.IsDevEnvironment ? "1" : "0" },
                };

            // Assigned only after the dictionary is complete, so readers see either null or the
            // full set of keys.
            _discoverydata = data;

            
            SOOD.Connection.Instance.MessageReceived += ev_sood_message;

            _netreachability = NetworkReachability.Instance;
            _netreachability.ReachabilityChanged += ev_reachability_changed;
            SystemNotification.Instance.DidWake += ev_didwake;
            // Init runs on the server thread, so cx captures that thread, and update change events
            // are marshalled back onto it before ev_changed walks _updates_subs.
            var cx = CallingThread.Current;
            _updates.Changed += (r) => cx.Post(() => ev_changed(), null, null);

            // The first announcement goes out only after the port and discovery data are ready.
            Announce();
        }

        /// <summary>
        /// Holds only is_supported=false when updates are unsupported. Otherwise it adds status,
        /// progress, mode and both versions, and available_version is null when there is none,
        /// through ToJson.
        /// </summary>
        JDictionary GetStatus()
        {
            var data = new JDictionary();
            if (_updates.IsSupported)
            {
                data["is_supported"] = true;

                data["status"] = _updates.Status.ToString();
                data["progress"] = _updates.Progress;
                data["current_version"] = Debug.Version.ToJson();
                data["available_version"] = _updates.AvailableVersion.ToJson();

                data["update_mode"] = _updates.Mode.ToString();
            }
            else
            {
                data["is_supported"] = false;
            }
            return data;
        }

        /// <summary>
        /// Each entry pairs a client's subscription id with its still-open request context, and
        /// entries are removed on unsubscribe or when the context is gone.
        /// </summary>
        List<Tuple<string, RnetJsonRequestContext>> _updates_subs = new List<Tuple<string, RnetJsonRequestContext>>();
        /// <summary>
        /// Sends a non-final "Changed" reply carrying the full status to every subscriber, so each
        /// open subscription stays open.
        /// </summary>
        void ev_changed()
        {
            foreach (var sub in _updates_subs)
            {
                var cx = sub.Item2;
                var reply = new JDictionary();
                reply["status"] = "Changed";
                reply["updates"] = this.GetStatus();
                cx.RespondNonFinal(reply);
            }
        }
        /// <summary>
        /// Every branch sends exactly one reply. Subscribe sends a non-final reply and all others a
        /// final one, so only subscriptions stay open.
        /// </summary>
        void OnRequest(RnetJsonRequestContext cx, object request)
        {
            var request_name = request.GetOptString("request");

            var reply = new JDictionary();

            switch (request_name)
            {
                case "updates_get":
                    {
                        reply["status"] = "Success";
                        reply["updates"] = GetStatus();
                        cx.Respond(reply);
                        break;
                    }
                    
                case "updates_subscribe":
                    {
                        // A missing subscription_id is accepted here, unlike in unsubscribe.
                        var sub_id = request.GetOptString("subscription_id");

                        reply["status"] = "Success";
                        reply["updates"] = GetStatus();
                        _updates_subs.Add(Tuple.Create(sub_id, cx));
                        // Removal matches both the subscription id and the client, so another
                        // client reusing the same id keeps its own subscription.
                        cx.Gone += (c) => _updates_subs.RemoveAll(x => x.Item1 == sub_id && x.Item2.ClientId == cx.ClientId);
                        cx.RespondNonFinal(reply);
                        break;
                    }

                case "updates_unsubscribe":
                    {
                        var sub_id = request.GetOptString("subscription_id");
                        if (sub_id == null)
                        {
                            reply["status"] = "InvalidRequest";
                            cx.Respond(reply);
                            break;
                        }

                        // Only the caller's own subscription with this id is removed, and a count
                        // of zero is reported as NotFound.
                        var removed = _updates_subs.RemoveAll(t => t.Item1 == sub_id && t.Item2.ClientId == cx.ClientId);
                        if (removed == 0)
                        {
                            reply["status"] = "NotFound";
                            cx.Respond(reply);
                            break;
                        }

                        reply["status"] = "Success";
                        cx.Respond(reply);
                        break;
                    }

                case "set_update_mode":
                    {
                        var set_mode = request.GetOptString("mode");
                        try
                        {
                            // If parsing throws, the assignment is skipped, so the current mode
                            // and the stored setting stay as they were and the client gets
                            // InvalidRequest.
                            _updates.Mode = Utils.Parse<Updates.UpdateMode>(set_mode);
                            _prop_update_mode.String = _updates.Mode.ToString();
                            reply["status"] = "Success";

                            // Subscribers are told about the new mode before the requester gets
                            // its own reply.
                            ev_changed();
                            cx.Respond(reply);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteWarning("invalid set_update_mode request: " + e);
                            reply["status"] = "InvalidRequest";
                            cx.Respond(reply);
                        }
                        break;
                    }

                case "updates_check_for_updates":
                    {
                        // The four update actions share this gate. Success is replied as soon as
                        // the update call returns.
                        if (!_updates.IsSupported)
                        {
                            reply["status"] = "NotSupported";
                            cx.Respond(reply);
                            break;
                        }
                        _updates.CheckForUpdates();
                        reply["status"] = "Success";
                        cx.Respond(reply);
                        break;
                    }

                case "updates_download_and_install":
                    {
                        if (!_updates.IsSupported)
                        {
                            reply["status"] = "NotSupported";
                            cx.Respond(reply);
                            break;
                        }
                        _updates.DownloadAndInstall();
                        reply["status"] = "Success";
                        cx.Respond(reply);
                        break;
                    }

                case "updates_download_and_install_and_relaunch":
                    {
                        if (!_updates.IsSupported)
                        {
                            reply["status"] = "NotSupported";
                            cx.Respond(reply);
                            break;
                        }
                        _updates.DownloadAndInstallAndRelaunch();
                        reply["status"] = "Success";
                        cx.Respond(reply);
                        break;
                    }

                case "updates_relaunch":
                    {
                        if (!_updates.IsSupported)
                        {
                            reply["status"] = "NotSupported";
                            cx.Respond(reply);
                            break;
                        }
                        _updates.Relaunch();
                        reply["status"] = "Success";
                        cx.Respond(reply);
                        break;
                    }
                // An absent or unknown request name lands here and gets InvalidRequest.
                default:
                    Log.WriteWarning("[lantaliaserver] unrecognized request name '{0}'", request_name);
                    reply["status"] = "InvalidRequest";
                    cx.Respond(reply);
                    break;
            }
        }

        
    }





    public static class Extensions
    {
        /// <summary>
        /// Returns null for a null version, so callers can pass an optional version straight into a
        /// JDictionary.
        /// </summary>
        public static JDictionary ToJson(this Version version)
        {
            if (version == null)
                return null;

            var data = new JDictionary();
            data["machine_value"] = version.MachineValue;
            data["branch"] = version.Branch;
            data["display_value"] = version.DisplayValue;
            return data;
        }
    }
}
