/*
 * Drives one matrix through a fetch-then-reduce cycle. Run by host name opens a WMIConnection on
 * the matrix's namespace, passes it to the connection overload, and disconnects it afterwards. The
 * connection overload checks its inputs, connects if needed, and calls the overridable FetchData
 * to fill each variable's CurValue list. It then reduces that list by ProcessType: Value keeps the
 * first item, and Sum replaces all items with one summed string. Errors are logged when the level
 * is enabled and raised as framework exception types with localized messages.
 */
using System;
using System.Text;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    /// <summary>
    /// The only constructor is protected, so instances come from subclasses, which must also
    /// override FetchData for Run to do anything.
    /// </summary>
    public class MatrixProcessor
    {
        /// <summary>
        /// Set once in the constructor and named after the runtime type, so log entries carry the
        /// subclass name rather than MatrixProcessor.
        /// </summary>
        protected AgentLog Logger;

        protected MatrixProcessor()
        {
            Logger = new AgentLog(LogManager.GetLogger(this.GetType()));
        }

        /// <summary>
        /// Entry point that owns the connection. Host name and matrix are checked before any
        /// connection is made. The finally block disconnects even when Connect or the inner Run
        /// throws.
        /// </summary>
        public void Run(string hostName, Matrix matrix)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Run: null or empty host name.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_INV_029"));
            }
            if (matrix == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Run: null reference to the matrix object.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_001"));
            }

            WMIConnection wmiConnection = null;

            try
            {
                // If the constructor throws, wmiConnection stays null and the finally block skips
                // Disconnect.
                wmiConnection = new WMIConnection(hostName, matrix.Namespace);
                wmiConnection.Connect();
                Run(wmiConnection, matrix);
            }
            finally
            {
                if (wmiConnection != null)
                {
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }
        }

        /// <summary>
        /// Works on a caller-owned connection and never disconnects it, so one connection can serve
        /// several matrices. A connection that is not yet connected is connected here.
        /// </summary>
        public void Run(WMIConnection wmiConnection, Matrix matrix)
        {
            if (wmiConnection == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Run: null reference to a wmi connection object.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_035: WMI"));
            }
            if (matrix == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Run: null reference to a matrix object.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_001"));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Run: start to process matrix {0} ", matrix.MatrixIndex);
            }

            if (!wmiConnection.IsConnected())
            {
                wmiConnection.Connect();
            }
            // FetchData must leave each variable's CurValue holding its raw items, which the
            // switch below reduces in place. Any other ProcessType, such as Count, matches no case
            // and leaves CurValue exactly as FetchData filled it.
            FetchData(wmiConnection, matrix);
            switch (matrix.ProcessType)
            {
                case MatrixProcessingType.Value:
                    ProcessValueData(matrix);
                    break;
                case MatrixProcessingType.Sum:
                    ProcessSumData(matrix);
                    break;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Run: ended.");
            }
        }

        /// <summary>
        /// Hook that fills the variables' CurValue lists from the connection. The base version
        /// throws, so Run on a class that does not override it fails after connecting.
        /// </summary>
        protected virtual void FetchData(WMIConnection wmiConnection, Matrix matrix)
        {
            throw new Exception("Derived class must override.");
        }

        /// <summary>
        /// Reduces each variable to a single item. An empty list throws
        /// WMINoInstanceFoundException. With more than one item, only item 0 is checked for null
        /// and kept. A single item passes through unchecked.
        /// </summary>
        private void ProcessValueData(Matrix matrix)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessValueData: Start to process value data in matrix {0}", matrix.MatrixIndex);
            }

            foreach (Variable var in matrix.Variables)
            {
                int dataCount = var.CurValue.Count;

                if (dataCount == 0)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessValueData: Varaible {0} has no instance data of property {1}", var.Name,
                                 var.PropertyName);
                    }
                    throw new WMINoInstanceFoundException("Variable " + var.Name + "has no instance data of property :" + var.Name);
                }
                else if (dataCount > 1)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(
                            "ProcessValueData: Variable {0} has {1} instance data of property {2}. Only first instance data will be kept.",
                            var.Name, dataCount, var.PropertyName);
                    }
                    if (var.CurValue[0] == null)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("ProcessValueData: Variable {0} has null data of property {1}",
                                     var.Name, var.PropertyName);
                        }
                        throw new WMINullPropertyValueException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_037", 2) + var.Name);
                    }
                    // Example: with 3 items, RemoveRange(1, 2) removes items 1 and 2 and leaves
                    // only CurValue[0].
                    var.CurValue.RemoveRange(1, dataCount - 1);
                }
            }
        }

        /// <summary>
        /// Replaces each variable's items with one string holding their total. The listed numeric
        /// types are summed. An empty list, String, Bool, DateTime or any unlisted type throws
        /// instead.
        /// </summary>
        private void ProcessSumData(Matrix matrix)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessSumData: Start to process sum data in matrix {0}", matrix.MatrixIndex);
            }

            foreach (Variable var in matrix.Variables)
            {
                int dataCount = var.CurValue.Count;

                if (dataCount == 0)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessSumData: Varaible {0} has no instance data of property {1}", var.Name,
                                 var.PropertyName);
                    }
                    throw new WMINullPropertyValueException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_037", 2) + var.PropertyName);
                }
                else if (dataCount > 0)
                {
                    StringBuilder strValMsg = new StringBuilder();

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "ProcessSumData: Variable {0} has {1} instances of data of property {2}",
                            var.Name, dataCount, var.PropertyName);
                    }
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ProcessSumData: Variable {0}'s data type is {1}", var.Name, var.DataType.ToString());
                    }
                    switch (var.DataType)
                    {
                        case AgentDataType.U1:
                        case AgentDataType.U2:
                        case AgentDataType.U3:
                        case AgentDataType.U4:
                        case AgentDataType.U5:
                        case AgentDataType.U6:
                        case AgentDataType.U7:
                        case AgentDataType.U8:
                        case AgentDataType.S9:
                        case AgentDataType.R16:
                        {
                            // The total is a long for the integer types and a double for R16.
                            long fieldSum = 0;
                            double realSum = 0;

                            for (int i = 0; i < dataCount; i++)
                            {
                                // A null item aborts the sum. CurValue is only rewritten after the
                                // loop, so on any throw the original items stay in place.
                                if (var.CurValue[i] == null)
                                {
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.ErrorFormat("ProcessSumData: Null value found. Variable = {0}, Property = {1}",
                                        var.Name, var.PropertyName);
                                    }
                                    throw new WMINullPropertyValueException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_037", 2) + var.Name);
                                }
                                try
                                {
                                    if (var.DataType == AgentDataType.R16)
                                    {
                                        // Each item is cast to string before conversion, so items
                                        // must already be strings, and Convert uses the current
                                        // culture's number format. Example: R16 items "1.5" and
                                        // "2.25" give realSum 3.75.
                                        realSum += Convert.ToDouble((string)var.CurValue[i]);
                                    }
                                    else
                                    {
                                        // Example: items "10", "20" and "12" give fieldSum 42. A
                                        // single item outside the long range makes Convert.ToInt64
                                        // throw OverflowException.
                                        fieldSum += Convert.ToInt64((string)var.CurValue[i]);
                                    }
                                }
                                catch (ArgumentException ex)
                                {
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.Error("ProcessSumData: ArgumentException", ex);
                                    }
                                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_038", 2) + var.Name);
                                }
                                catch (OverflowException ex)
                                {
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.Error("ProcessSumData: OverflowException", ex);
                                    }
                                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_039", 2) + var.Name);
                                }
                                catch (FormatException ex)
                                {
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.Error("ProcessSumData: FormatException", ex);
                                    }
                                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_040", 2) + var.Name);
                                }
                            }
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ProcessSumData: Sum = {0}", var.DataType == AgentDataType.R16 ? realSum : fieldSum);
                            }
                            // Removing every item and then appending the total leaves CurValue
                            // with exactly one string item. Convert.ToString formats it with the
                            // current culture.
                            var.CurValue.RemoveRange(0, dataCount);
                            var.CurValue.Add(var.DataType == AgentDataType.R16 ? Convert.ToString(realSum) : Convert.ToString(fieldSum));
                            break;
                        }
                        case AgentDataType.String:
                        case AgentDataType.Bool:
                        case AgentDataType.DateTime:
                        // Because default shares this block with the three named types, any data
                        // type not listed in the numeric group is rejected the same way.
                        default:
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("ProcessSumData:  Invalid data type found when process data sum. Variable = {0}, Property = {1}",
                                         var.Name, var.PropertyName);
                            }
                            throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_041", 2) + var.Name);
                        }
                    }
                }
            }
        }
    }
}
