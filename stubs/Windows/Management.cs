// Stand-in for System.Management (WMI), which is part of Windows; Mono's copy throws
// NotImplementedException. Only the members that SelbeRia calls.
//
// Queries are answered from WmiRepository.json in the program's folder, read on each query:
//   { "root\\cimv2": { "Win32_Process": [ { "Name": "explorer.exe", "ProcessId": 4120, ... } ] } }
// that is namespace, class, then the instances with their property values (JSON text, true/false,
// whole numbers as UInt32, arrays of text). WQL: SELECT * | names FROM Class
// [WHERE Prop = 'v' | "v" | True]. A property that the query did not select is not there to read.
//
// Methods: Win32_Process GetOwner answers from the instance's "GetOwner": { "User", "Domain" };
// Win32_NetworkAdapterConfiguration SetDNSServerSearchOrder stores the list as the instance's
// DNSServerSearchOrder in the repository, EnableDHCP sets its DHCPEnabled to true there, and
// SetDynamicDNSRegistration returns 0;
// StdRegProv in root\default does its registry methods on Microsoft.Win32.Registry.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default = 0,
        Impersonate = 3
    }

    public enum CimType
    {
        None = 0,
        String = 8,
        UInt8 = 17,
        UInt32 = 19
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            // "\\.\root\CIMV2" is the namespace root\CIMV2 on this machine.
            NamespacePath = Regex.Replace(path, @"^\\\\[^\\]+\\", "");
        }

        internal string NamespacePath { get; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        /// <summary>
        /// A class name alone selects every property of that class.
        /// </summary>
        public SelectQuery(string classNameOrQuery)
            : base(Regex.IsMatch(classNameOrQuery, @"^\s*select\s", RegexOptions.IgnoreCase) ? classNameOrQuery : "SELECT * FROM " + classNameOrQuery)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*('(?<value>(\\.|[^'\\])*)'|""(?<value>[^""]*)""|(?<value>\w+)))?\s*$", RegexOptions.IgnoreCase);

        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string query) : this(new ObjectQuery(query))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(@"root\cimv2", null), query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + _query.QueryString);
            }
            string className = match.Groups["class"].Value;
            string properties = match.Groups["properties"].Value.Trim();
            string[] selected = properties == "*" ? null : properties.Split(',').Select(p => p.Trim()).ToArray();
            string value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");

            List<ManagementObject> found = new List<ManagementObject>();
            JArray instances = Repository.Instances(Repository.Load(), _scope.NamespacePath, className);
            for (int i = 0; i < instances.Count; i++)
            {
                JObject instance = (JObject)instances[i];
                if (match.Groups["property"].Success && !string.Equals(instance.GetValue(match.Groups["property"].Value, StringComparison.OrdinalIgnoreCase)?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                IEnumerable<string> names = selected ?? instance.Properties().Where(p => p.Value.Type != JTokenType.Object).Select(p => p.Name);
                ManagementObject item = new ManagementObject(_scope.NamespacePath, className, i);
                foreach (string name in names)
                {
                    item[name] = Repository.ToValue(instance.GetValue(name, StringComparison.OrdinalIgnoreCase));
                }
                found.Add(item);
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool IsArray
        {
            get { return Value is Array; }
        }

        public CimType Type
        {
            get
            {
                Type type = Value is Array array ? array.GetType().GetElementType() : Value?.GetType();
                if (type == typeof(string))
                {
                    return CimType.String;
                }
                if (type == typeof(byte))
                {
                    return CimType.UInt8;
                }
                return type == typeof(uint) ? CimType.UInt32 : CimType.None;
            }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_owner[propertyName]); }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                {
                    throw new KeyNotFoundException("Not found");
                }
                return value;
            }
            set
            {
                _properties[propertyName] = value;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            this[propertyName] = propertyValue;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _namespacePath;
        private readonly string _className;
        private readonly int _index;

        internal ManagementObject(string namespacePath, string className, int index)
        {
            _namespacePath = namespacePath;
            _className = className;
            _index = index;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The form whose arguments are an array: GetOwner fills it with the user and the domain.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName == "GetOwner")
            {
                JObject owner = Repository.Instances(Repository.Load(), _namespacePath, _className)[_index]["GetOwner"] as JObject;
                if (owner == null)
                {
                    return 2u;
                }
                args[0] = owner["User"]?.ToString();
                args[1] = owner["Domain"]?.ToString();
                return 0u;
            }
            return InvokeMethod(methodName, null, null)["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            if (_className == "StdRegProv")
            {
                StdRegProv.Invoke(methodName, inParameters, result);
                return result;
            }
            switch (methodName)
            {
                case "SetDNSServerSearchOrder":
                    JObject repository = Repository.Load();
                    Repository.Instances(repository, _namespacePath, _className)[_index]["DNSServerSearchOrder"] = new JArray((string[])inParameters["DNSServerSearchOrder"]);
                    Repository.Save(repository);
                    break;
                case "EnableDHCP":
                    JObject dhcpRepository = Repository.Load();
                    Repository.Instances(dhcpRepository, _namespacePath, _className)[_index]["DHCPEnabled"] = true;
                    Repository.Save(dhcpRepository);
                    break;
                case "SetDynamicDNSRegistration":
                    break;
                default:
                    throw new NotSupportedException("The stand-in has no method " + _className + "." + methodName);
            }
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(scope.NamespacePath, path.Path, -1)
        {
        }
    }

    internal static class Repository
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WmiRepository.json"); }
        }

        internal static JObject Load()
        {
            lock (_lock)
            {
                return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
            }
        }

        internal static void Save(JObject repository)
        {
            lock (_lock)
            {
                File.WriteAllText(FilePath, repository.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// The instances of a class; names of namespaces and classes are compared without case.
        /// </summary>
        internal static JArray Instances(JObject repository, string namespacePath, string className)
        {
            JObject classes = repository.GetValue(namespacePath, StringComparison.OrdinalIgnoreCase) as JObject;
            return classes?.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
        }

        internal static object ToValue(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    return (uint)token;
                case JTokenType.Array:
                    return token.Select(x => x.ToString()).ToArray();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// WMI's registry provider: hDefKey names the hive, sSubKeyName the key, sValueName the
    /// value. ReturnValue is 0 on success, 1 for a missing value, 2 for a missing key.
    /// </summary>
    internal static class StdRegProv
    {
        internal static void Invoke(string methodName, ManagementBaseObject inParameters, ManagementBaseObject result)
        {
            RegistryKey hive = OpenHive(Convert.ToUInt32(inParameters["hDefKey"]));
            string keyPath = (string)inParameters["sSubKeyName"];
            if (methodName == "CreateKey")
            {
                hive?.CreateSubKey(keyPath)?.Dispose();
                result["ReturnValue"] = hive == null ? 2u : 0u;
                return;
            }

            using (RegistryKey key = hive?.OpenSubKey(keyPath, methodName == "SetStringValue"))
            {
                object value = key == null || methodName.StartsWith("Enum") ? null : key.GetValue((string)inParameters["sValueName"]);
                switch (methodName)
                {
                    case "EnumKey":
                        result["sNames"] = key?.GetSubKeyNames();
                        break;
                    case "EnumValues":
                        result["sNames"] = key?.GetValueNames();
                        break;
                    case "GetStringValue":
                        result["sValue"] = value as string;
                        break;
                    case "GetDWORDValue":
                        result["uValue"] = value is int ? (object)unchecked((uint)(int)value) : null;
                        break;
                    case "GetBinaryValue":
                        result["uValue"] = value as byte[];
                        break;
                    case "SetStringValue":
                        key?.SetValue((string)inParameters["sValueName"], (string)inParameters["sValue"]);
                        break;
                    default:
                        throw new NotSupportedException("The stand-in has no method StdRegProv." + methodName);
                }
                result["ReturnValue"] = key == null ? 2u : value == null && methodName.StartsWith("Get") ? 1u : 0u;
            }
        }

        private static RegistryKey OpenHive(uint hDefKey)
        {
            switch (hDefKey)
            {
                case 0x80000000:
                    return Registry.ClassesRoot;
                case 0x80000001:
                    return Registry.CurrentUser;
                case 0x80000002:
                    return Registry.LocalMachine;
                case 0x80000003:
                    return Registry.Users;
                default:
                    return null;
            }
        }
    }
}
