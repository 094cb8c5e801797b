// Stand-ins for the maker's cloud services, which can't be had here: each keeps and logs what it
// is given, and sends nothing.
using System.Collections.Generic;

using Eldelin.JSONExtensions;

namespace Eldelin.Client
{
    public static class InternetDiscovery
    {
        public static class Registration
        {
            public static readonly Dictionary<string, object[]> Devices = new Dictionary<string, object[]>();
            public static readonly Dictionary<string, object[]> Services = new Dictionary<string, object[]>();

            public static void AddOrUpdateDevice(string device_id, string[] addresses, JDictionary props)
            {
                Devices[device_id] = new object[] { addresses, props };
                Debug.WriteInfo("[cloud stand-in] device " + device_id + " " + string.Join(",", addresses) + " " + props);
            }

            public static void AddOrUpdateService(string device_id, string service, string[] urls, JDictionary secrets, JDictionary props)
            {
                Services[device_id + " " + service] = new object[] { urls, secrets, props };
                Debug.WriteInfo("[cloud stand-in] service " + service + " of " + device_id + " " + string.Join(",", urls) + " " + props);
            }
        }
    }

    public class DeviceMap
    {
        public static DeviceMap Instance { get; private set; }

        public string AppName { get; private set; }
        public string HostId { get; private set; }
        public JDictionary InstanceId { get; private set; }

        public static void InitInstance(string appname, string hostid, JDictionary instanceid)
        {
            Instance = new DeviceMap { AppName = appname, HostId = hostid, InstanceId = instanceid };
            Debug.WriteInfo("[cloud stand-in] device map " + appname + " " + hostid + " " + instanceid);
        }
    }

    public class ZalsabexPush
    {
        public static readonly ZalsabexPush Instance = new ZalsabexPush();

        public int RunningPeriod { get; private set; }

        public void Start(int running_period)
        {
            RunningPeriod = running_period;
            Debug.WriteInfo("[cloud stand-in] push started, period " + running_period + " ms");
        }
    }

    public static class ZalsabexPushCommonHelpers
    {
        public static ZalsabexPush Push { get; private set; }

        public static void InitInstance(ZalsabexPush push)
        {
            Push = push;
            Debug.WriteInfo("[cloud stand-in] push helpers");
        }
    }

    public static class ClientSupport
    {
        public static bool Enabled { get; private set; }

        public static void Init(bool enabled)
        {
            Enabled = enabled;
            Debug.WriteInfo("[cloud stand-in] client support " + enabled);
        }
    }
}
