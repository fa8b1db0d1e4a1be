// Stand-in for the agent's framework (namespace dradaria.agent.framework.exception): the errors a
// module raises. Each one derives straight from GenericException.
using System;

namespace dradaria.agent.framework.exception
{
    public class GenericException : Exception
    {
        public GenericException(string message) : base(message)
        {
        }
    }

    public class InvalidParameterException : GenericException
    {
        public InvalidParameterException(string message) : base(message)
        {
        }
    }

    public class WMIAccessDenyException : GenericException
    {
        public WMIAccessDenyException(string message) : base(message)
        {
        }
    }

    public class WMIUnreachableException : GenericException
    {
        public WMIUnreachableException(string message) : base(message)
        {
        }
    }

    public class WMINoInstanceFoundException : GenericException
    {
        public WMINoInstanceFoundException(string message) : base(message)
        {
        }
    }

    public class WMINullPropertyValueException : GenericException
    {
        public WMINullPropertyValueException(string message) : base(message)
        {
        }
    }

    public class WMIRecipeMathLogicOpException : GenericException
    {
        public WMIRecipeMathLogicOpException(string message) : base(message)
        {
        }
    }

    public class WaitForNextPollingException : GenericException
    {
        public WaitForNextPollingException(string message) : base(message)
        {
        }
    }

    public class COMExceptionSpecialHandlingRequired : GenericException
    {
        public COMExceptionSpecialHandlingRequired(string message) : base(message)
        {
        }
    }
}
