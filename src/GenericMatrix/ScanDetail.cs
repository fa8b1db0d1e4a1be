/*
 * Carries one parsed scan detail entry: a name, a recipe string and the AgentDataType its value is
 * reported as. It is a plain holder with no checks, so null strings pass through unchanged.
 */
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public sealed class ScanDetail
    {
        private string m_scanDetailName;
        private string m_scanDetailRecipe;
        private AgentDataType m_scanDetailType;
        
        public string ScanDetailName
        {
            get
            {
                return m_scanDetailName;
            }
            set
            {
                m_scanDetailName = value;
            }
        }

        public string ScanDetailRecipe
        {
            get
            {
                return m_scanDetailRecipe;
            }
            set
            {
                m_scanDetailRecipe = value;
            }
        }

        public AgentDataType ScanDetailType
        {
            get
            {
                return m_scanDetailType;
            }
            set
            {
                m_scanDetailType = value;
            }
        }
    }
}
