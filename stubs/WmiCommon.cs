// Stand-in for the agent's framework (namespace dradaria.agent.framework.wmi.common): data types,
// the connection to a target host and the helpers over the WMI stand-in (System.Management).
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// Types of scanned values and of scan details. Several names stand for one type: the
    /// parser's words, the names the delta code uses, and the names of summable WMI types.
    /// </summary>
    public enum AgentDataType
    {
        UNKNOWN = 0,
        BYTE = 2,
        WORD = 3,
        Boolean = 4,
        List = 5,
        Compare = 6,
        STRING = 7,
        TIMESTAMP = 9,
        INT8 = 10,
        UINT8 = 11,
        INT16 = 12,
        UINT16 = 13,
        INT32 = 14,
        UINT32 = 15,
        INT64 = 16,
        UINT64 = 17,
        DOUBLE = 18,
        PERCENTAGE = 19,
        RANGE = 20,

        BOOLEAN = Boolean,
        LIST = List,
        COMPARE = Compare,
        FLOAT = DOUBLE,

        Int8 = INT8,
        UInt8 = UINT8,
        Int16 = INT16,
        UInt16 = UINT16,
        Int32 = INT32,
        UInt32 = UINT32,
        Int64 = INT64,
        UInt64 = UINT64,

        U1 = INT8,
        U2 = UINT8,
        U3 = INT16,
        U4 = UINT16,
        U5 = INT32,
        U6 = UINT32,
        U7 = INT64,
        U8 = UINT64,
        S9 = BYTE,
        R16 = DOUBLE,
        String = STRING,
        Bool = Boolean,
        DateTime = TIMESTAMP,

        /// <summary>
        /// A registry value, which may hold any text.
        /// </summary>
        undefine = STRING
    }

    /// <summary>
    /// One scanned value as text, with its type.
    /// </summary>
    public class WMIPropertyData
    {
        public string DataValue { get; set; }

        public AgentDataType DataType { get; set; }
    }

    public static class WMIHelper
    {
        public enum OSArchitecture
        {
            x86BitOS,
            x64BitOS
        }

        /// <summary>
        /// The property's value as invariant text with its type; a boolean gives "1" or "0", and a
        /// null value stays null.
        /// </summary>
        public static WMIPropertyData ConvertWMIDataType(PropertyData propertyData)
        {
            WMIPropertyData result = new WMIPropertyData();
            switch (propertyData.Type)
            {
                case CimType.SInt8:
                    result.DataType = AgentDataType.INT8;
                    break;
                case CimType.UInt8:
                    result.DataType = AgentDataType.UINT8;
                    break;
                case CimType.SInt16:
                    result.DataType = AgentDataType.INT16;
                    break;
                case CimType.UInt16:
                    result.DataType = AgentDataType.UINT16;
                    break;
                case CimType.SInt32:
                    result.DataType = AgentDataType.INT32;
                    break;
                case CimType.UInt32:
                    result.DataType = AgentDataType.UINT32;
                    break;
                case CimType.SInt64:
                    result.DataType = AgentDataType.INT64;
                    break;
                case CimType.UInt64:
                    result.DataType = AgentDataType.UINT64;
                    break;
                case CimType.Real32:
                case CimType.Real64:
                    result.DataType = AgentDataType.DOUBLE;
                    break;
                case CimType.Boolean:
                    result.DataType = AgentDataType.Boolean;
                    break;
                case CimType.DateTime:
                    result.DataType = AgentDataType.TIMESTAMP;
                    break;
                default:
                    result.DataType = AgentDataType.STRING;
                    break;
            }

            if (propertyData.Value is bool)
            {
                result.DataValue = (bool)propertyData.Value ? "1" : "0";
            }
            else if (propertyData.Value != null)
            {
                result.DataValue = Convert.ToString(propertyData.Value, CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// 64-bit when the host's Win32_OperatingSystem.OSArchitecture names 64 bits; a host that
        /// does not tell counts as 32-bit.
        /// </summary>
        public static OSArchitecture GetOSArchitecture(string hostName, string userName, string password)
        {
            WMIConnection connection = new WMIConnection(hostName, "root\\cimv2");
            connection.UserName = userName;
            connection.Password = password;
            connection.Connect();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(connection.WMIScope,
                    new ObjectQuery("Select OSArchitecture From Win32_OperatingSystem"));
                foreach (ManagementObject os in searcher.Get())
                {
                    PropertyData architecture = os.Properties["OSArchitecture"];
                    if (architecture != null && Convert.ToString(architecture.Value).Contains("64"))
                    {
                        return OSArchitecture.x64BitOS;
                    }
                }
            }
            catch (ManagementException)
            {
            }
            finally
            {
                connection.Disconnect();
            }
            return OSArchitecture.x86BitOS;
        }
    }

    /// <summary>
    /// A connection to one host. The namespace may change while it is connected; each scope
    /// handed out is in the namespace that is set at that time.
    /// </summary>
    public class WMIConnection
    {
        private HostFile m_host;

        public WMIConnection()
        {
            TargetNamespace = "root\\cimv2";
        }

        public WMIConnection(string hostName, string wmiNamespace)
        {
            HostName = hostName;
            TargetNamespace = wmiNamespace;
        }

        public string HostName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string TargetNamespace { get; set; }

        public ManagementScope WMIScope
        {
            get { return new ManagementScope(m_host, TargetNamespace); }
        }

        internal HostFile Host
        {
            get { return m_host; }
        }

        /// <summary>
        /// Reaches the host with the credentials set: WMIUnreachableException where there is no
        /// such host, WMIAccessDenyException where it refuses them.
        /// </summary>
        public void Connect()
        {
            try
            {
                m_host = HostFile.Load(HostName, UserName, Password);
            }
            catch (COMException)
            {
                throw new WMIUnreachableException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_005", HostName));
            }
            catch (UnauthorizedAccessException)
            {
                throw new WMIAccessDenyException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_004", HostName));
            }
        }

        public bool IsConnected()
        {
            return m_host != null;
        }

        public void Disconnect()
        {
            m_host = null;
        }
    }
}
