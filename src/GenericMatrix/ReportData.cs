using System;
using System.Collections;
using System.Xml.Serialization;

using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
    /// <summary>
    /// This class contains the variable name and value that should
    /// be reported back to server side. It also should have more
    /// information in future development.
    /// </summary>
    public class ReportDataItem
    {
        /// <summary>
        /// Member which holds the data name
        /// </summary>
        private String m_dataName;

        /// <summary>
        /// This member holds the data value
        /// </summary>
        private string m_dataValue;

        /// <summary>
        /// Reported data type
        /// </summary>
        private AgentDataType m_dataType;

        /// <summary>
        /// Data name
        /// </summary>
        public String DataName
        {
            get { return m_dataName; }
            set { m_dataName = value; }
        }

        /// <summary>
        /// Data value
        /// </summary>
        public String DataValue
        {
            // The value stays text, in the form produced by the delta or average calculation.
            get { return m_dataValue; }
            set { m_dataValue = value; }
        }

        /// <summary>
        /// Data type
        /// </summary>
        public AgentDataType DataType
        {
            get { return m_dataType; }
            set { m_dataType = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public ReportDataItem()
        {
        }
    }

    /// <summary>
    /// Summary description for ReportData.
    /// </summary>
    public class ReportData
    {
        /// <summary>
        /// Report data array list
        /// </summary>
		private ArrayList dataList = new ArrayList();

		/// <summary>
		/// Add a new report data item
		/// </summary>
		/// <param name="dataItem"></param>
		public void AddDataItem(ReportDataItem dataItem)
		{
			// Null and duplicate items are accepted as given.
			dataList.Add(dataItem);
		}

		/// <summary>
        /// Indexer 
        /// </summary>
        public ReportDataItem this[int index]
        {
            // Throws ArgumentOutOfRangeException for an index outside 0..Count-1. The cast assumes
            // only ReportDataItem objects were added.
            get { return (ReportDataItem)dataList[index]; }
        }

        /// <summary>
        /// Number of items
        /// </summary>
        public int Count
        {
            get { return dataList.Count; }
        }


        /// <summary>
        /// Constructor of ReportData
        /// </summary>
        public ReportData()
        {
        }
    }


    /// <summary>
    /// Strongly typed collection of ReportData.
    /// </summary>
    public class ReportDataCollection : CollectionBase
    {
        /// <summary>
        /// Indexer.
        /// </summary>
        public ReportData this[int index]
        {
            get { return (ReportData)List[index]; }
            set { List[index] = value; }
        }

        /// <summary>
        /// Add(object)
        /// </summary>
        public Int32 Add(ReportData reportData)
        {
            // Returns the index at which the item was stored.
            return List.Add(reportData);
        }

        /// <summary>
        /// IndexOf
        /// </summary>
        public Int32 IndexOf(ReportData value)
        {
            return (List.IndexOf(value));
        }

        /// <summary>
        /// Insert
        /// </summary>
        public void Insert(Int32 index, ReportData value)
        {
            List.Insert(index, value);
        }

        /// <summary>
        /// Remove
        /// </summary>
        public void Remove(ReportData value)
        {
            // Removes the first matching entry by reference equality. A value that is not present
            // is ignored.
            List.Remove(value);
        }

        /// <summary>
        /// Contains
        /// </summary>
        public Boolean Contains(ReportData value)
        {
            return (List.Contains(value));
        }
    }
}
