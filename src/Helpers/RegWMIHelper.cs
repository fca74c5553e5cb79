/*
 * Reads and writes the local Windows Registry through the WMI StdRegProv class instead of the
 * Microsoft.Win32 Registry API. Each method opens its own WMI connection with impersonation, binds
 * to StdRegProv, fills that method's input object with the hive (hDefKey), the key path
 * (sSubKeyName) and, where needed, a value name, then calls InvokeMethod and reads one output
 * property. No state is kept between calls, so the methods can be called in any order. When the
 * connection is not made or the output property is missing or of another type, the methods return
 * an empty list, null or 0.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    public static class RegWMIHelper
    {
        /// <summary>
        /// Lists the names of the subkeys of a key in the Registry.
        /// </summary>
        /// <param name="root">The root of the key search. This can be either: 0x80000000 for HKEY_CLASSES_ROOT , 0x80000001 for HKEY_CURRENT_USER, 0x80000002 for HKEY_LOCAL_MACHINE, 0x80000003 for HKEY_USERS. OR 2147483648 <-> 2147483651 respectively</param>
        /// <param name="path">This is the path of the key whose subkeys are listed. A path will look similar to "SOFTWARE\Vendor\Product"</param>
        public static System.Collections.Generic.List<string> GetRegKeys(in uint root, string path)
        {
            // The list comes back empty when the scope does not connect or the key lists no
            // subkeys.
            System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
            ConnectionOptions connection = new ConnectionOptions();
            // With Impersonate, the provider acts under the caller's identity, so Registry access
            // follows the calling user's rights.
            connection.Impersonation = ImpersonationLevel.Impersonate;
            // The "." server name means the local machine, and StdRegProv is looked up in the
            // root\default namespace.
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            // If the session is not connected after this call, the IsConnected check below skips
            // the Registry work and the empty list is returned.
            scope.Connect();

            if (scope.IsConnected)
            {
                // StdRegProv's methods are called on the class itself, so no instance of it is
                // fetched.
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("EnumKey"))
                {
                    // The indexer sets the same input properties that SetPropertyValue sets in the
                    // other methods. For example, a root of 0x80000002 with "SOFTWARE" lists the
                    // subkeys of HKEY_LOCAL_MACHINE\SOFTWARE.
                    parameters[@"hDefKey"] = root;
                    parameters[@"sSubKeyName"] = path;

                    // InvokeMethod returns an object that holds the method's output parameters,
                    // and the using block disposes it after sNames is read.
                    using (ManagementBaseObject result = registry.InvokeMethod("EnumKey", parameters, null))
                    {
                        // The as cast gives null when sNames holds no string array, and the null
                        // check then leaves the list empty.
                        string[] subKeyNames = result.Properties["sNames"].Value as string[];
                        if (subKeyNames != null)
                        {
                            foreach (string subKeyName in subKeyNames)
                                keys.Add(subKeyName);
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns the string stored under valueName, or null when there is no connection, the
        /// value is missing or the output holds no string.
        /// </summary>
        public static string GetRegStringValue(uint root, string path, string valueName)
        {
            string val = null;
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("GetStringValue"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", path);
                    parameters.SetPropertyValue("sValueName", valueName);

                    using (ManagementBaseObject result = registry.InvokeMethod("GetStringValue", parameters, null))
                    {
                        // The check that sValue has the CIM string type keeps val null for any
                        // other output.
                        if (result != null && result.Properties["sValue"].Value != null && result.Properties["sValue"].Type == CimType.String)
                        {
                            val = result.Properties["sValue"].Value as string;
                        }
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Asks StdRegProv to create keyPath under root. The output object is not read, so the
        /// caller gets no sign of whether the key was created.
        /// </summary>
        public static void CreateRegKey(uint root, string keyPath)
        {
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("CreateKey"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", keyPath);

                    using (ManagementBaseObject result = registry.InvokeMethod("CreateKey", parameters, null))
                    {
                        // Returning inside the using blocks still disposes result, parameters and
                        // registry.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Writes value under valueName in the key at path. As with CreateRegKey, the output object
        /// is discarded without being examined.
        /// </summary>
        public static void SetRegStringValue(uint root, string path, string valueName, string value)
        {
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("SetStringValue"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", path);
                    parameters.SetPropertyValue("sValueName", valueName);
                    parameters.SetPropertyValue("sValue", value);

                    using (ManagementBaseObject result = registry.InvokeMethod("SetStringValue", parameters, null))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a DWORD through GetDWORDValue. A result of 0 can mean a stored 0, a missing value
        /// or a failed connection.
        /// </summary>
        public static Int64 GetRegLongValue(uint root, string path, string valueName)
        {
            Int64 val = 0;
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("GetDWORDValue"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", path);
                    parameters.SetPropertyValue("sValueName", valueName);

                    using (ManagementBaseObject result = registry.InvokeMethod("GetDWORDValue", parameters, null))
                    {
                        // The type test against CimType.UInt32 makes sure the boxed object is a
                        // UInt32 before it is unboxed.
                        if (result != null && result.Properties["uValue"].Value != null && result.Properties["uValue"].Type == CimType.UInt32)
                        {
                            // The value has to be unboxed as UInt32 first, because a direct
                            // (Int64) cast of the boxed value would throw InvalidCastException.
                            // Widening to Int64 keeps large DWORDs positive, so 0xFFFFFFFF becomes
                            // 4294967295 and not -1.
                            val = (UInt32)result.Properties["uValue"].Value;
                        }
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Returns the raw bytes of a binary value, or null when there is no connection, the value
        /// is missing or the output is not a byte array.
        /// </summary>
        public static Byte[] GetRegBytesValue(uint root, string path, string valueName)
        {
            byte[] byteValues = null;
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("GetBinaryValue"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", path);
                    parameters.SetPropertyValue("sValueName", valueName);

                    using (ManagementBaseObject result = registry.InvokeMethod("GetBinaryValue", parameters, null))
                    {
                        // IsArray together with CimType.UInt8 confirms that the boxed value is a
                        // byte array, so the cast below does not throw.
                        if (result != null && result.Properties["uValue"].Value != null && result.Properties["uValue"].IsArray && result.Properties["uValue"].Type == CimType.UInt8)
                        {
                            byteValues = (byte[])result.Properties["uValue"].Value;
                        }
                    }
                }
            }

            return byteValues;
        }

        /// <summary>
        /// Lists the names of the values stored directly in keyPath. Subkeys are not included.
        /// </summary>
        public static List<string> GetRegKeyValueNames(uint root, string keyPath)
        {
            List<string> names = new List<string>();
            ConnectionOptions connection = new ConnectionOptions();
            connection.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\" + "." + @"\root\default", connection);
            scope.Connect();

            if (scope.IsConnected)
            {
                ManagementPath regPath = new ManagementPath("StdRegProv");
                using (ManagementClass registry = new ManagementClass(scope, regPath, null))
                using (ManagementBaseObject parameters = registry.GetMethodParameters("EnumValues"))
                {
                    parameters.SetPropertyValue("hDefKey", root);
                    parameters.SetPropertyValue("sSubKeyName", keyPath);

                    using (ManagementBaseObject result = registry.InvokeMethod("EnumValues", parameters, null))
                    {
                        // The as cast gives null when sNames holds no string array.
                        string[] names_from_api = result.Properties["sNames"].Value as string[];

                        // Only a non-empty array is copied, so a key with no values gives the same
                        // empty list as a missing key or a failed connection.
                        if (result != null && result.Properties["sNames"].IsArray && result.Properties["sNames"].Value != null && names_from_api != null && names_from_api.Length > 0)
                        {
                            foreach (string name in names_from_api)
                            {
                                names.Add(name);
                            }
                        }
                    }
                }
            }
            // The caller gets a new list on every call, so changes to it do not affect later
            // results.
            return names;
        }
    }
}
