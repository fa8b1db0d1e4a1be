/*
 * Runs a WMI scan task for the agent. Execute calls ExecuteWMITask, which on the first scan parses
 * matrices and scan details from the task parameters and caches them back into the request, then
 * runs them through MatrixController over a fresh WMIConnection. GenerateDTOResponse packs the
 * report rows into T_Data nodes, and SynchronizeVariableValue then moves each delta variable's
 * current value into its old value for the next poll. Failures become DTOResponse error strings
 * prefixed with 102, 103 or 201. Two exceptions drive retries in Execute:
 * WaitForNextPollingException triggers an immediate delta run, and a COM-looking failure on the
 * first pass makes Execute wait 20 seconds and rerun with special handling on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Runtime.InteropServices;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.ca;
using dradaria.agent.module.GenericWMIModule;
using dradaria.agent.module.GenericWMIModule.GenericMatrix;
using System.Management;
using System.Collections.ObjectModel;

namespace dradaria.agent.module.GenericWMIModule
{
    public class WMI : NBaseModule
    {
        #region properties

        /// <summary>
        /// Keys under which the parsed matrix and scan detail collections are cached in the task
        /// parameter table after the first scan; ExecuteWMITask both writes and reads them, so the
        /// two uses must stay in step.
        /// </summary>
        private const string MatrixObjectKey = "MatrixObject";
        private const string ScanDetailObjectKey = "ScanDetailObject";
        private const string SpecialHandlingMessage = "Special Handling Reqired";
        /// <summary>
        /// IsContainCOMErrors searches for these markers after lower-casing the message, so they
        /// must stay lower-case to match at all.
        /// </summary>
        private const string COMExceptionMessage = "comexception";
        private const string COMExceptionSpacedMessage = "com exception";

        #endregion

        #region public implemented from NBaseModule

        public WMI()
        {
            moduleName = "WMIModule.dll";
        }
        
        /// <param name="taskParameter"></param>
        /// <returns></returns>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            // Runs the task once, and up to three times in total depending on which exception
            // escapes ExecuteWMITask. That method turns most failures into error responses itself,
            // so only its retry signals and rare errors reach these catch blocks.
            DTOResponse response = null;

            try
            {
                // first run, run to get normal results
                response = ExecuteWMITask( ref taskParameter , false );
            }
            catch (WaitForNextPollingException wfnpe)
            {
                // The first run stored baseline values before throwing, so this second run can
                // produce delta values. Passing true means COM-looking errors are answered rather
                // than escalated again. Exceptions thrown from inside this catch are not handled
                // by the sibling catch clauses and leave Execute.
                Logger.DebugFormat("TASKID = {0} Executing second scan for the delta values.. Exception: {1}", taskParameter.TaskID, wfnpe.Message);
                // second run, run to get delta values; a COM error here becomes an error response.
                response = ExecuteWMITask( ref taskParameter, true);
            }
            catch (COMExceptionSpecialHandlingRequired cop)
            {
                // Blocks the calling thread for 20 seconds (20000 ms) before the retry.
                System.Threading.Thread.Sleep(20000);
                // second run, with special handling.
                Logger.DebugFormat("TASKID = {0} Executing second scan for COM Related error. Exception: {1}", taskParameter.TaskID, cop.Message);
                // The retry runs with SpecialHandling true, so it cannot escalate again. It can
                // still signal that a delta pass is needed, which the inner catch answers with a
                // third run.
                try
                {
                    response = ExecuteWMITask( ref taskParameter, true);
                }
                catch (WaitForNextPollingException)
                {
                    // the retry stored the baseline values; run again to get delta values.
                    response = ExecuteWMITask( ref taskParameter, true);
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Generic Error .Error message = {1}", taskParameter.TaskID, ("201 " + e.Message));
                }
                // Anything else that escapes ExecuteWMITask becomes a 201 response keyed by the
                // request's task id.
                response = new DTOResponse(taskParameter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 " + e.Message);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Execute: End. Task ID = {0}", taskParameter.TaskID);
            }

            return response;
        }

        /// <param name="dataReport"></param>
        /// <param name="taskID"></param>
        /// <returns></returns>
        private T_Data[] GenerateDTOResponse(ReportDataCollection dataReport, string taskID)
        {
            // Packs report rows into T_Data nodes. Each row with several items gets its own node,
            // all rows with exactly one item share a single combined node added last, and empty
            // rows are dropped. Example: row counts 1, 3, 0, 1 give two nodes: the 3-item row
            // first, then one node holding the two single items in row order.
            int itemCount = dataReport.Count;            
            int countOfItemsToBeNormalized = 0;
            int countOfItemsToBeSeparated = 0;           

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat(" GenerateDTOResponse: Started. TaskId = {0}", taskID);
            }           
                       

            // This first pass only counts, so the combined node's T_Cooked array can be sized
            // exactly before the second pass fills it.
            for (int i = 0; i < itemCount; i++)
            {
                if (dataReport[i].Count == 1)
                {
                    countOfItemsToBeNormalized++;
                }
                else if (dataReport[i].Count > 1)
                {
                    countOfItemsToBeSeparated++;
                }
            }

            int countOfDataNodes = countOfItemsToBeSeparated;

            // The combined node counts as one extra node no matter how many single-item rows feed
            // it.
            if (countOfItemsToBeNormalized > 0)
            {
                countOfDataNodes = countOfItemsToBeSeparated + 1;
            }

            // With no non-empty rows, including an empty collection, the method falls through to
            // return null, and ExecuteWMITask then sends an empty DTOResponse.
            if (countOfDataNodes > 0)
            {
                ArrayList retT_Datas = new ArrayList();
                T_Data normalizedData = null;

                // initialize normalized T_Data
                if (countOfItemsToBeNormalized > 0)
                {
                    normalizedData = new T_Data();
                    normalizedData.Cooked = new T_Cooked[countOfItemsToBeNormalized];
                }

                // Write position in the combined node. It ends equal to countOfItemsToBeNormalized
                // because both passes use the same Count == 1 test.
                int indexCookedOfNormalizedData = 0;
                for (int i = 0; i < itemCount; i++)
                {
                    ReportData reportData = dataReport[i];
                    int countOfCooked = reportData.Count;
                    if (countOfCooked == 1)
                    {
                        // normalized data
                        T_Cooked cookedData = new T_Cooked();
                        cookedData.CookedData = reportData[0].DataValue;
                        cookedData.ScanDetail = reportData[0].DataName;
                        // normalizedData is not null here, because this branch runs only for rows
                        // the first pass already counted as single-item.
                        normalizedData.Cooked[indexCookedOfNormalizedData] = cookedData;
                        indexCookedOfNormalizedData++;
                    }
                    else if (countOfCooked > 1)
                    {
                        // separated data
                        T_Data dyData = new T_Data();
                        dyData.Cooked = new T_Cooked[countOfCooked];
                        for (int j = 0; j < countOfCooked; j++)
                        {
                            ReportDataItem tempCooked = reportData[j];
                            dyData.Cooked[j] = new T_Cooked();
                            dyData.Cooked[j].CookedData = tempCooked.DataValue;
                            dyData.Cooked[j].ScanDetail = tempCooked.DataName;
                        }

                        // ExecuteWMITask builds taskID from an int, so converting it back
                        // succeeds. Each node gets its own scan time string, taken when that node
                        // is finished.
                        dyData.TaskID = Convert.ToInt32(taskID);
                        dyData.LocalScanTime = Utility.GetCurrentTimeString();
                        retT_Datas.Add(dyData);
                    }
                }

                // add normalized data node
                if (normalizedData != null)
                {
                    normalizedData.TaskID = Convert.ToInt32(taskID);
                    normalizedData.LocalScanTime = Utility.GetCurrentTimeString();
                    retT_Datas.Add(normalizedData);
                }

                // ArrayList.ToArray with typeof(T_Data) returns a T_Data[] typed as Array, which
                // the cast recovers.
                return (T_Data[])retT_Datas.ToArray(typeof(T_Data));
            }

            return null;
        }

        /// <param name="matrixList"></param>
        /// <param name="request"></param>
        private void SynchronizeVariableValue(Collection<Matrix> matrixList, DTORequest request)
        {            
            // Rolls every variable forward after a run. A delta variable with at least one current
            // value keeps its first current value as its only old value and its current scan time
            // as LastScanTime, ready for comparison on the next poll. Every other variable just
            // has its current values cleared. Either argument being null makes the method a no-op.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("SynchronizeVariableValue: Started.");
            }
                              
            if (matrixList == null || request == null)
            {
                return;
            }

            if (matrixList.Count > 0)
            {
                // Both builders are reused for every variable and emptied with Remove before each
                // format, so no text carries over from the previous variable.
                StringBuilder oldValueKey = new StringBuilder();
                StringBuilder oldTimeStampKey = new StringBuilder();               

                foreach (Matrix matrix in matrixList)
                {
                    for (int j = 0; j < matrix.Variables.Count; j++)
                    {
                        Variable variable = matrix.Variables[j];

                        // update the value
                        if (variable.HasDeltaValue && variable.CurValue.Count >= 1)
                        {
                            oldValueKey.Remove(0, oldValueKey.Length);
                            // Gives a dotted key such as MatrixPrefix.2.VarPrefix.0.VarOldValueKey
                            // for variable 0 of matrix 2, with the three named parts taken from
                            // MatrixParser constants. The timestamp key differs only in its last
                            // part.
                            oldValueKey.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                                MatrixParser.MatrixPrefix,
                                variable.MatrixIndex.ToString(),
                                MatrixParser.VarPrefix,
                                variable.VarIndex.ToString(),
                                MatrixParser.VarOldValueKey);

                            oldTimeStampKey.Remove(0, oldTimeStampKey.Length);
                            oldTimeStampKey.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                                MatrixParser.MatrixPrefix,
                                variable.MatrixIndex.ToString(),
                                MatrixParser.VarPrefix,
                                variable.VarIndex.ToString(),
                                MatrixParser.VarOldTimeStampKey);
                                                       

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("SynchronizeVariableValue: update the old value of variable {0}. Key = {1}, Value = {2}",
                                    variable.Name, oldValueKey, variable.CurValue[0]);
                            }

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("SynchronizeVariableValue: update the last scan time of variable {0}. Key = {1}, Value = {2}",
                                    variable.Name, oldTimeStampKey, variable.CurScanTime.ToString());
                            }


                            // Order matters: CurValue[0] must be copied into OldValue before
                            // CurValue is cleared. Any current values after the first are
                            // discarded.
                            variable.OldValue.Clear();
                            variable.OldValue.Add(variable.CurValue[0]);
                            variable.CurValue.Clear();
                            variable.LastScanTime = variable.CurScanTime;
                            
                        }
                        // Variables is a command without delta value or there's some failure occured when running the command.(0 or multiple results)
                        else
                        {
                            // Applies to variables without a delta value and to delta variables
                            // with no current value. Only CurValue is emptied, so OldValue and
                            // LastScanTime keep what earlier passes stored.
                            variable.CurValue.Clear();
                        }


                    }
                }
            }
        }

        #endregion

        #region virtual method

        /// <returns></returns>
        public virtual ArrayList DumpTaskParameter()
        {
            // The base implementation supplies no dump and returns null.
            return null;
        }

        #endregion

        /// <param name="taskParameter"></param>
        /// <returns></returns>
        private DTOResponse ExecuteWMITask(ref DTORequest taskParameter , bool SpecialHandling )
        {
            // Performs one scan pass and turns every failure into an error DTOResponse, except for
            // two signals it rethrows. The first is WaitForNextPollingException, rethrown after
            // baselines are stored. The second is COMExceptionSpecialHandlingRequired, raised only
            // when SpecialHandling is false and the message looks COM-related. Messages get the
            // prefix 102 for bad parameters, 103 for access denied and 201 otherwise.
            Collection<Matrix> matrixList = null;
            Collection<ScanDetail> scanDetailList = null;
            MatrixController myMatrixController;
            DTOResponse res = null;
            ReportDataCollection reportDataList = null;
            WMIConnection wmiConnection = null;
            // Stays "0" in error responses raised before the task id is read, such as the one for
            // a missing TASK_ID.
            string taskId = "0";
            string targetUri = null;

            try
            {

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Execute: Started.");
                }

                // obtain targetUri
                targetUri = MatrixParser.ParseString(taskParameter.getTaskParameter(), Keys.TARGET_URI);

                // obtain task id
                if (taskParameter.getTaskParameter()[Keys.TASK_ID] != null)
                {
                    // The stored value is cast to int, so a TASK_ID of another type throws
                    // InvalidCastException, which the final catch turns into a 201 response unless
                    // it is escalated.
                    taskId = Convert.ToString((int)taskParameter.getTaskParameter()[Keys.TASK_ID]);
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Execute: task id is missing.");
                    }

                    // The InvalidParameterException handler below catches this and adds its own
                    // "102 " prefix to the message before building the response.
                    throw new InvalidParameterException("102 " +  NLocalMsg.Get_Exception_String("AG_ERR_MIS_009") );
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Execute: TargetURI = {0}, TaskID ={1}", targetUri, taskId);
                }

                // parse matrix and commands
                if (taskParameter.isFirstScan())
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Execute: First time scan.");
                    }

                    // On the first scan the parameter table is replaced by one holding only the
                    // parsed matrices, scan details, task id and target URI, and the first-scan
                    // flag is cleared. Every later pass, including Execute's retries, reads the
                    // parsed objects from this cache instead of parsing again, and still finds the
                    // TARGET_URI and TASK_ID entries read at the top of this method.
                    matrixList = MatrixParser.ParseMatrix(taskParameter.getTaskParameter());
                    scanDetailList = MatrixParser.ParseScanDetail(taskParameter.getTaskParameter());
                    Hashtable wmiArguments = new Hashtable();
                    wmiArguments.Add(MatrixObjectKey, matrixList);
                    wmiArguments.Add(ScanDetailObjectKey, scanDetailList);
                    wmiArguments.Add(Keys.TASK_ID, taskParameter.getTaskParameter()[Keys.TASK_ID]);
                    wmiArguments.Add(Keys.TARGET_URI, taskParameter.getTaskParameter()[Keys.TARGET_URI]);
                    taskParameter.SetTaskParameters(wmiArguments);
                    taskParameter.setFirstScan(false);
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Execute: Read matrix, scan detail objects from cache.");
                    }
                    // These casts rely on the objects that the first-scan branch stored under
                    // MatrixObjectKey and ScanDetailObjectKey.
                    matrixList = (Collection < Matrix > )taskParameter.getTaskParameter()[MatrixObjectKey];
                    scanDetailList = (Collection < ScanDetail>)taskParameter.getTaskParameter()[ScanDetailObjectKey];
                }

                #region dump the parsing result.
                
                // Renders the matrices and scan details to text and writes them to the debug log
                // one line per entry. This happens on every pass, whether the objects were just
                // parsed or read from the cache.
                string strResult = MatrixParser.DumpMatrixIntoString(matrixList, scanDetailList);
               
                string[] arrResult = strResult.Split('\n');
                if (arrResult != null && arrResult.Length > 0)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Exceute: Dump parsing result:");
                    }

                    foreach (string s in arrResult)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Execute:  {0}", s);
                        }                        
                    }
                }

                #endregion
                
                myMatrixController = new MatrixController(false);

                // set up wmi connection
                wmiConnection = new WMIConnection();
                // A new connection is built for each pass and disconnected in the finally block,
                // so a retry from Execute starts with a fresh connection.
                wmiConnection.HostName = targetUri;
                // Credentials come from the shared CredentialsConfig instance rather than from the
                // task; only the user name is logged.
                wmiConnection.UserName = CredentialsConfig.Instance.AgentUserName;
                wmiConnection.Password = CredentialsConfig.Instance.AgentPassword;
                
                if (CredentialsConfig.Instance.AgentUserName != null)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Execute: WMI Credential:{0}.", CredentialsConfig.Instance.AgentUserName);
                    }
                }

                // A response is built only if Run returns normally; variable values are then
                // rolled forward for the next poll.
                reportDataList = myMatrixController.Run(wmiConnection, matrixList , scanDetailList );                
                {
                    // generate dto response                                                      
                    T_Data[] retData = GenerateDTOResponse(reportDataList,taskId);    

                    // create the response                    
                    if (retData != null)
                    {
                      
                       res = new DTOResponse(retData);                      
                    }
                    else
                    {
                        // When there are no data nodes the result is an empty response rather than
                        // null.
                        res = new DTOResponse();
                    }

                    // update the timestamp and value if any.
                    SynchronizeVariableValue(matrixList, taskParameter);
                }
                                
            }
            catch (WaitForNextPollingException wfnp)
            {
                // user provided message same as the original, don't have to nest.
                SynchronizeVariableValue(matrixList, taskParameter);
                // Baselines are stored before the rethrow so that Execute's immediate delta run
                // has old values to compare against. The new exception carries the same message.
                throw new WaitForNextPollingException( wfnp.Message );
            }
            catch (InvalidParameterException inve)
            {   
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Misconfig .Error message = {1}", taskId, ("102 " + inve.Message));
                }
                res = new DTOResponse(taskId, Utility.GetCurrentTimeString(), "102 " + inve.Message);
              
            }
            catch (WMIUnreachableException machinedown)
            {
                // On the first pass a COM-looking message is escalated so that Execute can wait
                // and retry. On the retry, with SpecialHandling true, the same failure is answered
                // with code 201.
                if (!SpecialHandling && IsContainCOMErrors(machinedown.Message))
                { 
                    // special handling is required.
                    Logger.DebugFormat("TASKID = {0} Execute: COM Exception found, set Special handling required to TRUE. Exception: {1}", taskId, machinedown.Message);
                    throw new COMExceptionSpecialHandlingRequired(machinedown.Message);
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Misconfig .Error message = {1}", taskId, ("201 " + machinedown.Message));
                }
                res = new DTOResponse(taskId, Utility.GetCurrentTimeString(), "201 " + machinedown.Message);                
            }
            catch (WMIAccessDenyException accessdeny)
            {
                // Access-denied failures follow the same escalation rule but report code 103 when
                // not escalated.
                if (!SpecialHandling && IsContainCOMErrors(accessdeny.Message))
                { 
                    // special handling is required.
                    Logger.DebugFormat("TASKID = {0} Execute: COM Exception found, set Special handling required to TRUE. Exception: {1}", taskId, accessdeny.Message);
                    throw new COMExceptionSpecialHandlingRequired(accessdeny.Message);
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Misconfig .Error message = {1}", taskId, ("103 " + accessdeny.Message));
                }
                res = new DTOResponse(taskId, Utility.GetCurrentTimeString(), "103 " + accessdeny.Message);              
            }
            catch (GenericException ge)
            {
                // Any other GenericException follows the same escalation rule and reports code
                // 201.
                if (!SpecialHandling && IsContainCOMErrors(ge.Message))
                { 
                    // special handling is required.
                    Logger.DebugFormat("TASKID = {0} Execute: COM Exception found, set Special handling required to TRUE. Exception: {1}", taskId, ge.Message);
                    throw new COMExceptionSpecialHandlingRequired(ge.Message);
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Misconfig .Error message = {1}", taskId, ("201 " + ge.Message));
                }
                res = new DTOResponse(taskId, Utility.GetCurrentTimeString(), "201 " + ge.Message);
            }            
            catch (Exception e)
            {
                // Catch-all for any remaining failure, with the same escalation rule and code 201.
                // It must stay last, because C# rejects a catch clause placed after one for
                // Exception.
                if (!SpecialHandling && IsContainCOMErrors(e.Message))
                { 
                    // special handling is required.
                    Logger.DebugFormat("TASKID = {0} Execute: COM Exception found, set Special handling required to TRUE. Exception: {1}", taskId, e.Message);
                    throw new COMExceptionSpecialHandlingRequired(e.Message);
                }
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("TASKID = {0} Execute: Generic Error .Error message = {1}", taskId, ("201 " + e.Message));
                }
                res = new DTOResponse(taskId, Utility.GetCurrentTimeString(), "201 " + e.Message);
            }           
            finally 
            {
                // disconnect
                if (wmiConnection != null)
                {
                    // Runs on every exit path, including the rethrows, so the connection is closed
                    // before Execute starts any retry.
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Execute: End. Task ID = {0}", taskId);
            }

            return res;
        }

        /// <summary>
        /// Decides whether a failure message counts as COM-related. A null or empty message gives
        /// false. Otherwise the result is true if the message contains either of the two literal
        /// error codes, matched case-sensitively, or either marker, matched after lower-casing.
        /// Example: "Call failed: COM Exception" lower-cases to contain "com exception" and returns
        /// true, while "com_exception" matches neither marker and returns false.
        /// </summary>
        private bool IsContainCOMErrors( string errorMsg )
        {
            if (String.IsNullOrEmpty(errorMsg))
            {
                return false;
            }

            if (errorMsg.Contains("AG_ERR_WMI_005") || 
                errorMsg.Contains("AG_ERR_WMIREG_002") || 
                errorMsg.ToLower().Contains(COMExceptionMessage) ||
                errorMsg.ToLower().Contains(COMExceptionSpacedMessage))
            {
                return true;
            }

            return false;
        }
    } // class WMI
}
