// Stand-in for WMI (System.Management), a Windows service that Mono does not provide: the members
// globalclass.getNetworkInfo calls. Win32_NetworkAdapterConfiguration is answered from this
// machine's own network state, one object per adapter in /sys/class/net.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public void Connect()
        {
        }
    }

    class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
        }
    }

    class ManagementObject
    {
        private Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
            set { m_properties[propertyName] = value; }
        }
    }

    class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        /// <summary>
        /// DefaultIPGateway comes from the default routes (destination 0) in /proc/net/route,
        /// null where an adapter has none.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Dictionary<string, List<string>> gateways = new Dictionary<string, List<string>>();
            string[] routes = File.ReadAllLines("/proc/net/route");
            for (int i = 1; i < routes.Length; i++)
            {
                string[] fields = routes[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 2 && fields[1] == "00000000")
                {
                    // The gateway is written as a little-endian hex word.
                    byte[] ip = BitConverter.GetBytes(Convert.ToUInt32(fields[2], 16));
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(ip);
                    if (!gateways.ContainsKey(fields[0]))
                        gateways[fields[0]] = new List<string>();
                    gateways[fields[0]].Add(string.Join(".", ip));
                }
            }

            List<ManagementObject> adapters = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/sys/class/net"))
            {
                string name = Path.GetFileName(dir);
                ManagementObject adapter = new ManagementObject();
                adapter["DefaultIPGateway"] = gateways.ContainsKey(name) ? gateways[name].ToArray() : null;
                adapters.Add(adapter);
            }
            return adapters;
        }
    }
}
