/*
 * Converts scan details into report data by evaluating each detail's recipe string against named
 * variables gathered from a set of matrices. ProcessScanDetails first indexes every matrix
 * variable by name in m_varMap. It then walks the scan details in order and dispatches each one by
 * its type: list recipes output one variable or a whole matrix, compare recipes check a variable's
 * distinct values against its matrix's Comparings list, boolean, string and timestamp recipes
 * output a variable's first value, and numeric recipes with an operator substitute variable values
 * into a postfix expression and evaluate it. Every handler appends to the shared m_dataToReport
 * collection, which callers read through DataToReport afterwards. Numeric results are registered
 * in m_varMap as new variables, so a recipe can only use results computed by earlier entries in
 * the scan detail list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    public class  RecipeProcessor 
    {
        /// <summary>
        /// When false, ProcessMatrixList strips null values from every variable of the listed
        /// matrix before comparing instance counts, so nulls neither count as instances nor appear
        /// in the report.
        /// </summary>
        private bool m_allowNullData;

        /// <summary>
        /// Key: Variable  name 
        /// Value: Variable 
        /// </summary>
        private Hashtable m_varMap = new Hashtable();
        /// <summary>
        /// Matrices in the order the caller supplied; a "$MatrixN" list recipe and a variable's
        /// MatrixIndex are both positions in this collection.
        /// </summary>
        private Collection<Matrix> m_matrixList;
        /// <summary>
        /// Scan details processed by index; each handler receives that index and reads the recipe,
        /// name and type from this collection.
        /// </summary>
        private Collection<ScanDetail> m_scanDetailList;
        /// <summary>
        /// Collects one ReportData per output record in processing order; nothing is ever removed,
        /// so callers see the results of every handled scan detail.
        /// </summary>
        private ReportDataCollection m_dataToReport = new ReportDataCollection();

        /// <summary>
        /// Parameterless construction is not available to callers; the three-argument constructor
        /// is the only way to supply matrices and scan details.
        /// </summary>
        private RecipeProcessor()
        {
        }

        /// <summary>
        /// Holds results only after ProcessScanDetails has run; if processing throws part way, it
        /// holds the records produced before the failure.
        /// </summary>
        public ReportDataCollection DataToReport
        {
            get { return m_dataToReport; }
        }

        /// <summary>
        /// Stores the caller's collections by reference; ProcessMatrixList and GenerateRPNString
        /// later remove null data from the variables inside these matrices, so the caller's
        /// Variable objects are changed by processing.
        /// </summary>
        public RecipeProcessor(Collection<Matrix> matrixs, Collection<ScanDetail> scanDetails, bool allowNullData)
        {
            m_matrixList = matrixs;
            m_scanDetailList = scanDetails;
            m_allowNullData = allowNullData;
        }

        /// <summary>
        /// Indexes every variable of every matrix by name; matrices whose Variables is null
        /// contribute nothing.
        /// </summary>
        private void CreateVarMap(Collection<Matrix> matrixs)
        {
            foreach (Matrix matrix in matrixs)
            {
                if (matrix.Variables != null )
                {
                    foreach (Variable variable in matrix.Variables)
                    {
                        // Hashtable.Add throws ArgumentException on a repeated key, so variable
                        // names must be unique across all matrices, not just within one.
                        m_varMap.Add(variable.Name, variable);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point of recipe processing.
        /// It process scan details one by one.
        /// </summary>
        public void ProcessScanDetails()
        {

            // The map must be filled before the loop, because every handler resolves "$name"
            // references through it.
            CreateVarMap(m_matrixList);
            // Set instead of throwing at once, so a numeric recipe that lacks a previous sample
            // does not stop the remaining scan details from being reported.
            bool bWaitForNextPolling = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessScanDetails: Start to process scan details. Count = {0}",m_scanDetailList.Count);
            }

            // Order matters: a numeric recipe's result becomes visible to later scan details only,
            // because ProcessMathRecipe adds it to m_varMap after evaluation.
            for (int i = 0; i < m_scanDetailList.Count; i++)
            {
                switch (m_scanDetailList[i].ScanDetailType)
                {
                    case AgentDataType.List: // 5
                        ProcessList(i);
                        break;
                    case AgentDataType.Compare: // 6
                        ProcessCompare(i);
                        break;
                    case AgentDataType.Boolean://4
                        ProcessBooleanRecipe(i);
                        break;
                    case AgentDataType.STRING://7
                        ProcessString(i, false);
                        break;
                    case AgentDataType.TIMESTAMP://9
                        ProcessTimeStamp(i);
                        break;
                    case AgentDataType.BYTE://2
                    case AgentDataType.WORD://3
                    case AgentDataType.INT8://10
                    case AgentDataType.UINT8://11
                    case AgentDataType.INT16://12
                    case AgentDataType.UINT16://13
                    case AgentDataType.INT32://14
                    case AgentDataType.UINT32://15
                    case AgentDataType.INT64://16
                    case AgentDataType.UINT64://17
                    case AgentDataType.DOUBLE://18
                        // Only numeric recipes can raise WaitForNextPollingException here; any
                        // other exception from any handler leaves this loop and stops processing
                        // of the remaining scan details.
                        try
                        {
                            ProcessMathRecipe(i);
                        }
                        catch(WaitForNextPollingException)
                        {
                            bWaitForNextPolling = true;
                        }
                        break;
                    // Any type not listed above, for example TIMESTAMP's neighbours or an unknown
                    // value, aborts the whole run with InvalidParameterException naming the scan
                    // detail index.
                    default:
                        StringBuilder strBldr = new StringBuilder();
                        strBldr.AppendFormat("Invalid Scandetail type. Index = {0}. Type = {1}", i, m_scanDetailList[i].ScanDetailType);
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(strBldr.ToString());
                        }
                        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_027",
                            "AG_ERR_WMI_034", i.ToString()));
                }
            }
            // Raised only after every scan detail has been tried, so the records already in
            // m_dataToReport for the other details remain available.
            if (bWaitForNextPolling)
            {
                throw new WaitForNextPollingException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_005"));
            }
        }



        /// <summary>
        /// In List recipe, user should provide the variable name without mathematic operator.
        /// </summary>
        /// <example>
        /// $sysName
        /// $VarName1
        /// </example>
        private void ProcessList(int scanDetailIndex)
        {
            // Accepted forms are "$MatrixN", which lists every instance of matrix N, and "$name",
            // which lists one variable; surrounding whitespace is trimmed first.
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessList: Start. Index = {0}, Recipe = {1}",scanDetailIndex, scanDetailRecipe);
            }
            if (scanDetailRecipe != null)
            {
                scanDetailRecipe = scanDetailRecipe.Trim();
            }
            StringBuilder strBldr = new StringBuilder();
            // Check empty recipe
            if (String.IsNullOrEmpty(scanDetailRecipe))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessList: Empty recipe. Index ={0}",scanDetailIndex);
                }
                strBldr.AppendFormat("Empty recipe. Index = {0}",scanDetailIndex);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026", 2)
                                                 + scanDetailRecipe);
            }
            // Valid recipe should start with '$'
            if (scanDetailRecipe[0] != '$')
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessList: Invalid Recipe. Index = {0}. Recipe = {1}",scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Invalid recipe. Index = {0}. Recipe = {1}",scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026", 2)
                                                     + scanDetailRecipe);
            }
            // Drops the leading '$'; for "$" alone this leaves an empty string, which
            // ProcessVarList rejects.
            scanDetailRecipe= scanDetailRecipe.Remove(0, 1);

            // Check NO mathematic operator
            if (scanDetailRecipe.IndexOfAny(new Char[] {' ', '+', '-', '*', '/'}) != -1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessList: Mathematic operator found in the recipe of \"List\" type. Index = {0}. Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                }

                strBldr.AppendFormat("Mathematic operator found in the recipe of \"List\" type. Index = {0}. Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException
                    (NLocalMsg.Get_Exception_String("AG_ERR_WMI_014", "AG_ERR_INV_026" + scanDetailRecipe));
            }

            #region Matrix list recipe
            // A name longer than six characters that starts with "Matrix" in any letter case is
            // always taken as a matrix reference; for example "$matrix2" selects m_matrixList[2],
            // while "$MatrixName" fails the number parse below instead of being looked up as a
            // variable.
            int curMatrixIndex ;

            //Matrix list full recipe should be "Matrix" + "matrix index"
            //"Matrix".Length is 6
            if (scanDetailRecipe.Length > "Matrix".Length
                && string.Compare(scanDetailRecipe.Substring(0, "Matrix".Length), "Matrix", true) == 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ProcessList: Matrix List found. Index = {0}, Recipe ={1}", scanDetailIndex ,scanDetailRecipe);
                }

                // get matrix index
                try
                {
                    // Everything after "Matrix" must parse as an integer; "Matrix2" gives 2, while
                    // "Matrix2a" throws FormatException, which the bare catch turns into
                    // InvalidParameterException.
                    curMatrixIndex = System.Convert.ToInt32(scanDetailRecipe.Remove(0,"Matrix".Length));
                }
                catch
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessList: Invalid matrix index in recipe : {0}", scanDetailRecipe);
                    }
                    strBldr.AppendFormat("Invalid matrix index. Index = {0}. Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                    throw new InvalidParameterException
                     (NLocalMsg.Get_Exception_String("AG_ERR_WMI_008", scanDetailIndex));
                }
                // matrix index out of bound
                if (curMatrixIndex < 0 || curMatrixIndex >= m_matrixList.Count)
                {
                    // Reached when the parsed index is not a valid position, for example
                    // "$Matrix3" with only three matrices (indexes 0 to 2).
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessList: Matrix Index ({0}) is out of bound.", curMatrixIndex);
                    }
                    strBldr.AppendFormat("Matrix index is out of boud in the  Scandetail recipe. Index = {0}. Recipe = {1}", scanDetailIndex, scanDetailRecipe);
                    throw new InvalidParameterException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_009", scanDetailIndex));
                }

                ProcessMatrixList(scanDetailIndex, curMatrixIndex);
                // Names that are exactly "Matrix" or do not start with it fall through to the
                // single-variable lookup below.
                return;
            }//matrix index recipe
            #endregion

            // recipe is a variable name
            ProcessVarList(scanDetailIndex, scanDetailRecipe);
        }

        /// <summary>
        /// Outputs a single record for a named variable; varName has already lost its '$' prefix in
        /// ProcessList.
        /// </summary>
        private void ProcessVarList(int scanDetailIndex, string varName)
        {
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;

            if (String.IsNullOrEmpty(varName))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessVarList: Empty or null variable name.");
                }
                StringBuilder strBldr = new StringBuilder();
                strBldr.AppendFormat("Variable name is empty or null in the recipe. Index = {0}, Recipe ={1}",
                    scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException
                    (NLocalMsg.Get_Exception_String("AG_ERR_WMI_010", scanDetailIndex));
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessVarList: Start. Index = {0}, var name = {1}", scanDetailIndex, varName);
            }
            // The Hashtable indexer returns null for an unknown key, and keys are compared
            // case-sensitively, so "$SysName" does not find a variable registered as "sysName".
            Variable var = (Variable)m_varMap[varName];
            if (var == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessVarList: Null reference to variable object. variable name = {0}", varName);
                }
                StringBuilder strBldr = new StringBuilder();
                strBldr.AppendFormat("Null reference to variable object when process scan detail. variable name = {0}, index = {1}, recipe = {2}", varName, scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException
                    (NLocalMsg.Get_Exception_String("AG_ERR_WMI_011", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            // valid recipe

            ReportData report = new ReportData();
            ReportDataItem item = new ReportDataItem();

            item.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName;
            item.DataType = AgentDataType.List;
            // The record's value is whatever Variable.ToString produces, and its type is always
            // List, whatever the variable's own DataType is.
            item.DataValue = var.ToString();

            report.AddDataItem(item);
            m_dataToReport.Add(report);
        }
       

        /// <summary>
        /// Iterate all variables or the first variable and output into the report.
        /// </summary>
        private void ProcessMatrixList(int scanDetailIndex, int matrixIndex)
        {
            //check debug to save time
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMatrixList: Start. scan detail index = {0}, matrix index = {1}",
                    scanDetailIndex, matrixIndex);
            }
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;
            if (scanDetailRecipe != null)
            {
                scanDetailRecipe = scanDetailRecipe.Trim();
            }

            StringBuilder strBldr = new StringBuilder();
            // Every variable of the matrix is treated as one column; instance k of the report
            // takes CurValue[k] from each column.
            Matrix matrix = m_matrixList[matrixIndex];
            // Count taken from the first variable; every other variable must match it exactly.
            int numInstanceData = 0;

            // make sure All variables have same instance number
            for (int i = 0; i < matrix.Variables.Count; i++)
            {

                //if m_allowNulldata is false, remove all null data in each variable
                //before check the instance number
                if(!m_allowNullData)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ProcessMatrixList: Remove all null data from variable {0}",
                            matrix.Variables[i].Name);
                    }
                    // This changes the shared Variable object, so later scan details that
                    // reference the same variable through m_varMap see the list without nulls.
                    matrix.Variables[i].RemoveNullData();
                }

                // The first variable sets the expected count; for example counts 4, 4, 3 make the
                // third variable fail with its name in the exception.
                if (i == 0)
                {
                    numInstanceData = matrix.Variables[i].CurValue.Count;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ProcessMatrixList: The size of first variable {0} is {1}",
                            matrix.Variables[i].Name,numInstanceData);
                    }
                }
                else if (numInstanceData != matrix.Variables[i].CurValue.Count)
                {
                    
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessMatrixList: The size of variable {0} is {1} and is different from the first variable {2}", matrix.Variables[i].Name, matrix.Variables[i].CurValue.Count, matrix.Variables[0].Name);
                    }

                    strBldr.AppendFormat("Variable {0}'s instance number doesn't match when processing recipe :{1}", matrix.Variables[i].Name, scanDetailRecipe);
                    throw new InvalidParameterException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_013", matrix.Variables[i].Name));
                }
            }// for matrix.vars
            // Also reached when the matrix has no variables at all, because the loop never runs
            // and the count stays 0.
            if (numInstanceData == 0)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessMatrixList: No instance found.");
                }

                strBldr.AppendFormat("No instance data found when process scan detail. Index = {0}, Recipe = {1}",scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_012", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMatrixList: all variables have {0} instance data.", numInstanceData);
            }
            // send result as string to server
            for (int curInstance = 0; curInstance < numInstanceData; curInstance++)
            {
                // CurValue entries are cast to string, so list values must be strings or null; the
                // first variable's value is the one the hotfix filter tests.
                string windowsUpdateString = (string)matrix.Variables[0].CurValue[curInstance];
                
                // With RemoveHotFix, an instance is dropped when its first value contains both
                // "Windows" and "HotFix", both "Windows" and "Update", both "Security" and
                // "Update", or both "Microsoft" and "HotFix", each as tested by
                // RegexCommand.Search; for example "Security Update for Windows" is dropped and
                // "Windows Media Player" is kept. Any other filter type keeps every instance.
                if (matrix.FilterType != MatrixFilterType.RemoveHotFix ||
                    (
                    (!RegexCommand.Search(windowsUpdateString, "Windows", true) || !RegexCommand.Search(windowsUpdateString, "HotFix", true)) &&
                    (!RegexCommand.Search(windowsUpdateString, "Windows", true) || !RegexCommand.Search(windowsUpdateString, "Update", true)) &&
                    (!RegexCommand.Search(windowsUpdateString, "Security", true) || !RegexCommand.Search(windowsUpdateString, "Update", true)) &&
                    (!RegexCommand.Search(windowsUpdateString, "Microsoft", true) || !RegexCommand.Search(windowsUpdateString, "HotFix", true))
                    ))
                {
                    // One ReportData per kept instance, holding one item per variable named after
                    // the variable and typed with its DataType.
                    ReportData report = new ReportData();
                    for (int curVar = 0; curVar < matrix.Variables.Count; curVar++)
                    {
                        ReportDataItem item = new ReportDataItem();

                        //set variable's name
                        item.DataName = matrix.Variables[curVar].Name;

                        //set variable's type
                        item.DataType = matrix.Variables[curVar].DataType;

                        // set variable's value
                        item.DataValue = (string)matrix.Variables[curVar].CurValue[curInstance];
                        // add cooked variable to report
                        if(Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ProcessMatrixList: add one cooked data. Instance Index = {0}, Variable name = {1}, Type = {2}, Value = {3}",
                                curInstance,item.DataName, item.DataType.ToString(),item.DataValue);
                        }
                        report.AddDataItem(item);
                    }//for (cocrentVar
                    // Three variables with four kept instances yield four records of three items
                    // each.
                    m_dataToReport.Add(report);
                }
            }//for (curInstance

        }

        //check to see if item is in full list. Item has to be delimited by comma and nothing else
        private bool IsMatchedCompareList(string fullList, string item)
        {
            // Starts the search at the beginning of fullList.
            return IsMatchedCompareList(fullList,item,0);
        }
        //check to see if item is in full list. Item has to be delimited by comma and nothing else
        private bool IsMatchedCompareList(string fullList, string item, int startIndex)
        {
            // Expects fullList wrapped and separated by commas, as built in CompareStringList, so
            // a whole entry is always preceded and followed by a comma.
            bool bFound = false;
            // string.IndexOf(string, int) compares case-sensitively, so "abc" and "ABC" are
            // different entries.
            int i = fullList.IndexOf(item, startIndex);
            if (i != -1)
            {
                // j points at the character just after the match and i, after the decrement, at
                // the character just before it.
                int j = i + item.Length;
                i--;

                // A match touching either end of fullList cannot be bounded by commas and is
                // reported as not found without searching further.
                if ((i >= 0) && (j <= fullList.Length-1))
                {
                    // Example: in ",abc,ab," the item "ab" first matches inside "abc" at index 1;
                    // the next character 'c' is not a comma, so the search resumes below.
                    if (fullList.Substring(i, 1) == "," && fullList.Substring(j, 1) == ",")
                    {
                        bFound = true;
                    }
                    // this portion of string has been searched, request loop again with delimiter included
                    else
                    {
                        // i + 2 is one past the start of the rejected match, so that occurrence is
                        // skipped; in the example the second search finds "ab" at index 5 with
                        // commas at 4 and 7 and returns true.
                        bFound = IsMatchedCompareList(fullList, item, i + 2);
                    }
                }
            }
            return bFound;
        }

        // return a collection of values in dataList that do not appear in compareList
        private StringCollection CompareStringList(StringCollection compareList, Hashtable dataList)
        {
            // Only values in dataList that are missing from compareList are returned; entries that
            // appear only in compareList do not count as differences.
            StringCollection unMatchList = new StringCollection();
            
            // check for null or empty arguments  - 
            if ( (( compareList == null ) || (compareList.Count == 0)) && ((dataList == null) || (dataList.Count == 0)) )
            {
                // Both sides empty or null gives an empty result, which ProcessCompare reports as
                // matched.
                return unMatchList;
            }
            if ((compareList == null) || (compareList.Count == 0))
            {
                // With no approved values, every data value is unmatched; commas are turned into
                // spaces so they cannot act as separators later.
                foreach(DictionaryEntry entry in dataList) 
                {
                    unMatchList.Add(((string)entry.Key).Replace(',', ' ').Trim());
                }
                return unMatchList;
            }
            if ((dataList == null) || (dataList.Count == 0))
            {
                // No data values means nothing can be unmatched.
                return unMatchList;
            }

            // preload compareStringBldr with existing comparison list to match
            // use comma to identify the start and end of all strings
            StringBuilder compareStringBldr = new StringBuilder("");
            // Builds ",v1,v2,...,vn," so each approved value is bounded by commas on both sides;
            // an approved value that itself contains a comma therefore behaves as several entries.
            foreach(string compareValue in compareList)
            {
                    compareStringBldr.Append(",");
                    compareStringBldr.Append(compareValue);
            }
            compareStringBldr.Append(",");
            string toMatch = compareStringBldr.ToString();

            // Compare each data value to see if it's in the comparisonList already
            string item;
            foreach (DictionaryEntry entry in dataList) 
            {

                // The same comma-to-space replacement as above, so a data value such as "a,b"
                // becomes "a b" and can never match two approved entries at once.
                item = ((string)entry.Key).Replace(',', ' ').Trim();
                // Hashtable enumeration order is unspecified, so the unmatched values are not in
                // the order in which the variable reported them.
                if (!IsMatchedCompareList(toMatch,item))
                {
                    unMatchList.Add(item);
                }

            }
            return unMatchList;
        }
        /// <summary>
        /// Encapsulate list of data into another stringCollection, where items
        /// are grouped by a length that is less than or equal to 8k. This enables
        /// larger data to be sent to server
        /// </summary>
        private StringCollection EncodeStringList(StringCollection dataSource)
        {
            //create a stringCollection for data sent to agent core.
            //This will allow large data be sent to server
            StringCollection encodedStringList = new StringCollection();
            // Null or empty input yields an empty collection, so ProcessCompare adds no string
            // items.
            if((dataSource ==null) || (dataSource.Count == 0) )
            {
                return encodedStringList;
            }
 
            // iterate to pack compare items into less than 8k string, separated by ",,"
            StringBuilder tempStringBldr = new StringBuilder();
            // Counts items placed in the current chunk; zero means the next item needs no ",,"
            // separator in front of it.
            int i=0;
            foreach(string item in dataSource) 
            {
                // The two separator characters are counted even for the first item of a chunk.
                // Example: with a 5000-character chunk, a 4000-character item gives 5000 + 2 +
                // 4000 = 9002, which is over 8192, so a new chunk starts.
                if(tempStringBldr.Length + ",,".Length + item.Length > 8192)
                {
                        // Only a non-empty chunk is flushed; an item longer than 8190 characters
                        // arriving at an empty builder is placed alone and that chunk exceeds
                        // 8192.
                        if(tempStringBldr.Length > 0)
                        {
                            encodedStringList.Add(tempStringBldr.ToString());
                            tempStringBldr.Remove(0, tempStringBldr.Length);
                            i = 0;
                        }
                        // The item that did not fit starts the new chunk without a leading
                        // separator; i becomes 1 after the increment below.
                        tempStringBldr.Append(item);

                    }
                    else
                    {
                        // Separator goes between items only, so a chunk of "a", "b", "c" reads
                        // "a,,b,,c".
                        if(i != 0)
                        {
                            tempStringBldr.Append(",,");
                        }

                        tempStringBldr.Append(item);
                    }
                    i++;
            }
            // Flushes the last partly filled chunk.
            if(tempStringBldr.Length > 0)
            {
                encodedStringList.Add(tempStringBldr.ToString());
            }

            return encodedStringList;
        }



        /// <summary>
        /// Emits a pass/fail boolean record named "&lt;ScanDetailName&gt;0", then up to five string
        /// records named "&lt;ScanDetailName&gt;1" to "&lt;ScanDetailName&gt;5" carrying the
        /// unmatched values packed by EncodeStringList.
        /// </summary>
        private void ProcessCompare(int scanDetailIndex)
        {
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;
            if (scanDetailRecipe != null)
            {
                scanDetailRecipe = scanDetailRecipe.Trim();
            }

            StringBuilder strBldr = new StringBuilder();
            // Check empty recipe
            if (String.IsNullOrEmpty(scanDetailRecipe))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessCompare: Empty or null recipe. Index = {0}", scanDetailIndex);
                }

                strBldr.AppendFormat("Empty or null recipe. Index = {0}", scanDetailIndex);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            // Valid recipe should start with '$'
            if (scanDetailRecipe[0] != '$')
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessCompare: Invalid recipe for compare type. Index = {0}, Recipe = {1}", scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Invalid Scandetail recipe. Index = {0}. Recipe = {1}", scanDetailIndex,  scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026","AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessCompare: Start. Index = {0}, Recipe = {1}", scanDetailIndex, scanDetailRecipe);
            }
            // Removes the '$' so the remainder is used directly as the m_varMap key.
            scanDetailRecipe = scanDetailRecipe.Remove(0, 1);

            //check mathematic operator
            if (scanDetailRecipe.IndexOfAny(new Char[] { ' ', '+', '-', '*', '/' }) != -1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessCompare: Mathematic operator found in the recipe. Index = {0}, Recipe =${1}",scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Mathematic operator found in the recipe. Index = {0}. Recipe = ${1}", scanDetailIndex,  scanDetailRecipe);
                throw new InvalidParameterException
                    (NLocalMsg.Get_Exception_String("AG_ERR_INV_026", "AG_ERR_WMI_014", "AG_ERR_WMI_034",scanDetailIndex.ToString()));
            }
            // The variable's MatrixIndex selects the matrix whose Comparings list and FilterType
            // apply to this comparison.
            Variable var = (Variable) m_varMap[scanDetailRecipe];
            // A math result (matrix index -1) has no matrix to hold approved values.
            if (var ==null || var.MatrixIndex < 0)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessCompare: Null reference to the variable object defined in the recipe. Index = {0}, Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Null reference to the variable object defined in the recipe. Index = {0}, Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_015", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }


            // copy unique string values from matrix parser variable result
            // toss out other types
            Hashtable dataValueHash  = new Hashtable(var.CurValue.Count);
            // Reduces the variable's values to distinct trimmed non-empty strings; entries must be
            // strings or null because of the cast.
            for (int i=0; i < var.CurValue.Count; i++ )
            {
                string dataValue = (string) var.CurValue[i];
                if(dataValue != null)
                {
                    dataValue = dataValue.Trim();
                }
                if (dataValue != null && dataValue.Length > 0 )
                {

                    // The same hotfix filter as ProcessMatrixList, applied to each value; the
                    // ContainsKey test keeps duplicates out, since Hashtable.Add would throw on
                    // them.
                    if ( (m_matrixList[var.MatrixIndex].FilterType != MatrixFilterType.RemoveHotFix ||
                        (
                        (!RegexCommand.Search(dataValue, "Windows", true) || !RegexCommand.Search(dataValue, "HotFix", true)) &&
                        (!RegexCommand.Search(dataValue, "Windows", true) || !RegexCommand.Search(dataValue, "Update", true)) &&
                        (!RegexCommand.Search(dataValue, "Security", true) || !RegexCommand.Search(dataValue, "Update", true)) &&
                        (!RegexCommand.Search(dataValue, "Microsoft", true) || !RegexCommand.Search(dataValue, "HotFix", true))
                        ))
                        && !dataValueHash.ContainsKey(dataValue))
                    {
                        dataValueHash.Add(dataValue, dataValue);
                    }

                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ProcessCompare: Remove one null or empty data value.");
                    }
                }
            }

            // compare hash with comparsionList
            ReportData report = new ReportData();
            ReportDataItem  item = new ReportDataItem();
            // The boolean record comes first, so it always precedes the string records of the same
            // scan detail in m_dataToReport.
            item.DataType = AgentDataType.Boolean;
            // The "0" suffix is the first of the numbered names; the string records use 1 onwards.
            item.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName + "0";

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessCompare: Before compare: data list = {0}, compare list = {1}", m_matrixList[var.MatrixIndex].Comparings.ToString(), dataValueHash.ToString());
            }

            // Unmatched means present in the variable but absent from the matrix's approved list.
            StringCollection unMatchedStringList = CompareStringList(m_matrixList[var.MatrixIndex].Comparings, dataValueHash);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessCompare: After compare: unmatchList = {0}, Count = {1}", unMatchedStringList.ToString(), unMatchedStringList.Count);

            }

            // compliance check will fail if array contains more than 0 elements
            if (unMatchedStringList.Count > 0)
            {
                // At least one unapproved value makes the check fail.
                item.DataValue = "0";
            }
                // otherwise the data set is 'matched'
            else
            {
                // Also reached when the variable has no usable values, because CompareStringList
                // returns an empty list for empty data.
                item.DataValue = "1";
            }
            report.AddDataItem(item);
            m_dataToReport.Add(report);


            //create a stringCollection for data sent to agent core.
            //This will allow large data be sent to server
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessCompare: Start encode unmatched string list.");
            }
            // Packing keeps each reported string at about 8192 characters while still carrying
            // many values.
            StringCollection encodedDataList = EncodeStringList(unMatchedStringList);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessCompare: {0} string list is created after encoding.", encodedDataList.Count);
            }

            //save the first 5 values to display in the database
            int numLoops = encodedDataList.Count;
            // At most five chunks are reported; any unmatched values in a sixth or later chunk are
            // not sent, although the "0" record still reflects them.
            if (numLoops > 5)
            {
                numLoops = 5;
            }

            // add up to 5 StringData reportItems from processed compareResult
            for (int i = 0; i < numLoops; i++)
            {
                report = new ReportData();
                item = new ReportDataItem();

                // Chunk i is named with suffix i + 1, for example three chunks give the names
                // "X1", "X2" and "X3" for scan detail "X".
                item.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName + Convert.ToString(i+1);
                item.DataType = AgentDataType.STRING;
                item.DataValue = encodedDataList[i];
                report.AddDataItem(item);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ProcessCompare: added one data item. Name = {0}, Type = {1}, Value = {2}", item.DataName, item.DataType.ToString(), item.DataValue);

                }

                m_dataToReport.Add(report);
            }

        }

        /// <summary>
        /// Boolean recipes share all validation with string recipes; only the value conversion
        /// differs.
        /// </summary>
        private void ProcessBooleanRecipe(int scanDetailIndex)
        {
             ProcessString(scanDetailIndex, true);
        }

        /// <summary>
        /// This method handle cooking Boolean or String type data.
        /// It create report data and add into reportDataCollection.
        /// </summary>
        private void ProcessString(int scanDetailIndex, bool isBooleanValue)
        {
            // Outputs the first value of one variable as a single record; used for boolean, string
            // and timestamp scan details and for numeric ones without an operator.
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;
            if(scanDetailRecipe != null)
            {
                scanDetailRecipe = scanDetailRecipe.Trim();
            }

            StringBuilder strBldr = new StringBuilder();
            //check empty or null recipe
            if (String.IsNullOrEmpty(scanDetailRecipe))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: Null or empty recipe. Index = {0}", scanDetailIndex);
                }
                strBldr.AppendFormat("Empty or null recipe. Index = {0}", scanDetailIndex);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            //check recipe must start with '$'
            if (scanDetailRecipe[0] != '$')
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: Invalid recipe. Index = {0}, Recipe ={1}", scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Invalid recipe. Index = {0}. Recipe = {1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }

            if (isBooleanValue)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ProcessString: Start to process boolean recipe. Index = {0}, Receip ={1}", scanDetailIndex, scanDetailRecipe);
                }
            }
            else if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessString: Start to process string recipe. Index = {0}, Receip ={1}", scanDetailIndex, scanDetailRecipe);
            }
            // Unlike the list and compare checks, a second '$' is rejected too, so "$$x" or "$a$b"
            // fails here.
            scanDetailRecipe = scanDetailRecipe.Remove(0, 1);

            //check mathematic operator
            if (scanDetailRecipe.IndexOfAny(new Char[] { '$', ' ', '+', '-', '*', '/' }) != -1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: Mathematic operator found in the recipe. Index = {0}, Recipe = ${1}",
                        scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Mathematic operator found in the recipe. Index = {0}. Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException
                    (NLocalMsg.Get_Exception_String("AG_ERR_WMI_014", "AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }
            // Unknown names yield null from the Hashtable and fail below.
            Variable var = (Variable) m_varMap[scanDetailRecipe];
            if (var == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: null reference to variable object. Index = {0}, Recipe = ${1}",scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Null reference to variable object when process scan detail. Index ={0} Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_015", "AG_ERR_WMI_034",scanDetailIndex.ToString()));
            }

            // check other error
            if (var.CurValue == null || var.CurValue.Count == 0)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: variable {0} doesn't have instance data.", var.Name);
                }
                strBldr.AppendFormat("No instance data found. Index = {0}, Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_012","AG_ERR_WMI_034", scanDetailIndex.ToString()));
            }
            
            // Compatibility depends on both types: STRING variables suit every scan type,
            // TIMESTAMP variables suit only TIMESTAMP, and numeric or Boolean variables suit only
            // numeric or Boolean scan types; for example a UINT32 variable in a STRING recipe is
            // rejected.
            if (!IsTypeMatch(var.DataType, m_scanDetailList[scanDetailIndex].ScanDetailType))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: variable type doesn't match recipe type. Variable type = {0}, Recipe type = {1}, Index ={2}",
                        var.DataType.ToString(), m_scanDetailList[scanDetailIndex].ScanDetailType.ToString(), scanDetailIndex);
                }
                strBldr.AppendFormat("Invalid Recipe type. Index = {0}, Recipe = {1}, Type = {2}", scanDetailIndex, scanDetailRecipe, m_scanDetailList[scanDetailIndex].ScanDetailType.ToString());
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_027", scanDetailIndex.ToString()));
            }
            // Only the first instance is reported; the others are just logged at warning level.
            if (var.CurValue.Count > 1 && Logger.IsWarnEnabled)
            {
                Logger.WarnFormat("ProcessString:  {0}instance data found and only first instance data will be returned. Index = {1}, Recipe = ${2}",var.CurValue.Count, scanDetailIndex, scanDetailRecipe);
            }
            // A null first value is an error even when allowNullData is true.
            string value = (string) var.CurValue[0];
            if (value == null)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessString: null data found. Index = {0}, Recipe = ${1}", scanDetailIndex, scanDetailRecipe);
                }
                strBldr.AppendFormat("Null data found when process recipe. Index = {0}, Recipe =${1}", scanDetailIndex, scanDetailRecipe);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_015", scanDetailIndex.ToString()));
            }

            // valid recipe
            ReportData report = new ReportData();
            ReportDataItem item = new ReportDataItem();

            if (isBooleanValue)
            {
                ushort intValue;
                try
                {
                    // Convert.ToUInt16 throws for text such as "yes" or for values outside 0 to
                    // 65535 such as "-1"; the bare catch turns both into
                    // InvalidParameterException.
                    intValue = Convert.ToUInt16(value);
                }
                catch
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ProcessString: Unable to convert {0} to boolean . Index = {1}, Recipe = ${2}", value, scanDetailIndex, scanDetailRecipe);
                    }
                    strBldr.AppendFormat("Unable to convert {0} to boolean value. Index = {1}, Recipe = ${2}", value, scanDetailIndex, scanDetailRecipe);
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_016", scanDetailIndex.ToString()));
                }
                item.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName;
                item.DataType = var.DataType;
                // Any non-zero number maps to "1"; for example "5" becomes "1" and "0" stays "0".
                if (intValue == 0)
                {
                    item.DataValue = "0";
                }
                else
                {
                    item.DataValue = "1";
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ProcessString: added one cooked data. Name = {0}, Type = {1}, Value ={2}",item.DataName, item.DataType.ToString(),item.DataValue);
                }
                report.AddDataItem(item);
            }
            else// String recipe
            {
                item.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName;
                // Both branches label the record with the variable's DataType, not with the scan
                // detail's type.
                item.DataType = var.DataType;
                item.DataValue = value;
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ProcessString: added one cooked data. Name = {0}, Type = {1}, Value ={2}", item.DataName, item.DataType.ToString(), item.DataValue);
                }
                report.AddDataItem(item);
            }
            m_dataToReport.Add(report);
        }


        /// <summary>
        /// Timestamps are reported as their raw string; the TIMESTAMP-specific rule lives in
        /// IsTypeMatch.
        /// </summary>
        private void ProcessTimeStamp(int scanDetailIndex)
        {
            ProcessString(scanDetailIndex, false);

        }

        /// <summary>
        /// Add new recipe type for WMI module.
        /// 1. add new AgentDataType
        /// 2. add processing code in ProcessScanDetails
        /// 3. modify this method
        /// 4. Add database update script
        /// </summary>
        private void ProcessMathRecipe(int scanDetailIndex)
        {
            // Handles numeric scan details: a recipe without any of the operators ^ @ + - * / is
            // handed to ProcessString, otherwise its terms are substituted, evaluated, reported
            // and stored as a new variable.
            string scanDetailRecipe = m_scanDetailList[scanDetailIndex].ScanDetailRecipe;
            if (scanDetailRecipe != null)
            {
                scanDetailRecipe = scanDetailRecipe.Trim();
            }

            StringBuilder strBldr = new StringBuilder();
            //check empty or null recipe
            if (String.IsNullOrEmpty(scanDetailRecipe))
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ProcessMathRecipe: Empty or null recipe. Index ={0}", scanDetailIndex);
                }
                strBldr.AppendFormat("Empty or null recipe.Index = {0}",  scanDetailIndex);
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_026",  scanDetailIndex.ToString()));
            }

            //At least one operator is used.
            if (scanDetailRecipe.IndexOfAny(new char[] { '^', '@', '+', '-', '*', '/' }) == -1)
            {
                // Since there is no operator in this scandetail, it should be handled by below function
                ProcessString(scanDetailIndex, false);
                // For example "$cpuLoad" contains no operator and is reported as the variable's
                // first value, type-checked by IsTypeMatch.
                return;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMathRecipe: started. Index = {0}, Recipe = {1}",scanDetailIndex, scanDetailRecipe);
            }
            // May throw WaitForNextPollingException, in which case nothing is reported and no
            // variable is registered for this scan detail.
            string rpnString = GenerateRPNString(scanDetailRecipe, scanDetailIndex);
            // The result string is already converted to the scan detail's numeric type.
            string result = CalculateRPN(rpnString, scanDetailIndex);
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMathRecipe: Calculation result = {0}", result);
            }

            // valid recipe
            ReportData report= new ReportData();
            ReportDataItem reportItem = new ReportDataItem();

            reportItem.DataName = m_scanDetailList[scanDetailIndex].ScanDetailName;
            // Math records carry the scan detail's own type, unlike string records, which use the
            // variable's type.
            reportItem.DataType = m_scanDetailList[scanDetailIndex].ScanDetailType;
            reportItem.DataValue = result;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMatchRecipe: added one cooked data. Name = {0}, Type = {1}, Value ={2}", reportItem.DataName, reportItem.DataType.ToString(), reportItem.DataValue);
            }
            report.AddDataItem(reportItem);
            m_dataToReport.Add(report);

            //create new variable object to register this new result
            Variable var = new Variable("", m_scanDetailList[scanDetailIndex].ScanDetailName);
            // Index -1 marks a computed value with no matrix behind it; ProcessCompare rejects
            // such variables because there is no Comparings list to check against.
            var.VarIndex = -1;
            var.MatrixIndex = -1;
            var.DataType = m_scanDetailList[scanDetailIndex].ScanDetailType;
            var.CurValue.Add(result);
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ProcessMatchRecipe: Insert {0} into variable map for reference by other recipes.", m_scanDetailList[scanDetailIndex].ScanDetailName);
            }
            // Later scan details can reference this result by name; Hashtable.Add throws if a
            // variable with the same name already exists, including one from a matrix.
            m_varMap.Add(var.Name, var);
        }
        
        /// <summary>
        /// Create RPN string.
        /// </summary>
        private string GenerateRPNString(string recipe, int scanDetailIndex)
        {
            // Tokens are separated by spaces only, and their order is kept unchanged, so the
            // recipe itself must already be in postfix order, for example "$a $b +".
            string[] itemList = recipe.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries);

            StringBuilder rpnStringBldr = new StringBuilder();

            StringBuilder strBldr = new StringBuilder();
            // Collected over all tokens so that every delta or average term in the recipe gets
            // HasDeltaValue set in the same pass.
            bool bWaitForNextPolling = false;
            string item = null;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("GenerateRPNString: start. index = {0}, recipe = {1}", scanDetailIndex ,recipe);
            }

            for (int i = 0; i < itemList.Length; i++)
            {
                item = itemList[i].Trim();
                // '$' takes the current value, '^' the delta from the previous sample and '@' the
                // average over the samples; any other token is copied as written.
                if (item[0] == '$' || item[0] == '^' || item[0] == '@')
                {

                    char process = item[0];
                    string name = item.Substring(1);

                    // The name after the prefix must be registered in m_varMap, either from a
                    // matrix or from an earlier numeric scan detail.
                    Variable var = (Variable)m_varMap[name];

                    // NO variable error.
                    if (var == null)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("GenerateRPNString: Null reference to Variable {0} found.", name);
                        }
                        strBldr.AppendFormat("The value of variable referred in the recipe is not defined. Variabe Name ={0}, Index = {1}, Recipe ={2}", name, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);

                        throw new InvalidParameterException
                            (NLocalMsg.Get_Exception_String("AG_ERR_WMI_018", scanDetailIndex.ToString()));
                    }

                    // Nulls are removed from the shared variable before use, so later scan details
                    // also see the stripped list.
                    var.RemoveNullData();
                    if (var.CurValue == null || var.CurValue.Count == 0)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("GenerateRPNString: Variable {0} 's data is null. ", name);
                        }
                        strBldr.AppendFormat("The variable referred in the recipe has null value. Variabe Name = {0} Index ={1},Recipe = {2}.", name, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);

                        // This exception type is not caught by ProcessScanDetails, so an empty
                        // variable stops processing altogether.
                        throw new WMINoInstanceFoundException
                            (NLocalMsg.Get_Exception_String("AG_ERR_WMI_019", scanDetailIndex.ToString()));
                    }
                    if (var.CurValue.Count > 1 && Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("GenerateRPNString: Variable {0} has {1} instance data.", name, var.CurValue.Count);
                    }

                    switch (process)
                    {
                        case '$':
                        {
                            // Only the first current value is used; for example a = "4" and b =
                            // "6" turn "$a $b +" into "4 6 +".
                            rpnStringBldr.AppendFormat("{0} ", ((string)var.CurValue[0]).Trim());
                            break;
                        }
                        case '^':
                        {

                            if(var.OldValue == null || var.OldValue.Count == 0)
                            {
                                // Marks the variable as needing a previous sample, and no term is
                                // appended for it; the polling exception below prevents evaluating
                                // the incomplete expression.
                                var.HasDeltaValue = true;
                                bWaitForNextPolling = true;
                                if(Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("GenereateRPNString: No old value found for variable {0}. Wait for the next polling.",var.Name);
                                }
                            }
                            else
                            {
                                // The delta is computed by Variable.GetDeltaValue from its current
                                // and old values.
                                rpnStringBldr.AppendFormat("{0} ", var.GetDeltaValue());
                            }
                            break;
                        }
                        case '@':
                        {
                            if (var.OldValue == null || var.OldValue.Count == 0)
                            {
                                bWaitForNextPolling = true;
                                var.HasDeltaValue = true;

                                if(Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("GenereateRPNString: No old value found for variable {0}. Wait for the next polling.",var.Name);
                                }
                            }
                            else
                            {
                                // The average is computed by Variable.GetAverageValue and needs
                                // old values, like the delta.
                                rpnStringBldr.AppendFormat("{0} ", var.GetAverageValue());
                            }
                            break;
                        }

                    }//switch

                }//$^@
                else
                {
                    // Operators and numeric literals pass through unchanged and are checked below
                    // along with the substituted values.
                    rpnStringBldr.AppendFormat("{0} ", item);
                }
            }//for i

            //waiting for next polling
            if (bWaitForNextPolling)
            {
                // Thrown after the loop, so variables marked above keep HasDeltaValue for the next
                // poll.
                throw new WaitForNextPollingException("");
            }

            // Trim removes the trailing space left by the "{0} " formatting.
            string rpnString = rpnStringBldr.ToString().Trim();

            //check string here
            bool bIncludeInvalidChar = false;
            // Only digits, '.', space and the four arithmetic operators are allowed; a substituted
            // value such as "1e5" or "3,5" fails here rather than in the calculator.
            for (int i = 0; i < rpnString.Length; i++)
            {
                switch (rpnString[i])
                {
                    case ' ':
                    case '*':
                    case '+':
                    case '-':
                    case '.':
                    case '/':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        {
                            break;
                        }
                    default: // invalid char found
                        {
                            bIncludeInvalidChar = true;
                            break;
                        }
                }
                if (bIncludeInvalidChar)
                {
                    break;
                }
            }
            // Also fails for a literal '^' or '@' token standing alone, since those characters are
            // not in the allowed set.
            if (bIncludeInvalidChar)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GenerateRPNString: Generated RPN String includes invalid char. RPN string = {0}", rpnString);
                }
                strBldr.AppendFormat("Invalid string for RPN Processing. RPN String: {0}. Recipe = {1}.", rpnString, recipe);
                throw new WMIRecipeMathLogicOpException
                    (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", recipe));
            }
            return rpnString;
        }

        private string CalculateRPN(string rpnString, int scanDetailIndex)
        {
            // RPNCalculation reports failure through a return code and writes the value into
            // rpnResult.
            RPNCalculation rpnCalc = new RPNCalculation();
            double rpnResult = 0;
            string result = null;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("CalculateRPN: Start. RPN string = {0}, index = {1}, Recipe = {2}",rpnString, scanDetailIndex , m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
            }
            // Code 0 is success; the failure codes are translated by the switch below.
            int errCode = rpnCalc.Calculate(rpnString, ref rpnResult);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("CaclculateRPN: Calculation error code = {0}",errCode);
            }

            StringBuilder strBldr = new StringBuilder();
            switch (errCode)
            {
                // Each numeric scan type has a case, so every type that reaches here through
                // ProcessMathRecipe gets a non-null result.
                case 0:
                {
                    // Converted to the proper return type
                    switch (m_scanDetailList[scanDetailIndex].ScanDetailType)
                    {
                        case AgentDataType.UINT8: // 11
                            // Convert's double-to-integer conversions round to the nearest
                            // integer, with halves going to the even neighbour, and throw
                            // OverflowException when out of range; for example 2.5 gives "2", 3.5
                            // gives "4" and 300 for UINT8 throws, which ProcessScanDetails does
                            // not catch.
                            result = Convert.ToString(Convert.ToByte(rpnResult));
                            break;
                        case AgentDataType.UINT16: // 13
                            result = Convert.ToString(Convert.ToUInt16(rpnResult));
                            break;
                        case AgentDataType.UINT32: // 15
                            result = Convert.ToString(Convert.ToUInt32(rpnResult));
                            break;
                        case AgentDataType.UINT64: // 17
                            result = Convert.ToString(Convert.ToUInt64(rpnResult));
                            break;
                        case AgentDataType.INT8: // 10
                            result = Convert.ToString(Convert.ToSByte(rpnResult));
                            break;
                        case AgentDataType.INT16: // 12
                            result = Convert.ToString(Convert.ToInt16(rpnResult));
                            break;
                        case AgentDataType.INT32: // 14
                            result = Convert.ToString(Convert.ToInt32(rpnResult));
                            break;
                        case AgentDataType.INT64: // 16
                            result = Convert.ToString(Convert.ToInt64(rpnResult));
                            break;
                        case AgentDataType.DOUBLE: // 18
                            // DOUBLE keeps the full value; double.ToString formats with the
                            // current culture.
                            result = rpnResult.ToString();
                            break;
                        case AgentDataType.BYTE:// 2
                        case AgentDataType.WORD: // 3
                            // BYTE and WORD results are both converted through a signed 16-bit
                            // integer, so for example 40000 overflows even for WORD.
                            result = Convert.ToString(Convert.ToInt16(rpnResult));
                            break;
                    }

                    break;
                }
                // Division by zero is not an error: the result is forced to 0 and converted like a
                // successful calculation.
                case -1:
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Divide by Zero occured: Returning zero as result");
                    }
                    rpnResult = 0;
                    // C# forbids falling through, so goto case reuses the type conversion of the
                    // success branch.
                    goto case 0;
                }
                // Codes -2 to -5 and any other unknown code all end in
                // WMIRecipeMathLogicOpException; they differ only in the logged reason.
                case -2:
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CalculateRPN: Failure reason: Empty RPN expression.");
                    }
                    strBldr.AppendFormat("RPN processing failure: Empty RPN expression. RPN String = {0}, Index = {1}, Recipe = {2}.", rpnString, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
                    throw new WMIRecipeMathLogicOpException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", scanDetailIndex.ToString()));
                }
                case -3:
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CalculateRPN: Failure reason: Invalid RPN expression.");
                    }
                    strBldr.AppendFormat("RPN processing failure: Invalid RPN expression. RPN String = {0}, Index = {1}, Recipe = {2}.", rpnString, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
                    throw new WMIRecipeMathLogicOpException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", scanDetailIndex.ToString()));
                }
                case -4:
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CalculateRPN: Failure reason: Invalid RPN format.");
                    }
                    strBldr.AppendFormat("RPN processing failure: Invalid RPN format. RPN String = {0}, Index = {1}, Recipe = {2}.", rpnString, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
                    throw new WMIRecipeMathLogicOpException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", scanDetailIndex.ToString()));
                }
                case -5:
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CalculateRPN: Failure reason: Unknown error.");
                    }
                    strBldr.AppendFormat("RPN processing failure: Unknown error. RPN String = {0}, Index = {1}, Recipe = {2}.", rpnString, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
                    throw new WMIRecipeMathLogicOpException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", scanDetailIndex.ToString()));
                }
                default:
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CalculateRPN: Failure reason: Unknown error.");
                    }
                    strBldr.AppendFormat("RPN processing failure: Unknown error. RPN String = {0}, Index = {1}, Recipe = {2}.", rpnString, scanDetailIndex, m_scanDetailList[scanDetailIndex].ScanDetailRecipe);
                    throw new WMIRecipeMathLogicOpException
                        (NLocalMsg.Get_Exception_String("AG_ERR_WMI_020", scanDetailIndex.ToString()));
                }

            }// end of switch

            // Reached only from the success and divide-by-zero paths.
            return result;
        }

        /// <summary>
        /// type1 is the variable's type and type2 the scan detail's type; the check is not
        /// symmetric, for example (STRING, INT32) matches but (INT32, STRING) does not.
        /// </summary>
        private bool IsTypeMatch(AgentDataType type1, AgentDataType type2)
        {
            bool matched = false;
            switch(type1)
            {
                // A string variable may feed any scan detail type.
                case AgentDataType.STRING:
                    matched = true;
                    break;
                // A timestamp variable matches only a timestamp scan detail.
                case AgentDataType.TIMESTAMP:
                    if(AgentDataType.TIMESTAMP == type2)
                    {
                        matched = true;
                    }
                    break;
                case AgentDataType.BYTE:
                case AgentDataType.WORD:
                case AgentDataType.Boolean:
                case AgentDataType.INT8:
                case AgentDataType.UINT8:
                case AgentDataType.INT16:
                case AgentDataType.UINT16:
                case AgentDataType.INT32:
                case AgentDataType.UINT32:
                case AgentDataType.INT64:
                case AgentDataType.UINT64:
                case AgentDataType.DOUBLE:
                    // Any numeric or Boolean variable matches any numeric or Boolean scan detail,
                    // so a DOUBLE variable can back a Boolean recipe.
                    switch(type2)
                    {
                        case AgentDataType.BYTE:
                        case AgentDataType.WORD:
                        case AgentDataType.Boolean:
                        case AgentDataType.INT8:
                        case AgentDataType.UINT8:
                        case AgentDataType.INT16:
                        case AgentDataType.UINT16:
                        case AgentDataType.INT32:
                        case AgentDataType.UINT32:
                        case AgentDataType.INT64:
                        case AgentDataType.UINT64:
                        case AgentDataType.DOUBLE:
                            matched = true;
                            break ;
                    }
                    break;
            }
            // Variable types not listed, such as List or Compare, never match.
            return matched;

        }

        /// <summary>
        /// Shared by all instances; the call sites test IsDebugEnabled and similar flags first so
        /// messages are only formatted when that level is on.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RecipeProcessor)));
    }

}
