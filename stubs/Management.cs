// Stand-in for WMI (namespace System.Management), which lives on the target host and is not to be
// had here: the query types that MatrixQueryProcessor calls, answered from the host file that
// HostFile reads.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum CimType
    {
        SInt8,
        UInt8,
        SInt16,
        UInt16,
        SInt32,
        UInt32,
        SInt64,
        UInt64,
        Real32,
        Real64,
        Boolean,
        String,
        DateTime
    }

    public enum ManagementStatus
    {
        Failed,
        AccessDenied,
        InvalidClass,
        InvalidNamespace,
        InvalidQuery
    }

    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    /// <summary>
    /// One namespace of a connected host.
    /// </summary>
    public class ManagementScope
    {
        internal ManagementScope(HostFile host, string namespacePath)
        {
            Host = host;
            NamespacePath = namespacePath;
        }

        internal HostFile Host { get; private set; }

        internal string NamespacePath { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private ManagementScope m_scope;
        private ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public EnumerationOptions Options { get; set; }

        /// <summary>
        /// Get never reads Options. It only hands the namespace and query text to the host file and
        /// wraps the list that comes back. The System.Management searcher instead runs the query
        /// through WMI with those options.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(m_scope.Host.Query(m_scope.NamespacePath, m_query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private PropertyDataCollection m_properties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return m_properties; }
        }
    }

    /// <summary>
    /// An instance's properties by name, in any letter case; null for a name it lacks.
    /// </summary>
    public class PropertyDataCollection
    {
        private Dictionary<string, PropertyData> m_properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A name the instance lacks gives null here. In System.Management, this indexer throws a
        /// ManagementException instead.
        /// </summary>
        public PropertyData this[string name]
        {
            get
            {
                PropertyData property;
                m_properties.TryGetValue(name, out property);
                return property;
            }
        }

        internal void Add(PropertyData property)
        {
            m_properties[property.Name] = property;
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value, CimType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        public CimType Type { get; private set; }
    }
}
