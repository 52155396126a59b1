// Stand-in for WMI (System.Management). WMI is a Windows host service that Mono does not implement
// (its System.Management throws NotImplementedException). This assembly keeps only the members that
// CalraTor.TcpHelper.MappedDrivers calls; a query finds no objects, so this machine has no mapped drives.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options) { Path = path; Options = options; }
        public string Path { get; private set; }
        public ConnectionOptions Options { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Only sets the flag in this stub; the real ManagementScope opens a connection to the WMI
        /// namespace and can fail.
        /// </summary>
        public void Connect() { IsConnected = true; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public object this[string propertyName] { get { return properties[propertyName]; } }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects = new List<ManagementObject>();
        public int Count { get { return objects.Count; } }
        public IEnumerator<ManagementObject> GetEnumerator() { return objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { Scope = scope; Query = query; }
        public ManagementScope Scope { get; private set; }
        public ObjectQuery Query { get; private set; }
        /// <summary>
        /// Always returns an empty collection here, whatever the query; the real searcher runs the
        /// query against WMI.
        /// </summary>
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(); }
    }
}
