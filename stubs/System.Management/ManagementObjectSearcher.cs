// Stand-in for WMI: a query's class is the word after "from"; its one instance is the registry key
// HKEY_LOCAL_MACHINE\HARDWARE\WMI\<class>, whose values are the instance's properties.
// A class with no key has no instances; a property with no value reads as null.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the path, whereas in System.Management the path selects the WMI
        /// namespace that queries run against.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string query) : this(new ObjectQuery(query))
        {
        }

        /// <summary>
        /// This stub ignores the scope argument, so it reads the same registry location for any
        /// scope, whereas System.Management runs the query in the named namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) : this(new ObjectQuery(query))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, word => string.Equals(word, "from", StringComparison.OrdinalIgnoreCase));
            var instances = new List<ManagementObject>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\WMI\" + words[from + 1]))
            {
                if (key != null)
                {
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in key.GetValueNames())
                        properties[name] = key.GetValue(name);
                    instances.Add(new ManagementObject(properties));
                }
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
