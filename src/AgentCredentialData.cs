/*
 * Holds a user name and password pair as plain settable properties with no validation, so either
 * value stays null until it is assigned.
 */
namespace dradaria.agent.module.GenericWMIModule
{
    public class AgentCredentialData
    {
        private string m_userName;
        private string m_password;

        public string UserName
        {
            get
            {
                return m_userName;
            }
            set
            {
                m_userName = value;
            }
        }

        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }
    }
}
