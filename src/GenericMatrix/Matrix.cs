/*
 * Holds one parsed scan matrix: which WMI namespace and class to read, how to fetch and process
 * the results, and the variables, constraints and comparison strings that go with it. Scalar
 * settings are plain get/set properties. The three lists are created once per instance and exposed
 * through getter-only properties, so callers fill them in place rather than replacing them.
 */
using System.Collections.Specialized;
using System.Collections.ObjectModel;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public sealed class Matrix
    {
        private int m_matrixIndex;
        /// <summary>
        /// Starts as root\cimv2 until a caller sets Namespace; the backslash is escaped in the
        /// literal.
        /// </summary>
        private string m_wmiNamespace = "root\\cimv2";
        private string m_wmiClassName;
        /// <summary>
        /// Query and Value are the starting modes until they are set; FilterType has no initializer
        /// and starts at its enum's zero value.
        /// </summary>
        private MatrixImplMethod m_implMethod = MatrixImplMethod.Query;
        private MatrixProcessingType m_processType = MatrixProcessingType.Value;
        private MatrixFilterType m_filterType;
        /// <summary>
        /// These collections are never reassigned, so code such as SynchronizeVariableValue in WMI
        /// changes the Variable objects they hold without touching the collections themselves.
        /// </summary>
        private Collection<Variable> m_variables = new Collection<Variable>();
        private Collection<Constraint> m_constraints = new Collection<Constraint>();
        private StringCollection m_comparings = new StringCollection();

        public int MatrixIndex
        {
            get
            {
                return m_matrixIndex;
            }
            set
            {
                m_matrixIndex = value;
            }
        }
        public string Namespace
        {
            get
            {
                return m_wmiNamespace;
            }
            set
            {
                m_wmiNamespace = value;
            }
        }

        public string ClassName
        {
            get
            {
                return m_wmiClassName;
            }
            set
            {
                m_wmiClassName = value;
            }
        }

        public MatrixImplMethod ImplMethod
        {
            get
            {
                return m_implMethod;
            }
            set
            {
                m_implMethod = value;
            }
        }

        public MatrixProcessingType ProcessType
        {
            get
            {
                return m_processType;
            }
            set
            {
                m_processType = value;
            }
        }

        public MatrixFilterType FilterType
        {
            get
            {
                return m_filterType;
            }
            set
            {
                m_filterType = value;
            }
        }

        public Collection<Variable> Variables
        {
            get
            {
                return m_variables;
            }
        }

        public Collection<Constraint> Constraints
        {
            get
            {
                return m_constraints;
            }
        }

        public StringCollection Comparings
        {
            get
            {
                return m_comparings;
            }
        }
    }
}
