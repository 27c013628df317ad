// Stand-in for WMI (System.Management), which Mono doesn't implement: "Select * From Win32_Share [Where Name = '…']"
// on \\server\root\cimv2 answers the shares of that server from the share table (stubs/Shares.cs), each with
// its "name" and "path". A server that has no share there is unreachable, as WMI answers for one that is down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
            Options = options;
        }

        public string Path { get; private set; }
        public ConnectionOptions Options { get; set; }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here. WMI's
            // ManagementBaseObject throws ManagementException instead.
            get { return m_Properties[propertyName]; }
            internal set { m_Properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope m_Scope;
        private readonly SelectQuery m_Query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            m_Scope = scope;
            m_Query = query;
        }

        /// <summary>
        /// The scope's Options are ignored, and only a "Where Name" clause of the query is read.
        /// WMI connects with those credentials and evaluates the whole WQL query, including the
        /// class named in it.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string server = m_Scope.Path.TrimStart('\\').Split('\\')[0];
            List<string[]> shares = DDC_Extented.GetNetShares.ReadShareTable(server).ToList();
            if (shares.Count == 0)
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)");
            }
            Match name = Regex.Match(m_Query.QueryString, @"Where\s+Name\s*=\s*'((?:\\'|[^'])*)'", RegexOptions.IgnoreCase);
            if (name.Success)
            {
                shares = shares.Where(row => string.Equals(row[1], name.Groups[1].Value.Replace("\\'", "'"), StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return new ManagementObjectCollection(shares.Select(row => new ManagementObject { ["name"] = row[1], ["path"] = row[2] }).ToList());
        }
    }
}
