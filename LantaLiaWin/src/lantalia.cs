/*
 * Runs a single-instance bridge process that serves update-control requests over a JSON server and
 * advertises itself on the local network (SOOD) and through internet discovery. App takes a
 * machine-wide named lock, sets up logging, TLS and the update relaunch action, then starts
 * LantaLiaServer, the device map and the push service, and blocks forever. LantaLiaServer runs
 * Init on its own synchronization-context thread; Init binds the server port and builds the
 * discovery data, which SOOD replies and Announce both need. Update subscribers are kept in a list
 * and get non-final "Changed" responses whenever Updates reports a change or the mode is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;

using Base;
using Eldelin.Client;
using Eldelin.JSONExtensions;

namespace Eldelin
{
    public class App
    {
        [STAThread]
        public static void Main(string[] argv)
        {
            // The constructor never returns, because it blocks at the end; the process ends only
            // through Utils.Exit.
            new App(argv);
        }

        /// <summary>
        /// Kept in a static field so the named event handle stays open for the life of the process;
        /// while it is open, a later instance sees the name as already created.
        /// </summary>
        private static EventWaitHandle s_event;

        public App(string[] argv)
        {
            // Taken before anything else so a second copy exits before it starts a server or
            // announces itself.
            GetAppLock();

            Debug.Init("ZalsabexBridge");
            Debug.Product = "ZalsabexBridge";
            // Restricts outgoing ServicePointManager connections to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Updates.Instance.IsSupported = true;
            // The relaunch action for updates is to exit the process with code 0.
            Updates.Instance.SetRelaunch(() => Utils.Exit(0));

            var rbserver = new LantaLiaServer();
            rbserver.Start();

            var appname = "roonbridge";
            var apphostid = rbserver.UniqueId.ToString();
            var appinstanceid = new JDictionary() {{"type", Utils.AppName}};
            // Registers the device under the app name "roonbridge", with the persisted unique id
            // as host id and a dictionary carrying the app type.
            DeviceMap.InitInstance(appname, apphostid, appinstanceid);

            ZalsabexPushCommonHelpers.InitInstance(ZalsabexPush.Instance);
            ClientSupport.Init(true);

            const int WHITELIST_RUNNING_PERIOD = 10000; // ms
            // The period is in milliseconds, so 10000 is ten seconds.
            ZalsabexPush.Instance.Start(WHITELIST_RUNNING_PERIOD);

            // Parks the main thread on an event that is never set; all further work runs on the
            // threads started above.
            new ManualResetEvent(false).WaitOne();
        }

        private static void GetAppLock()
        {
            // With 50 and a pre-decrement, the loop body runs 49 times (retries 49 down to 1),
            // sleeping 100 ms after each failure, so it gives up after about 4.9 seconds.
            int retries = 50;
            while (--retries != 0)
            {
                bool new_s_event;
                // The Global\ prefix makes the name visible across Windows sessions, and the
                // AppNameModifier suffix gives each modified app name its own lock; createdNew is
                // false when another process already holds the event.
                s_event = new EventWaitHandle(false, EventResetMode.ManualReset,
                        @"Global\LantaLia#Startup" + Utils.AppNameModifier, out new_s_event);
                if (new_s_event) return;
                // Closes this handle to the other process's event so this process does not keep it
                // alive while retrying.
                s_event.Dispose();
                Thread.Sleep(100);
            }
            Log.WriteError("Failed to acquire exclusive lock");
            // Exits with code 10 once every attempt has found the event already present.
            Utils.Exit(10);
        }
    }
    public class LantaLiaServer
    {
        /// <summary>
        /// SOOD queries get a reply only when their service_id parses to this Guid; it is also sent
        /// as service_id in the discovery data.
        /// </summary>
        public static readonly Guid ZalsabexBridgeServiceId = new Guid("5a955bb8-9673-4f8d-9437-4c6b7b18fba8");

        /// <summary>
        /// Dedicated thread on which Init runs and to which update-change events are posted.
        /// </summary>
        private readonly SynchronizationContextThread _thread = new SynchronizationContextThread("LantaLiaServer");
        private readonly Updates _updates = Updates.Instance;
        private readonly EldelinSettings _prop_update_mode = new EldelinSettings("update_mode");

        /// <summary>
        /// Null until Init assigns it; handlers copy it to a local first, so a query or announce
        /// before Init sends nothing over SOOD.
        /// </summary>
        private Dictionary<string, string> _discoverydata;
        private RnetJsonServer _server;
        private NetworkReachability _netreachability;
        private Guid _unique_id = Guid.Empty;
        /// <summary>
        /// Pairs of subscription id and request context, added by updates_subscribe and removed on
        /// unsubscribe or when the context reports Gone.
        /// </summary>
        private List<Tuple<string, RnetJsonRequestContext>> _updates_subs = new List<Tuple<string, RnetJsonRequestContext>>();

        public LantaLiaServer()
        {}

        public void Start()
        {
            // The device id is set before watching starts, so Updates has it from the first check.
            _updates.DeviceId = UniqueId.ToString();
            _updates.StartWatching();

            // Init is queued before the thread starts, so it is the first work item the thread
            // runs.
            _thread.Post(() => Init());
            _thread.Start();

            // On first run the mode defaults to AutoCompatible and is saved.
            if (!_prop_update_mode.Exists) _prop_update_mode.String = Updates.UpdateMode.AutoCompatible.ToString();
            try
            {
                _updates.Mode = _prop_update_mode.String.Parse<Updates.UpdateMode>();
            }
            catch // handle invalid mode
            {
                // A stored value that fails to parse falls back to Manual, which is written back
                // so the bad value is not read again.
                _updates.Mode = Updates.UpdateMode.Manual;
                _prop_update_mode.String = _updates.Mode.ToString();
            }
        }

        private void ev_reachability_changed(NetworkReachability r)
        {
            // Exceptions are logged here rather than thrown back into the event source.
            try
            {
                Log.WriteTrace("[lantaliaserver] network reachability changed, refreshing discovery");
                Announce();
            }
            catch (Exception ex) { Log.WriteException("LantaLiaServer::ev_reachability_changed",ex); }
        }

        private void ev_didwake()
        {
            try
            {
                Log.WriteTrace("[lantaliaserver] woke from sleep, refreshing discovery");
                Announce();
            }
            catch (Exception ex) { Log.WriteException("LantaLiaServer::ev_didwake",ex); }
        }

        /// <summary>
        /// Answers a SOOD query by passing a copy of the discovery data to cb_respond; queries
        /// without service_id, with an unparsable id, with another id, or arriving before Init are
        /// dropped without reply.
        /// </summary>
        private void ev_sood_message(IPAddress addr, Dictionary<string, string> data, Action<Dictionary<string, string>> cb_respond)
        {
            try
            {
                string id_str;
                if (!data.TryGetValue("service_id", out id_str)) return;
                Guid id;
                if (!Guid.TryParse(id_str, out id)) return;
                var discoverydata = _discoverydata;
                if (id == ZalsabexBridgeServiceId && discoverydata != null)
                    cb_respond(new Dictionary<string, string>(discoverydata));
            }
            catch (Exception ex)
            {
                Log.WriteError("[lantaliaserver] error processing SOOD query: "+ex);
            }
        }

        /// <summary>
        /// Sends the discovery data as a SOOD message, then registers the device
        /// "roonbridge/{UniqueId}" and a TCP service URL built from the bound server port with
        /// internet discovery; it needs Init to have set _server.
        /// </summary>
        private void Announce()
        {
            Log.WriteTrace("[lantaliaserver] SOOD announce");
            var discoverydata = _discoverydata;
            if (discoverydata != null)
                Eldelin.SOOD.Connection.Instance.SendMessage(discoverydata, null, null);

            InternetDiscovery.Registration.AddOrUpdateDevice(string.Format("roonbridge/{0}",UniqueId), new string[] { "addr:__ADDR__" },
                new JDictionary
                {
                    {"machineId",    MachineId.GetMachineId().ToString()},
                    {"machineName",  Utils.MachineName + Utils.AppNameModifier},
                    {"osVersion",    Utils.OSVersion},
                    {"displayVersion", Debug.Version.DisplayValue},
                    {"isDev",        Utils.IsDevEnvironment}
                });

            InternetDiscovery.Registration.AddOrUpdateService(
                    string.Format("roonbridge/{0}",UniqueId), "com.roonlabs.roonbridge.tcp",
                    new[] { string.Format("tcp://{0}:{1}", "__LOCALADDR__", _server.BoundPort) },
                    null,
                    new JDictionary
                    {
                        {"protocolVersion", "1" }
                    });
        }

        /// <summary>
        /// Lazily loads the id from the "unique_id" setting; if it is missing or unparsable, a new
        /// Guid is generated and saved, with save failures ignored, so the id still holds for this
        /// process even when it cannot be persisted.
        /// </summary>
        public Guid UniqueId
        {
            get
            {
                if (_unique_id == Guid.Empty)
                {
                    var prop_id = new EldelinSettings("unique_id");
                    var stored = false;
                    if (prop_id.Exists)
                    {
                        try
                        {
                            _unique_id = Guid.Parse(prop_id.String);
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
                        try { prop_id.String = _unique_id.ToString(); }
                        catch { }
                    }
                }

                return _unique_id;
            }
        }

        private void Init()
        {
            // Tries each port in the range in order and keeps the first server whose Start
            // succeeds; a failed server is disposed and cleared before the next port.
            foreach (var port in ZalsabexPorts.ZalsabexBridgePortRange)
            {
                try
                {
                    _server = new RnetJsonServer();
                    _server.Start(port);
                    // The request handler is attached only after Start succeeds on this port.
                    _server.HandleRequest += OnRequest;
                    break;
                }
                catch
                {
                    _server.Dispose();
                    _server = null;
                }
            }

            var machineid = MachineId.GetMachineId();
            var machinename = Utils.MachineName + Utils.AppNameModifier;
            var osversion = Utils.OSVersion;

            // All values are strings: tcp_port is the bound port in text and is_dev is "1" or "0".
            var data = new Dictionary<string, string>();
            data["service_id"] = ZalsabexBridgeServiceId.ToString();
            data["unique_id"] = UniqueId.ToString();
            data["machine_id"] = machineid.ToString();
            data["machine_name"] = machinename;
            data["tcp_port"] = _server.BoundPort.ToString();
            data["os_version"] = osversion;
            data["display_version"] = Debug.Version.DisplayValue;
            data["protocol_version"] = "1";
            data["is_dev"] = Utils.IsDevEnvironment ? "1" : "0";
            _discoverydata = data;
            // Subscribed only after _discoverydata is assigned, so replies always have data to
            // send.
            Eldelin.SOOD.Connection.Instance.MessageReceived += ev_sood_message;

            _netreachability = NetworkReachability.Instance;
            _netreachability.ReachabilityChanged += ev_reachability_changed;
            SystemNotification.Instance.DidWake += ev_didwake;

            // Captures the current thread so Changed events are posted back to it, and ev_changed
            // walks _updates_subs there rather than on the thread that raised the event.
            var master_sync = CallingThread.Current;
            _updates.Changed += (r) =>
            {
                master_sync.Post(() => ev_changed());
            };

            // The first announcement happens only once the port and discovery data are known.
            Announce();
        }
        /// <summary>
        /// When updates are unsupported, the status holds only is_supported = false; otherwise it
        /// carries status, progress, both versions and the mode.
        /// </summary>
        private JDictionary GetStatus()
        {
            var res = new JDictionary();
            if (_updates.IsSupported)
            {
                res["is_supported"] = true;
                res["status"] = _updates.Status.ToString();
                res["progress"] = _updates.Progress;
                res["current_version"] = Debug.Version.ToJson();
                res["available_version"] = _updates.AvailableVersion.ToJson();
                res["update_mode"] = _updates.Mode.ToString();
            }
            else
            {
                res["is_supported"] = false;
            }
            return res;
        }

        /// <summary>
        /// Sends every subscriber a non-final "Changed" response, building a fresh status for each
        /// one.
        /// </summary>
        private void ev_changed()
        {
            foreach (var sub in _updates_subs)
            {
                var cx = sub.Item2;
                var response = new JDictionary();
                response["status"] = "Changed";
                response["updates"] = GetStatus();
                cx.RespondNonFinal(response);
            }
        }
        /// <summary>
        /// Dispatches on the "request" string; every case replies once, and only updates_subscribe
        /// replies non-final and keeps the context for later pushes.
        /// </summary>
        private void OnRequest(RnetJsonRequestContext cx, object request)
        {
            var requestname = request.GetOptString("request");
            var response = new JDictionary();
            switch (requestname)
            {
                case "updates_get":
                    response["status"] = "Success";
                    response["updates"] = GetStatus();
                    cx.Respond(response);
                    break;

                case "updates_subscribe":
                {
                    var sub_id = request.GetOptString("subscription_id");
                    response["status"] = "Success";
                    response["updates"] = GetStatus();
                    // Unlike unsubscribe, subscribe does not reject a missing subscription_id;
                    // when the client's context is Gone, every entry with this id and client id is
                    // removed.
                    _updates_subs.Add(Tuple.Create(sub_id, cx));
                    cx.Gone += (cx2) =>
                    {
                        _updates_subs.RemoveAll(x => x.Item1 == sub_id && x.Item2.ClientId == cx.ClientId);
                    };
                    cx.RespondNonFinal(response);
                    break;
                }

                case "updates_unsubscribe":
                {
                    var sub_id = request.GetOptString("subscription_id");
                    if (sub_id == null)
                    {
                        response["status"] = "InvalidRequest";
                        cx.Respond(response);
                        break;
                    }
                    // Removes all entries matching both the subscription id and this client's id,
                    // so a duplicated pair goes at once; zero removed gives NotFound.
                    var removed = _updates_subs.RemoveAll(x => x.Item1 == sub_id && x.Item2.ClientId == cx.ClientId);
                    if (removed == 0)
                    {
                        response["status"] = "NotFound";
                        cx.Respond(response);
                        break;
                    }
                    response["status"] = "Success";
                    cx.Respond(response);
                    break;
                }

                case "set_update_mode":
                {
                    var set_mode = request.GetOptString("mode");
                    // Any exception from parsing or saving the mode gives InvalidRequest, and the
                    // stored mode is then left unchanged.
                    try
                    {
                        _updates.Mode = set_mode.Parse<Updates.UpdateMode>();
                        _prop_update_mode.String = _updates.Mode.ToString();
                        response["status"] = "Success";
                        // Subscribers are told about the new mode before the caller gets its
                        // Success reply.
                        ev_changed();
                        cx.Respond(response);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteWarning("invalid set_update_mode request: " + ex);
                        response["status"] = "InvalidRequest";
                        cx.Respond(response);
                    }
                    break;
                }

                case "updates_check_for_updates":
                {
                    // Each update action below replies NotSupported when updates are unsupported,
                    // and otherwise replies Success after the Updates call returns.
                    if (!_updates.IsSupported)
                    {
                        response["status"] = "NotSupported";
                        cx.Respond(response);
                        break;
                    }
                    _updates.CheckForUpdates();
                    response["status"] = "Success";
                    cx.Respond(response);
                    break;
                }

                case "updates_download_and_install":
                {
                    if (!_updates.IsSupported)
                    {
                        response["status"] = "NotSupported";
                        cx.Respond(response);
                        break;
                    }
                    _updates.DownloadAndInstall();
                    response["status"] = "Success";
                    cx.Respond(response);
                    break;
                }

                case "updates_download_and_install_and_relaunch":
                {
                    if (!_updates.IsSupported)
                    {
                        response["status"] = "NotSupported";
                        cx.Respond(response);
                        break;
                    }
                    _updates.DownloadAndInstallAndRelaunch();
                    response["status"] = "Success";
                    cx.Respond(response);
                    break;
                }

                case "updates_relaunch":
                {
                    if (!_updates.IsSupported)
                    {
                        response["status"] = "NotSupported";
                        cx.Respond(response);
                        break;
                    }
                    _updates.Relaunch();
                    response["status"] = "Success";
                    cx.Respond(response);
                    break;
                }

                default:
                    // A missing or unknown request name is logged and answered with
                    // InvalidRequest.
                    Log.WriteWarning("[lantaliaserver] unrecognized request name '{0}'", requestname);
                    response["status"] = "InvalidRequest";
                    cx.Respond(response);
                    break;
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// A null version maps to null, so a status can carry a null version entry.
        /// </summary>
        public static JDictionary ToJson(this Version version)
        {
            if (version == null)
                return null;
            var r = new JDictionary();
            r["machine_value"] = version.MachineValue;
            r["branch"] = version.Branch;
            r["display_value"] = version.DisplayValue;
            return r;
        }
    }
}
