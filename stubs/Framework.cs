// Stand-in for the agent's framework (namespace dradaria.agent.framework): the module base class,
// its logger and the request and response that the agent exchanges with a module.
using System;
using System.Collections;
using log4net;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Base of every scan module that the agent loads.
    /// </summary>
    public abstract class NBaseModule
    {
        protected string moduleName;

        protected AgentLog Logger;

        protected NBaseModule()
        {
            Logger = new AgentLog(LogManager.GetLogger(GetType()));
        }

        public abstract DTOResponse Execute(DTORequest taskParameter);
    }

    /// <summary>
    /// The agent's logger; hands every call on to log4net.
    /// </summary>
    public class AgentLog
    {
        private ILog m_log;

        public AgentLog(ILog log)
        {
            m_log = log;
        }

        public bool IsDebugEnabled
        {
            get { return m_log.IsDebugEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return m_log.IsInfoEnabled; }
        }

        public bool IsWarnEnabled
        {
            get { return m_log.IsWarnEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return m_log.IsErrorEnabled; }
        }

        public void Debug(object message)
        {
            m_log.Debug(message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            m_log.DebugFormat(format, args);
        }

        public void InfoFormat(string format, params object[] args)
        {
            m_log.InfoFormat(format, args);
        }

        public void WarnFormat(string format, params object[] args)
        {
            m_log.WarnFormat(format, args);
        }

        public void Error(object message)
        {
            m_log.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            m_log.Error(message, exception);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            m_log.ErrorFormat(format, args);
        }
    }

    /// <summary>
    /// Names of the task parameters that the agent itself sets.
    /// </summary>
    public static class Keys
    {
        public const string TARGET_URI = "TargetURI";

        public const string TASK_ID = "TaskID";
    }

    /// <summary>
    /// One task handed to a module: its id, its parameters, and whether this is its first scan.
    /// The agent hands the same request again for each later poll.
    /// </summary>
    public class DTORequest
    {
        private Hashtable m_taskParameter;
        private bool m_firstScan = true;

        public DTORequest(int taskID, Hashtable taskParameter)
        {
            TaskID = taskID;
            m_taskParameter = taskParameter;
        }

        public int TaskID { get; private set; }

        public Hashtable getTaskParameter()
        {
            return m_taskParameter;
        }

        public void SetTaskParameters(Hashtable taskParameter)
        {
            m_taskParameter = taskParameter;
        }

        public bool isFirstScan()
        {
            return m_firstScan;
        }

        public void setFirstScan(bool firstScan)
        {
            m_firstScan = firstScan;
        }
    }

    /// <summary>
    /// A module's answer: the cooked data nodes, or an error message with the task id and time.
    /// </summary>
    public class DTOResponse
    {
        public DTOResponse()
        {
            Data = new T_Data[0];
        }

        public DTOResponse(T_Data[] data)
        {
            Data = data;
        }

        public DTOResponse(string taskId, string localScanTime, string message)
        {
            Data = new T_Data[0];
            TaskID = taskId;
            LocalScanTime = localScanTime;
            Message = message;
        }

        public T_Data[] Data { get; private set; }

        public string TaskID { get; private set; }

        public string LocalScanTime { get; private set; }

        public string Message { get; private set; }
    }
}

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One data node sent to the server.
    /// </summary>
    public class T_Data
    {
        public int TaskID { get; set; }

        public string LocalScanTime { get; set; }

        public T_Cooked[] Cooked { get; set; }
    }

    /// <summary>
    /// One cooked value of a data node, named by its scan detail.
    /// </summary>
    public class T_Cooked
    {
        public string ScanDetail { get; set; }

        public string CookedData { get; set; }
    }
}

namespace dradaria.agent.framework.ca
{
    /// <summary>
    /// The account the agent uses on target hosts, from the settings AGENT_USERNAME and
    /// AGENT_PASSWORD (environment variables); unset gives null.
    /// </summary>
    public sealed class CredentialsConfig
    {
        public static readonly CredentialsConfig Instance = new CredentialsConfig();

        private CredentialsConfig()
        {
        }

        public string AgentUserName
        {
            get { return Environment.GetEnvironmentVariable("AGENT_USERNAME"); }
        }

        public string AgentPassword
        {
            get { return Environment.GetEnvironmentVariable("AGENT_PASSWORD"); }
        }
    }
}
