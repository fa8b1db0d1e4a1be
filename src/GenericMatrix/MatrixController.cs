using System;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Diagnostics;

using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;


namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    /// <summary>
    /// Summary description for MatrixController.
    /// </summary>
    public class MatrixController
    {
        /// <summary>
        /// Control if the MatrixAnalyst will allow
        /// a null value in scanning result.
        /// 
        /// null value is not applicable in IR-4. It will 
        /// be supported in future release.
        /// </summary>
        private bool allowNullData;

        /// <summary>
        /// Constructor 1
        /// </summary>
        public MatrixController(bool allowNullData)
        {
            // Passed to RecipeProcessor, which decides how null scan results are treated.
            this.allowNullData = allowNullData;
        }


        /// <summary>
        /// Create a mapping between variable name and variable
        /// object.
        /// </summary>
        /// <param name="matrixs">Collection of matrixs</param>
        /// <returns>Hashtable of variable, empty if there is no matrix</returns>
        public static Hashtable CreateVarMap(Collection<Matrix> matrixs)
        {
            // The map is keyed by Variable.Name across all matrices, so a name must be unique over
            // the whole collection.
            Hashtable varMap = new Hashtable();

            //When there is no matrix defined, return an empty map.
            if (matrixs == null)
            {
                // A null collection gives an empty map instead of throwing.
                return varMap;
            }

            //Enumerate each matrix, add variable to varMap
            foreach (Matrix matrix in matrixs)
            {
                foreach (Variable var in matrix.Variables)
                {
                    // Hashtable.Add throws ArgumentException for a name seen twice and
                    // ArgumentNullException for a null name.
                    varMap.Add(var.Name, var);
                }
            }
            return varMap;
        }


        /// <summary>
        /// Execute the engine task
        /// </summary>
        /// <param name="wmiConnection">the connection to the target computer</param>
        /// <param name="matrixs">Collection of matrix</param>
        /// <returns>Collection of report data</returns>
        public ReportDataCollection Run(
            WMIConnection wmiConnection,
            Collection<Matrix> matrixs,
            Collection<ScanDetail> scanDetails)
        {
            //Query each matrix and save the result in related matrix object.
            for (int i = 0; i < matrixs.Count; i++)
            {
                try
                {
                    MatrixProcessor matrixProcessor = null;
                    //Set namespace associated with this matrix
                    wmiConnection.TargetNamespace = matrixs[i].Namespace;

                    //Search proper matrix processor
                    if (matrixs[i].ImplMethod == MatrixImplMethod.Query)
                    {
                        matrixProcessor = new MatrixQueryProcessor();
                    }
                    else if (matrixs[i].ImplMethod == MatrixImplMethod.Registry)
                    {
                        matrixProcessor = new MatrixRegistryProcessor();
                    }
                    else
                    {
                        throw new InvalidParameterException(
                            NLocalMsg.Get_Exception_String("AG_ERR_WMI_036"
                                ,matrixs[i].ImplMethod.ToString()
                                ,"AG_ERR_WMI_034"
                                ,Convert.ToString(i)));
                    }

                    //execute it now
                    matrixProcessor.Run(wmiConnection, matrixs[i]);

                }
                catch (GenericException)
                {
                    throw;
                }
                catch (Exception ex1)
                {
                    throw new GenericException(
                        NLocalMsg.Get_Exception_String("AG_ERR_CMN_003",": " + ex1.Message,"AG_ERR_WMI_034",i.ToString()));
                }
            }

            //Get all necessary variables through a map
            Hashtable varMap = CreateVarMap(matrixs);

            //Dump all variable data
            DumpVariableInfo(varMap);

            //Process scanner details and create list of report data
            RecipeProcessor processRecipe = new RecipeProcessor(
                matrixs, scanDetails, allowNullData);
            processRecipe.ProcessScanDetails();

            // Holds what RecipeProcessor built from the scanned matrices and the scan details.
            return processRecipe.DataToReport;
        }

        /// <summary>
        /// Execute the engine task
        /// </summary>
        /// <param name="targetIP">the target computer ip address</param>
        /// <param name="matrixs">Collection of matrix</param>
        /// <returns>Collection of report data</returns>
        public ReportDataCollection Run(
            string targetIP,
            Collection<Matrix> matrixs,
            Collection<ScanDetail> scanDetails)
        {
            // Declared outside the try so the finally block can disconnect it.
            WMIConnection wmiConnection = null;

            ReportDataCollection reports = null;

            try
            {
                wmiConnection = new WMIConnection();
                wmiConnection.HostName = targetIP;
                reports = this.Run(wmiConnection, matrixs, scanDetails);
            }
            finally
            {
                if (wmiConnection != null)
                {
                    // Disconnect runs whether the run succeeded or threw. Any exception still
                    // reaches the caller after cleanup.
                    wmiConnection.Disconnect();
                    wmiConnection = null;
                }
            }

            return reports;
        }

        /// <summary>
        /// Dump the variable name info in string. No exception will be 
        /// thrown
        /// </summary>
        /// <returns></returns>
        public string[] DumpVariableInfo(Hashtable varMap)
        {
            // Both a null map and an empty map give null, not an empty array. Callers must check
            // for null.
            if (varMap == null)
            {
                return null;
            }
            if (varMap.Keys.Count == 0)
            {
                return null;
            }

            //Create a string buffer to hold all data
            StringBuilder dataBuf = new StringBuilder();
            string[] keys = new String[varMap.Keys.Count];
            // Hashtable key order is not defined, so the numbering of variables in the dump can
            // differ between runs.
            varMap.Keys.CopyTo(keys, 0);

            dataBuf.AppendFormat("###Variable Map dumping result: \n");
            dataBuf.AppendFormat("###Variable number = {0}\n", keys.Length);

            for (int i = 0; i < keys.Length; i++)
            {
                dataBuf.AppendFormat("###Variable {0}:\n", i);
                Variable var = (Variable)varMap[keys[i]];
                dataBuf.AppendFormat("    Name: {0}\n", var.Name);
                dataBuf.AppendFormat("    PropertyName: {0}\n", var.PropertyName);
                dataBuf.AppendFormat("    Var Index: {0}\n", var.VarIndex);
                dataBuf.AppendFormat("    Matrix Index: {0}\n", var.MatrixIndex);
                if (var.IsNull())
                {
                    dataBuf.AppendFormat("    IsNull: true\n" );
                }
                else
                {
                    dataBuf.AppendFormat("    IsNull: false\n" );
                }
                if (var.HasDeltaValue)
                {
                    dataBuf.AppendFormat("    HasDeltaValue: true\n");
                }
                else
                {
                    dataBuf.AppendFormat("    HasDeltaValue: false\n");
                }
                dataBuf.AppendFormat("    DataType: {0}\n", var.DataType);

                //Create a string
                ArrayList tmpOldValue = var.OldValue;
                if (tmpOldValue == null)
                {
                    dataBuf.AppendFormat("    OldValue = null\n");
                    dataBuf.AppendFormat("    LastScanTime = null\n");
                }
                else
                {
                    //Create a string buffer to hold all data
                    StringBuilder tmpBuf1 = new StringBuilder();
                    for (int j1 = 0; j1 < tmpOldValue.Count; j1++)
                    {
                        string item = (string)tmpOldValue[j1];
                        if (item == null)
                        {
                            tmpBuf1.AppendFormat(" NULL, ");
                        }
                        else
                        {
                            tmpBuf1.AppendFormat("{0}, ", item);
                        }
                    }
                    //Remove the last ","
                    string tmpStr1 = tmpBuf1.ToString().Trim();
                    // After Trim, a list such as "1, NULL, " becomes "1, NULL," and its last comma
                    // is removed. An empty list gives an empty string.
                    if (tmpStr1 != null && tmpStr1.Length > 0 && tmpStr1[tmpStr1.Length - 1] == ',')
                    {
                        tmpStr1 = tmpStr1.Remove(tmpStr1.Length - 1, 1);
                    }

                    // Trim never returns null, so this branch does not occur in practice.
                    if (tmpStr1 == null)
                    {
                        dataBuf.AppendFormat("    OldValue = null\n");
                    }
                    else
                    {
                        dataBuf.AppendFormat("    OldValue = {0}\n", tmpStr1);
                        dataBuf.AppendFormat("    LastScanTime = {0}\n", var.LastScanTime.ToString());
                    }
                }

                //Create a string
                ArrayList tmpNewValue = var.CurValue;
                // CurValue is created with the object and replaced only by a new list, so this
                // branch does not occur in practice.
                if (tmpNewValue == null)
                {
                    dataBuf.AppendFormat("    newValue = null\n");
                    dataBuf.AppendFormat("    CurrentScanTime = {0}\n", var.CurScanTime.ToString());
                }
                else
                {
                    //Create a string buffer to hold all data
                    StringBuilder tmpBuf2 = new StringBuilder();
                    for (int j2 = 0; j2 < tmpNewValue.Count; j2++)
                    {
                        string item = (string)tmpNewValue[j2];
                        if (item == null)
                        {
                            tmpBuf2.AppendFormat(" NULL, ");
                        }
                        else
                        {
                            tmpBuf2.AppendFormat("{0}, ", item);
                        }
                    }
                    //Remove the last ","
                    string tmpStr2 = tmpBuf2.ToString().Trim();
                    if (tmpStr2 != null && tmpStr2.Length > 0 && tmpStr2[tmpStr2.Length - 1] == ',')
                    {
                        tmpStr2 = tmpStr2.Remove(tmpStr2.Length - 1, 1);
                    }
                    if (tmpStr2 == null)
                    {
                        dataBuf.AppendFormat("    NewValue = null\n");
                    }
                    else
                    {
                        dataBuf.AppendFormat("    NewValue = {0}\n", tmpStr2);
                        dataBuf.AppendFormat("    CurScanTime = {0}\n", var.CurScanTime.ToString());
                    }
                }
            }
            // Every line ends with a newline, so the array's last element is always an empty
            // string.
            return dataBuf.ToString().Split('\n');
        }
    }
}
