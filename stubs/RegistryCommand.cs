// Stand-in for the agent's framework (namespace dradaria.agent.framework.wmi.common): registry reads
// on a target host, which the agent makes through WMI's registry provider. Here they read the
// "registry" part of the host file of the connection's host (see HostFile and README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.wmi.common
{
    public class RegistryCommand
    {
        private static readonly string[] RootKeys =
        {
            "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS", "HKEY_CURRENT_CONFIG"
        };

        private WMIConnection m_connection;

        /// <summary>
        /// Set by the caller on a 64-bit host. The host file holds the 32-bit keys by their own paths
        /// below Wow6432Node, so the reads here are the same either way.
        /// </summary>
        public bool is64Bit;

        public RegistryCommand(WMIConnection connection)
        {
            m_connection = connection;
        }

        /// <summary>
        /// The paths of the keys below subKey, relative to it ("a", "a\b"): one level, or every level
        /// when recursive; none for a key that is not there.
        /// </summary>
        public ArrayList ListSubKeys(string rootKey, string subKey, bool recursive)
        {
            ArrayList result = new ArrayList();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string prefix = subKey.TrimEnd('\\') + "\\";
            foreach (KeyValuePair<string, JsonNode> key in Root(rootKey))
            {
                if (!key.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string[] parts = key.Key.Substring(prefix.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                int levels = recursive ? parts.Length : Math.Min(1, parts.Length);
                for (int i = 1; i <= levels; i++)
                {
                    string path = string.Join("\\", parts, 0, i);
                    if (seen.Add(path))
                    {
                        result.Add(path);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The value as text: null where the key or a value of the method's type is not there;
        /// WMIAccessDenyException for a key the host denies; InvalidParameterException for a method
        /// or root key not known. A path ending in a backslash reads that key.
        /// </summary>
        public WMIPropertyData GetData(string rootKey, string subKey, string valueName, string method)
        {
            WMIPropertyData result = new WMIPropertyData();
            string registryType;
            switch ((method ?? "").ToUpperInvariant())
            {
                case "GETSTRINGVALUE":
                    registryType = "REG_SZ";
                    result.DataType = AgentDataType.STRING;
                    break;
                case "GETEXPANDEDSTRINGVALUE":
                    registryType = "REG_EXPAND_SZ";
                    result.DataType = AgentDataType.STRING;
                    break;
                case "GETDWORDVALUE":
                    registryType = "REG_DWORD";
                    result.DataType = AgentDataType.UINT32;
                    break;
                case "GETQWORDVALUE":
                    registryType = "REG_QWORD";
                    result.DataType = AgentDataType.UINT64;
                    break;
                default:
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMIREG_003", method));
            }

            JsonNode key = Root(rootKey)[subKey.TrimEnd('\\')];
            if (key != null && key.GetValueKind() == JsonValueKind.String)
            {
                throw new WMIAccessDenyException(NLocalMsg.Get_Exception_String("AG_ERR_WMIREG_004", rootKey, subKey));
            }
            JsonObject value = key?[valueName] as JsonObject;
            JsonNode data = value?[registryType];
            if (data != null)
            {
                result.DataValue = data.GetValueKind() == JsonValueKind.String ? data.GetValue<string>() : data.ToJsonString();
            }
            return result;
        }

        private JsonObject Root(string rootKey)
        {
            if (Array.IndexOf(RootKeys, (rootKey ?? "").ToUpperInvariant()) < 0)
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMIREG_001", rootKey));
            }
            return m_connection.Host.Registry(rootKey) ?? new JsonObject();
        }
    }
}
