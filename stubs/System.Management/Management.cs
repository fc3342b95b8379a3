// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException. Its repository is the JSON
// file named by the environment variable WMI_REPOSITORY, {"<class>": [{<property>: <value>, …}], …}; no file: empty.
// JSON true/false come back as bool, numbers as uint, arrays as string[]. The methods that core calls change the
// instance and save the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class InvokeMethodOptions { }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly Repository repository;
        private readonly string className;

        internal ManagementObject(Repository repository, string className)
        {
            this.repository = repository;
            this.className = className;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Any property name can be set on this empty object, whereas the in-parameters object
            // from WMI holds only the method's declared parameters and throws ManagementException
            // for other names.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// args is ignored here and 0 is always returned, unlike WMI, which passes args to the
        /// method and returns the method's own return value.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            InvokeMethod(methodName, null, null);
            return 0u;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            switch (className + "." + methodName)
            {
                case "Win32_Printer.SetDefaultPrinter":
                    foreach (ManagementObject printer in repository.instances(className)) printer["Default"] = printer == this;
                    break;
                case "Win32_NetworkAdapterConfiguration.EnableDHCP":
                    this["DHCPEnabled"] = true;
                    break;
                case "Win32_NetworkAdapterConfiguration.EnableStatic":
                    this["IPAddress"] = inParameters["IPAddress"];
                    this["IPSubnet"] = inParameters["SubnetMask"];
                    this["DHCPEnabled"] = false;
                    break;
                case "Win32_NetworkAdapterConfiguration.SetGateways":
                    this["DefaultIPGateway"] = inParameters["DefaultIPGateway"];
                    this["GatewayCostMetric"] = inParameters["GatewayCostMetric"];
                    break;
                case "Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder":
                    this["DNSServerSearchOrder"] = inParameters["DNSServerSearchOrder"];
                    break;
                default:
                    throw new NotSupportedException(className + " has no method " + methodName);
            }
            repository.save();
            // This stub returns null where WMI returns an object carrying the method's
            // out-parameters and ReturnValue.
            return null;
        }
    }

    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public List<ManagementObject> GetInstances()
        {
            return Repository.load().instances(path);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        // Only "SELECT * FROM <class>" queries.
        public List<ManagementObject> Get()
        {
            return Repository.load().instances(queryString.Split(' ').Last());
        }
    }

    class Repository
    {
        private static readonly string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        private readonly Dictionary<string, List<ManagementObject>> classes = new Dictionary<string, List<ManagementObject>>(StringComparer.OrdinalIgnoreCase);

        public static Repository load()
        {
            var repository = new Repository();
            if (!File.Exists(file)) return repository;
            foreach (JsonProperty wmiClass in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
            {
                List<ManagementObject> instances = repository.instances(wmiClass.Name);
                foreach (JsonElement instance in wmiClass.Value.EnumerateArray())
                {
                    var managementObject = new ManagementObject(repository, wmiClass.Name);
                    foreach (JsonProperty property in instance.EnumerateObject()) managementObject[property.Name] = value(property.Value);
                    instances.Add(managementObject);
                }
            }
            return repository;
        }

        private static object value(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return element.GetUInt32();
                case JsonValueKind.Array: return element.EnumerateArray().Select(item => item.ToString()).ToArray();
                case JsonValueKind.Null: return null;
                default: return element.GetString();
            }
        }

        public List<ManagementObject> instances(string className)
        {
            if (!classes.ContainsKey(className)) classes[className] = new List<ManagementObject>();
            return classes[className];
        }

        public void save()
        {
            File.WriteAllText(file, JsonSerializer.Serialize(classes.ToDictionary(c => c.Key, c => c.Value.Select(o => o.properties))));
        }
    }
}
