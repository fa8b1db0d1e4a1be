/*
 * Fills each matrix variable with registry values read over WMI across a key and its subkeys, for
 * the base class to reduce afterwards. RootKey, SubKey, Method and Recursive come from the matrix
 * constraints, and subkeys are listed through RegistryCommand. On a 64-bit target whose SubKey
 * starts with Software\, the matching Wow6432Node branch is listed too, ahead of the native one.
 * Every variable is read from every collected key, and access-denied reads are skipped. For the
 * Count type, the values are replaced by the number of reads that did not hit that error. Failures
 * leave as the same exception type with the matrix index appended.
 */
using System;
using System.Collections;
using System.Management;
using log4net;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    /// <summary>
    /// Reads registry values for each variable across a subkey tree, including the 32-bit view of a
    /// Software key when the target OS is 64-bit.
    /// </summary>
    public class MatrixRegistryProcessor : MatrixProcessor
    {
        /// <summary>
        /// Requires exactly three or four constraints. Names match case-insensitively, unknown
        /// names are ignored, a later duplicate overrides an earlier one, and a missing Recursive
        /// stays false.
        /// </summary>
        protected override void FetchData(WMIConnection wmiConnection, Matrix matrix)
        {
            if (wmiConnection == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("FetchData: Null reference to a wmi connection object.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_035"));
            }
            if (matrix == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("FetchData: Null reference to a matrix object.");
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_001"));
            }

            if ((matrix.Constraints.Count != 3) && (matrix.Constraints.Count != 4))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("FetchData: Contraint size is {0} when process matrix {1}", matrix.Constraints.Count, matrix.MatrixIndex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_INV_028", 2) + matrix.Constraints.Count.ToString());
            }

            string rootKey = null;
            string subKey = null;
            string method = null;
            bool recursive = false;

            for (int i = 0; i < matrix.Constraints.Count; i++)
            {
                Constraint temp = matrix.Constraints[i];
                if (string.Compare(temp.ConstraintName, "RootKey", true) == 0)
                {
                    rootKey = temp.ConstraintValue;
                }
                else if (string.Compare(temp.ConstraintName, "SubKey", true) == 0)
                {
                    subKey = temp.ConstraintValue;
                }
                else if (string.Compare(temp.ConstraintName, "Method", true) == 0)
                {
                    method = temp.ConstraintValue;
                }
                else if (string.Compare(temp.ConstraintName, "Recursive", true) == 0)
                {
                    // Recursion is on only when the trimmed value is "True" in any letter case;
                    // any other text leaves it off.
                    recursive = (string.Compare(temp.ConstraintValue.Trim(), "True", true) == 0);
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("FetchData: RootKey = {0}, SubKey = {1}, Method = {2}, matrix = {3}", rootKey, subKey, method, matrix.MatrixIndex);
            }

            if (!wmiConnection.IsConnected())
            {
                wmiConnection.Connect();
            }

            try
            {
                ArrayList subKeyArray = new ArrayList();   //contain all of the subkeys.

                RegistryCommand cmdReg = new RegistryCommand(wmiConnection);
                // The architecture is queried with the connection's host and credentials. The
                // command's is64Bit flag is set only for a 64-bit OS.
                WMIHelper.OSArchitecture osArch = WMIHelper.GetOSArchitecture(wmiConnection.HostName, wmiConnection.UserName, wmiConnection.Password);
                if (osArch == WMIHelper.OSArchitecture.x64BitOS)
                {
                    cmdReg.is64Bit = true;
                }
                //only the Software branch has a 32 bit node, "Software\Wow6432Node\", so "Wow6432Node\" is inserted after "Software\".
                if (osArch == WMIHelper.OSArchitecture.x64BitOS && subKey.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: subKey "Software\\A\\B" becomes "Software\\Wow6432Node\\A\\B". The
                    // prefix test ignores case, so "SOFTWARE\\" also matches, and Insert keeps the
                    // caller's casing.
                    string processedSubKey = subKey.Insert("Software\\".Length, "Wow6432Node\\");
                    ArrayList subKeyArray64 = cmdReg.ListSubKeys(rootKey, processedSubKey, recursive);
                    // The empty entry stands for the branch root itself. It yields processedSubKey
                    // followed by a backslash, so the root is queried last within this group.
                    subKeyArray64.Add(string.Empty);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("FetchData: {0} sub keys found for 32 bit node. ", subKeyArray64.Count);
                    }
                    for (int i = 0; i < subKeyArray64.Count; i++)
                    {
                        string tempSubKey = processedSubKey + "\\" + subKeyArray64[i];
                        subKeyArray.Add(tempSubKey);
                    }
                }
                // The native branch is always listed, after any Wow6432Node entries, so the final
                // entry of subKeyArray is always the native root.
                ArrayList subKeyArray32 = cmdReg.ListSubKeys(rootKey, subKey, recursive);
                subKeyArray32.Add(string.Empty);   //add root node.
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("FetchData: {0} sub keys found. ", subKeyArray32.Count);
                }
                for (int i = 0; i < subKeyArray32.Count; i++)
                {
                    // Each listed entry is appended to subKey after a backslash, and the empty
                    // root entry yields subKey plus a trailing backslash.
                    string tempSubKey = subKey + "\\" + subKeyArray32[i];
                    subKeyArray.Add(tempSubKey);
                }

                for (int i = 0; i < matrix.Variables.Count; i++)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("FetchData: Start query variable {0}", matrix.Variables[i].Name);
                    }

                    // Counts reads that finished without WMIAccessDenyException, including those
                    // returning a null value. It becomes the variable's value for Count matrices.
                    int totalData = 0;
                    for (int j = 0; j < subKeyArray.Count; j++)
                    {
                        string tempSubKey = subKeyArray[j].ToString();
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("FetchData: Start query sub key {0}", tempSubKey);
                        }

                        AgentDataType valueType = AgentDataType.undefine;

                        try
                        {
                            // An access-denied read is logged and skipped, so the variable just
                            // gets fewer items. Any other exception ends the whole fetch through
                            // the outer catches.
                            WMIPropertyData wmipData = cmdReg.GetData(rootKey, tempSubKey,
                                                                      matrix.Variables[i].PropertyName, method);
                            // Values accumulate through AddValue across all keys. Nothing here
                            // clears CurValue beforehand, so earlier contents stay unless the
                            // Count branch clears them.
                            matrix.Variables[i].AddValue(wmipData.DataValue);
                            if (wmipData.DataValue != null)
                            {
                                matrix.Variables[i].DataType = valueType;
                            }
                            totalData++;
                        }
                        catch (WMIAccessDenyException)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error("FetchData: ignore access denied exception.");
                            }
                        }

                        //the last sub key in the subKeyArray is root.
                        if (j == subKeyArray.Count - 1)
                        {
                            // CurScanTime is stamped in UTC once per variable, after the native
                            // root has been attempted, whether or not that read succeeded.
                            matrix.Variables[i].CurScanTime = DateTime.UtcNow;
                        }
                    }

                    // Count matrices keep only the number of completed reads, as a string marked
                    // R16, and the base Run has no case for Count that would change it. Example: 5
                    // keys with one access denied gives "4".
                    if (matrix.ProcessType == MatrixProcessingType.Count)
                    {
                        matrix.Variables[i].CurValue.Clear();
                        matrix.Variables[i].AddValue(Convert.ToString(totalData));
                        matrix.Variables[i].DataType = AgentDataType.R16;
                    }
                }
            }
            catch (WMIAccessDenyException ex)
            {
                // Each known type is rebuilt with the matrix index appended, so callers can still
                // catch it by kind. Only the message is carried over, not the inner exception or
                // stack trace.
                throw new WMIAccessDenyException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (InvalidParameterException ex)
            {
                throw new InvalidParameterException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (WMINoInstanceFoundException ex)
            {
                throw new WMINoInstanceFoundException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (WMINullPropertyValueException ex)
            {
                throw new WMINullPropertyValueException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (WMIRecipeMathLogicOpException ex)
            {
                throw new WMIRecipeMathLogicOpException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (WMIUnreachableException ex)
            {
                throw new WMIUnreachableException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
            catch (WaitForNextPollingException)
            {
                // Rethrown with a bare throw, so its type, message and stack trace pass through
                // unchanged.
                throw;
            }
            catch (GenericException ex)
            {
                // Any GenericException not matched above leaves as a plain GenericException with
                // the matrix index appended. Exceptions of other types propagate unchanged.
                throw new GenericException(ex.Message + ", " + NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 3) + matrix.MatrixIndex);
            }
        }
    }
}
