/*
 * Variable holds one named value read during a scan: its property name, its variable and matrix
 * indexes, its declared data type, a delta flag, and two lists of string readings. The current
 * list and CurScanTime hold this scan, and the old list and LastScanTime hold the previous one.
 * AddValue and AddOldValue fill the two lists in arrival order, and IsNull, RemoveNullData and
 * ToString look only at the current list. GetDeltaValue and GetAverageValue need exactly one old
 * and one current reading, convert both to the integer type named by DataType, and read a smaller
 * current value as a counter that wrapped past its maximum. The average divides that difference by
 * the whole seconds between the two scan times, and any failure is logged and rethrown as a
 * GenericException carrying the variable name.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    /// <summary>
    /// Summary description for Variable.
    /// </summary>
    public sealed class Variable
    {
        /// <summary>
        /// WMI Property name
        /// </summary>
        private string m_propertyName;

        /// <summary>
        /// WMI instance name
        /// </summary>
        private string m_name;

        /// <summary>
        /// Variable index
        /// </summary>
        private int m_varIndex;


        /// <summary>
        /// Matrix index
        /// </summary>
        private int m_matrixIndex;

        /// <summary>
        /// Data type
        /// </summary>
        private AgentDataType m_dataType;

        /// <summary>
        /// Delta flag
        /// </summary>
        private bool m_hasDeltaValue;

        /// <summary>
        /// List of old values
        /// </summary>
        private ArrayList m_oldValue = new ArrayList();

        /// <summary>
        /// Last scan time
        /// </summary>
        private DateTime m_lastScanTime;

        /// <summary>
        /// List of current values
        /// </summary>
        private ArrayList m_curValue = new ArrayList();

        /// <summary>
        /// Current scan time 
        /// </summary>
        private DateTime m_curScanTime;

        /// <summary>
        /// Property Name
        /// </summary>
        public string PropertyName
        {
            get { return m_propertyName; }
            set { m_propertyName = value; }
        }

        /// <summary>
        /// Instance Name   
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Variable index
        /// </summary>
        public int VarIndex
        {
            get { return m_varIndex; }
            set { m_varIndex = value; }
        }

        /// <summary>
        /// Matrix index
        /// </summary>
        public int MatrixIndex
        {
            get { return m_matrixIndex; }
            set { m_matrixIndex = value; }
        }

        /// <summary>
        /// Agent data type
        /// </summary>
        public AgentDataType DataType
        {
            get { return m_dataType; }
            set { m_dataType = value; }
        }

        /// <summary>
        /// All current values are null
        /// </summary>
        /// <returns></returns>
        public bool IsNull()
        {
            // Starts at true, so an empty current list also counts as null, and one non-null entry
            // is enough to make it false. For example, ["7", null] gives false and [null, null]
            // gives true.
            bool retVal = true;
            foreach (string val in m_curValue)
            {
                if (val != null)
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Delta flag
        /// </summary>
        public bool HasDeltaValue
        {
            get { return m_hasDeltaValue; }
            set { m_hasDeltaValue = value; }
        }

        /// <summary>
        /// Lis of old value, from last scan
        /// </summary>
        public ArrayList OldValue
        {
            // Returns the live list rather than a copy, so anything a caller adds or removes
            // through it changes this variable's old values.
            get { return m_oldValue; }
        }

        /// <summary>
        /// Last scan time
        /// </summary>
        public DateTime LastScanTime
        {
            get { return m_lastScanTime; }
            set { m_lastScanTime = value; }
        }

        /// <summary>
        /// List of current value
        /// </summary>
        public ArrayList CurValue
        {
            // Returns the list object held at the moment of the call; after RemoveNullData swaps
            // in a new list, a reference taken earlier still points at the old list and its null
            // entries.
            get { return m_curValue; }
        }

        /// <summary>
        /// Current scan time 
        /// </summary>
        public DateTime CurScanTime
        {
            get { return m_curScanTime; }
            set { m_curScanTime = value; }
        }







        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="property"></param>
        /// <param name="name"></param>
        public Variable(string property, string name)
        {
            // Only the two names are set here; indexes stay 0, both lists start empty, and both
            // scan times stay at the DateTime default until their setters are called.
            m_propertyName = property;
            m_name = name;
        }

        /// <summary>
        /// Constructor of Variable
        /// </summary>
        public Variable()
        {
        }

        /// <summary>
        /// Add a new value to m_curValue array
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(string value)
        {
            // Null is accepted and stored as an entry, and duplicates are kept in arrival order.
            // IsNull, ToString and RemoveNullData all treat a null entry as a missing reading.
            m_curValue.Add(value);
        }

        /// <summary>
        /// Remove null data object in curValue
        /// </summary>
        public void RemoveNullData()
        {
            // An empty list is left as it is, with no new list allocated.
            if (m_curValue.Count == 0)
            {
                return;
            }

            //Create a new ArrayList and copy non-null value to it.
            ArrayList tmpList = new ArrayList();
            // Keeps the order of the non-null entries; for example, [null, "3", null, "9"] becomes
            // ["3", "9"].
            for (int i = 0; i < m_curValue.Count; i++)
            {
                string tmpItem = (string)m_curValue[i];
                if (tmpItem != null)
                {
                    tmpList.Add(tmpItem);
                }
            }

            //replace CurValue ArrayList with new one
            m_curValue = tmpList;
        }

        /// <summary>
        /// The text for current value
        /// </summary>
        /// <returns></returns>
		public override string ToString()
		{
			// An empty list and a list of nulls both print as "null". The first returns early, and
			// the second goes through the loop and gives "null,null" for two entries.
			if (m_curValue.Count == 0)
			{
				return "null";
			}

			//Create a string buffer to hold all data
			StringBuilder dataBuf = new StringBuilder();
			// Each entry is written followed by a comma, with null entries written as the word
			// null.
			for (int i = 0; i < m_curValue.Count; i++)
			{
				string tmpItem = (string)m_curValue[i];
				if (tmpItem == null)
				{
					dataBuf.AppendFormat("null,");
				}
				else
				{
					dataBuf.AppendFormat("{0},", tmpItem);
				}
			}

			//Remove the last ","
			string retVal = dataBuf.ToString().Trim();

			// Only the single trailing comma is cut, so ["5", null, "8"] gives "5,null,8". The
			// Trim before it also strips any spaces at the ends of the first and last values.
			int retValLen = retVal.Length;
			if (retValLen > 0 && retVal[retValLen - 1] == ',')
			{
				return retVal.Substring(0, retValLen - 1);
			}
			return retVal;
		}
		/// <summary>
		/// Add a new value to m_oldValue array
		/// </summary>
		/// <param name="value"></param>
		public void AddOldValue(string value)
        {
            // Like AddValue, this accepts null and duplicates. GetDeltaValue and GetAverageValue,
            // however, refuse to run unless this list holds exactly one entry.
            m_oldValue.Add(value);
        }


				///<see cref="dradaria.agent.framework.AgentLog"/>
#pragma warning disable 618
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Variable)));
#pragma warning restore 618
        /// <summary>
        /// Get delta value. This method will throw exceptions when detects error.
        /// The exceptions, message and handling should be defined in IR.
        /// However, this is not done
        /// </summary>
        /// <returns></returns>
        public string GetDeltaValue()
        {
            // check data
            if (IsNull())
            {
                // Checking IsErrorEnabled first skips building the formatted message when error
                // logging is off; every logging call in this class follows the same pattern.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetDeltaValue: Variable {0} has null value.", m_name);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }
            // Checked after IsNull, so a current list that is empty or all null is reported as a
            // null value before any count mismatch is reported.
            if (m_oldValue.Count != 1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetDeltaValue: Variable {0} has {1} instance of old value", m_name, m_oldValue.Count);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }
            // Together with the IsNull check above, passing this test means the single current
            // entry is non-null. The single old entry may still be null, and that case fails later
            // in Parse.
            if (m_curValue.Count != 1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetDeltaValue: Variable {0} has {1} instance of current value.", m_name, m_curValue.Count);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }

            // Both readings are written to the log before any conversion, so a failed parse can be
            // matched to its raw text.
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("GetDeltaValue: Started. Name = {0}, old value ={1}, current value = {2} type = {3}",
                    m_name,
                    (string)m_oldValue[0],
                    (string)m_curValue[0],
                    m_dataType.ToString());
            }

            // Stays empty only if no case sets it; every path that leaves the switch without
            // setting it throws instead.
            string retVal = "";
            ///Because current value will be less then old value due to L/H rollover
            ///The current value - oldvalue should return a positive big number.
            ///In this case we need to calculate the rollover value firstly.
            try
            {
                // Each integer case parses both strings as its own type, so a reading outside that
                // type's range fails here rather than being truncated. For example, "300" under
                // Int8 raises OverflowException.
                switch (m_dataType)
                {
                    case AgentDataType.Int8:
                        {
                            sbyte oldValue = SByte.Parse((string)m_oldValue[0]);
                            sbyte curValue = SByte.Parse((string)m_curValue[0]);
                            // A smaller current reading is treated as rollover: the steps up to the
                            // type's maximum, one to its minimum and on to the current value; for
                            // UInt8, old 250 and current 5 give 255 - 250 + 5 + 1 = 11.
                            if (curValue < oldValue) //rollover occurs
                            {
                                retVal = string.Format("{0}", SByte.MaxValue - oldValue + curValue - SByte.MinValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.UInt8:
                        {
                            byte oldValue = Byte.Parse((string)m_oldValue[0]);
                            byte curValue = Byte.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                retVal = string.Format("{0}", Byte.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    // The Int16 values are promoted to int before the arithmetic, so nothing
                    // wraps. For example, old 32000 and current -32000 give 32767 - 32000 - 32000
                    // + 32768 + 1 = 1536.
                    case AgentDataType.Int16:
                        {
                            short oldValue = Int16.Parse((string)m_oldValue[0]);
                            short curValue = Int16.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                retVal = string.Format("{0}", Int16.MaxValue - oldValue + curValue - Int16.MinValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.UInt16:
                        {
                            // The ushort values are promoted to int, so for old 65530 and current
                            // 10 the result is 65535 - 65530 + 10 + 1 = 16.
                            ushort oldValue = UInt16.Parse((string)m_oldValue[0]);
                            ushort curValue = UInt16.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                retVal = string.Format("{0}", UInt16.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.Int32:
                        {
                            int oldValue = Int32.Parse((string)m_oldValue[0]);
                            int curValue = Int32.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The int arithmetic here is unchecked by default, so a sum past
                                // Int32.MaxValue wraps without raising OverflowException; read as
                                // UInt32, the wrapped sum is the rollover delta.
                                retVal = string.Format("{0}", (UInt32)(Int32.MaxValue - oldValue + curValue - Int32.MinValue + 1));
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.UInt32:
                        {
                            uint oldValue = UInt32.Parse((string)m_oldValue[0]);
                            uint curValue = UInt32.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                // This is uint arithmetic; because MaxValue - oldValue is taken
                                // first and curValue < oldValue, the sum never exceeds
                                // UInt32.MaxValue. For example, old 4294967290 and current 5 give
                                // 5 + 5 + 1 = 11.
                                retVal = string.Format("{0}", UInt32.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.Int64:
                        {
                            long oldValue = Int64.Parse((string)m_oldValue[0]);
                            long curValue = Int64.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                // long arithmetic stays in long and is unchecked by default; read
                                // as UInt64, the wrapped sum is the rollover delta.
                                retVal = string.Format("{0}", (UInt64)(Int64.MaxValue - oldValue + curValue - Int64.MinValue + 1));
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    case AgentDataType.UInt64:
                        {
                            ulong oldValue = UInt64.Parse((string)m_oldValue[0]);
                            ulong curValue = UInt64.Parse((string)m_curValue[0]);

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The same order of operations in ulong keeps every intermediate
                                // value within range while curValue < oldValue.
                                retVal = string.Format("{0}", UInt64.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                retVal = string.Format("{0}", curValue - oldValue);
                            }
                        }
                        break;
                    default:
                        // Any AgentDataType other than the eight integer types ends here, so a
                        // delta is produced only for those integer types.
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("GetDeltaValue: Invalid variable type. Variable {0} has a invalid type: {1}",
                                m_name,
                                m_dataType);
                        }
                        throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
                }
            }
            catch (ArgumentNullException ex)
            {
                // ArgumentNullException, which Parse raises when the old entry is null, derives
                // from ArgumentException. Its handler must therefore stay ahead of the
                // ArgumentException handler, or the compiler rejects the later one.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetDeltaValue: ArgumentNullException", ex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }
            catch (OverflowException oex)
            {
                // Overflow is the only failure mapped to AG_ERR_WMI_026; every other failure in
                // this method uses AG_ERR_WMI_023.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetDeltaValue: OverflowException", oex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_026", 2) + m_name);
            }
            catch (FormatException fex)
            {
                // Parse raises FormatException for text that is not a plain integer in the current
                // culture, such as "12.5" or "abc".
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetDeltaValue: FormatException", fex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }
            catch (ArgumentException aex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetDeltaValue: ArgumentExecption", aex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_023", 2) + m_name);
            }


            // This point is reached only with a value set by one of the integer cases.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("GetDeltaValue: Delta value = {0}", retVal);
            }
            return retVal;
        }


        /// <summary>
        /// Get average value. It should not be called if HasDeltaValue flag 
        /// is not on. This method will throw exceptions when detects error.
        /// The exceptions, message and handling should be defined in IR.
        /// However, this is not done.
        /// </summary>
        /// <returns></returns>
        public string GetAverageValue()
        {

            //validate data
            if (IsNull())
            {
                // The same three checks as GetDeltaValue, in the same order, but failures use
                // AG_ERR_WMI_025. HasDeltaValue is not read anywhere in this method.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetAverageValue: Variable {0} has null value.", m_name);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }
            if (m_oldValue.Count != 1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(
                        "GetAverageValue: Variable {0} has {1} instance of old value",
                        m_name, m_oldValue.Count);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }

            if (m_curValue.Count != 1)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(
                        "GetAverageValue: Variable {0} has {1} instance of current value.",
                        m_name, m_curValue.Count);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat(
                    "GetAverageValue: Started. old value ={0}, current value = {1} type = {2}",
                    (string)m_oldValue[0],
                    (string)m_curValue[0],
                    m_dataType.ToString());
            }

            // The result is a whole number: the difference is divided by the elapsed seconds using
            // integer division.
            string retVal = "";
            ///Because current value will be less then old value due to L/H rollover
            ///The current value - oldvalue should return a positive big number.
            ///In this case we need to calculate the rollover value firstly.
            try
            {
                // The cast drops the fraction of a second, so 59.9 seconds becomes 59. Anything
                // under one second becomes 0 and leads to the DivideByZeroException handled below.
                UInt64 timeSpan = (UInt64)m_curScanTime.Subtract(m_lastScanTime).TotalSeconds;

                switch (m_dataType)
                {
                    case AgentDataType.Int8:
                        {
                            // Convert.ToSByte reads a null string as 0 instead of throwing, unlike
                            // SByte.Parse in GetDeltaValue. A null old value therefore converts as
                            // 0 here.
                            sbyte oldValue = Convert.ToSByte((string)m_oldValue[0]);
                            sbyte curValue = Convert.ToSByte((string)m_curValue[0]);
                            UInt64 tmpVal;
                            if (curValue < oldValue) //rollover occurs
                            {
                                // The rollover sum is a positive int no larger than 256, so the
                                // cast to UInt64 keeps its value.
                                tmpVal = (UInt64)(SByte.MaxValue - oldValue + curValue - SByte.MinValue + 1);
                            }
                            else
                            {
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            // This is integer division, so for example a difference of 600 over 59
                            // seconds gives 10, not 10.17.
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.UInt8:
                        {
                            byte oldValue = Convert.ToByte((string)m_oldValue[0]);
                            byte curValue = Convert.ToByte((String)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // Computed in int after promotion, then widened; for example, old
                                // 250 and current 5 give 11.
                                tmpVal = (UInt64)(Byte.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.Int16:
                        {
                            short oldValue = Convert.ToInt16((string)m_oldValue[0]);
                            short curValue = Convert.ToInt16((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The sum is computed in int and is always between 1 and 65535, so
                                // it fits before the widening cast.
                                tmpVal = (UInt64)(Int16.MaxValue - oldValue + curValue - Int16.MinValue + 1);
                            }
                            else
                            {
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.UInt16:
                        {
                            ushort oldValue = Convert.ToUInt16((string)m_oldValue[0]);
                            ushort curValue = Convert.ToUInt16((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The ushort values are promoted to int, and the positive sum
                                // converts to UInt64 without loss.
                                tmpVal = (UInt64)(UInt16.MaxValue - oldValue + curValue + 1);
                            }
                            else
                            {
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.Int32:
                        {
                            int oldValue = Convert.ToInt32((string)m_oldValue[0]);
                            int curValue = Convert.ToInt32((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The int sum wraps in the same way as in GetDeltaValue. It is
                                // cast to UInt32 to get the positive rollover delta, and only then
                                // widened to UInt64.
                                tmpVal = (UInt32)(Int32.MaxValue - oldValue + curValue - Int32.MinValue + 1);
                            }
                            else
                            {
                                // The difference is taken in int before the cast, so it must fit
                                // in int; with curValue >= oldValue it is non-negative whenever it
                                // does.
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.UInt32:
                        {
                            uint oldValue = Convert.ToUInt32((string)m_oldValue[0]);
                            uint curValue = Convert.ToUInt32((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The arithmetic stays in uint and is then widened implicitly. For
                                // example, old 4294967290 and current 5 give 11.
                                tmpVal = UInt32.MaxValue - oldValue + curValue + 1;
                            }
                            else
                            {
                                // The subtraction is done in uint and is non-negative because
                                // curValue >= oldValue in this branch.
                                tmpVal = curValue - oldValue;
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.Int64:
                        {
                            long oldValue = Convert.ToInt64((string)m_oldValue[0]);
                            long curValue = Convert.ToInt64((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The cast from long to UInt64 is unchecked, so the wrapped sum
                                // reads as the rollover delta.
                                tmpVal = (UInt64)(Int64.MaxValue - oldValue + curValue - Int64.MinValue + 1);
                            }
                            else
                            {
                                tmpVal = (UInt64)(curValue - oldValue);
                            }
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    case AgentDataType.UInt64:
                        {
                            ulong oldValue = Convert.ToUInt64((string)m_oldValue[0]);
                            ulong curValue = Convert.ToUInt64((string)m_curValue[0]);
                            UInt64 tmpVal;

                            if (curValue < oldValue) //rollover occurs
                            {
                                // The same ulong order of operations as in GetDeltaValue, which
                                // keeps each step within range.
                                tmpVal = UInt64.MaxValue - oldValue + curValue + 1;
                            }
                            else
                            {
                                tmpVal = curValue - oldValue;
                            }
                            // Here both operands are already UInt64, so the division truncates
                            // just as in the smaller types.
                            retVal = Convert.ToString(tmpVal / timeSpan);
                        }
                        break;
                    default:
                        // Only the eight integer types are averaged; any other type is logged and
                        // rejected.
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("GetAverageValue: Invalid variable type. " +
                                "Variable {0} has a invalid type: {1}",
                                m_name, m_dataType.ToString());
                        }
                        throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
                }
            }
            catch (ArgumentNullException ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetAverageValue: ArgumentNullException", ex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }
            catch (OverflowException oex)
            {
                // Convert.ToXxx raises this for text outside the target type's range, and it is
                // reported with the same AG_ERR_WMI_026 code used in GetDeltaValue.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetAverageValue: OverflowException", oex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_026", 2) + m_name);
            }
            catch (DivideByZeroException)
            {
                // Both scans fell within one second, as the first poll's two passes do; like a
                // division by zero in a math recipe, the rate is 0.
                retVal = "0";
            }
            catch (FormatException fex)
            {
                // Non-numeric text in either reading ends here rather than in the
                // ArgumentException handler below.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetAverageValue: FormatException", fex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }
            catch (ArgumentOutOfRangeException aex1)
            {
                // ArgumentOutOfRangeException also derives from ArgumentException, so this handler
                // must stay above the general ArgumentException one to be reachable.
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetAverageValue: ArgumentOutOfRangeException", aex1);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }
            catch (ArgumentException aex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("GetAverageValue: ArgumentExecption", aex);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_025", 2) + m_name);
            }


            // Holds either the computed rate or the "0" set by the divide-by-zero handler.
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("GetAverageValue: Average value = {0}", retVal);
            }
            return retVal;
        }

    }
}
