/*
 * Describes one named matrix constraint: a name, a value string, a constraint type and a padding
 * type. These can be set one by one through the properties or all at once through the
 * four-argument constructor.
 */
namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public class Constraint
    {
        private string m_constraintName;
        private string m_constraintValue;        
        private MatrixConstraintType m_constraintType;
        /// <summary>
        /// Padding starts as Invalid, so an instance built with the parameterless constructor and
        /// never given a padding type reports Invalid. The type field has no initializer and starts
        /// at the enum's zero value.
        /// </summary>
        private MatrixConstraintPaddingType m_constraintPaddingType = MatrixConstraintPaddingType.Invalid;

        public Constraint()
        {

        }
        /// <summary>
        /// Copies all four arguments as given, with no checks, so a null name or value passes
        /// straight through.
        /// </summary>
        public Constraint(string constraintName, string constraintValue, MatrixConstraintType constraintType, MatrixConstraintPaddingType constraintPaddingType)
        {
            m_constraintName = constraintName;
            m_constraintValue = constraintValue;
            m_constraintType = constraintType;
            m_constraintPaddingType = constraintPaddingType;
        }

        public string ConstraintName
        {
            get
            {
                return m_constraintName;
            }
            set
            {
                m_constraintName = value;
            }
        }
        public string ConstraintValue
        {
            get
            {
                return m_constraintValue;
            }
            set
            {
                m_constraintValue = value;
            }
        }

        public MatrixConstraintType ConstraintType
        {
            get
            {
                return m_constraintType;
            }
            set
            {
                m_constraintType = value;
            }
        }

        public MatrixConstraintPaddingType ConstraintPaddingType
        {
            get
            {
                return m_constraintPaddingType;
            }
            set
            {
                m_constraintPaddingType = value;
            }
        }

    }
}
