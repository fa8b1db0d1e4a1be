/*
 * Builds a WQL SELECT from a matrix's variables, class name and constraints, runs it over a WMI
 * connection and writes the results back into the matrix's variables. FetchData calls
 * FormWQLString first, connects if needed, then either stores the instance count in every variable
 * or appends each instance's converted property values. WMI, COM and access failures are turned
 * into agent exceptions whose localized messages carry the matrix index, and sometimes the WQL or
 * the namespace.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.GenericWMIModule.GenericMatrix
{
	public class MatrixQueryProcessor : MatrixProcessor
	{
		/// <summary>
		/// Produces "Select P1, P2 From Class Where C1=V1 AND C2=V2". For example, variables A and
		/// B, class K and one unpadded constraint X with value 1 give "Select A, B From K Where
		/// X=1". A null matrix or an empty variable list throws before anything is built.
		/// </summary>
		private string FormWQLString( Matrix matrix )
		{
			/* Form query string */
			string constraintValue = "";

			/* Check for null reference */
			if ( matrix == null )
			{
				if ( Logger.IsErrorEnabled )
				{
					Logger.Error( "FormWQLString:  Null reference to a matrix object." );
				}
				throw new GenericException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_001" ) );
			}

			/* No variable has been defined */
			if ( matrix.Variables.Count == 0 )
			{
				if ( Logger.IsErrorEnabled )
				{
					Logger.ErrorFormat( "FormWQLString: no variable defined for matrix {0}", matrix.MatrixIndex );
				}
				string[] args = new string[2] { "AG_ERR_WMI_002", matrix.MatrixIndex.ToString() };
				throw new InvalidParameterException( NLocalMsg.Get_Exception_String( args ) );
			}

			StringBuilder wqlStringBuilder = new StringBuilder();

			/* AT selected item */
			wqlStringBuilder.AppendFormat( "Select " );
			// Only the last property omits the comma, so no comma ever sits before "From".
			for ( int i = 0; i < matrix.Variables.Count; i++ )
			{
				if ( i == ( matrix.Variables.Count - 1 ) )
				{
					wqlStringBuilder.AppendFormat( "{0} ", matrix.Variables[i].PropertyName );
				}
				else
				{
					wqlStringBuilder.AppendFormat( "{0}, ", matrix.Variables[i].PropertyName );
				}
			}

			/* WMI class from which the data to be fetched */
			wqlStringBuilder.AppendFormat( "From {0} ", matrix.ClassName );

			/* Construct the constraints of the matrix */
			int constraints = matrix.Constraints.Count;
			// Without constraints the query ends after the class name and has no Where clause.
			if ( constraints > 0 )
			{
				wqlStringBuilder.AppendFormat( "Where " );

				for ( int i = 0; i < constraints; i++ )
				{
					// The first constraint's ConstraintType is ignored because no connective
					// precedes it.
					if ( i > 0 )
					{
						if ( matrix.Constraints[i].ConstraintType == MatrixConstraintType.And )
						{
							wqlStringBuilder.AppendFormat( "AND " );
						}
						else
						{
							wqlStringBuilder.AppendFormat( "OR " );
						}
					}
					constraintValue = matrix.Constraints[i].ConstraintValue;
					// Path values have each backslash doubled for WQL string syntax, so a value
					// with one backslash between two folder names ends up with two there.
					if ( matrix.Constraints[i].ConstraintPaddingType == MatrixConstraintPaddingType.Path
						|| matrix.Constraints[i].ConstraintPaddingType == MatrixConstraintPaddingType.PathAndQuotes )
					{
						constraintValue = constraintValue.Replace( "\\", "\\\\" );
					}

					// Quoting runs after the backslash doubling, so PathAndQuotes escapes first
					// and then wraps; Nothing and Invalid leave the value unchanged.
					if ( matrix.Constraints[i].ConstraintPaddingType == MatrixConstraintPaddingType.DoubleQuote
						|| matrix.Constraints[i].ConstraintPaddingType == MatrixConstraintPaddingType.PathAndQuotes )
					{
						constraintValue = Utility.SQLQuote( constraintValue );
					}
					wqlStringBuilder.AppendFormat( "{0}={1} ", matrix.Constraints[i].ConstraintName, constraintValue );
				}
			}
			if ( Logger.IsDebugEnabled )
			{
				Logger.DebugFormat( "FormWQLString: query = {0}", wqlStringBuilder.ToString() );
			}
			// Each fragment ends with a space, and Trim drops the trailing one.
			return wqlStringBuilder.ToString().Trim();
		}
		/// <summary>
		/// Fills the matrix's variables from a single WQL query; failures surface as agent
		/// exceptions rather than WMI or COM ones.
		/// </summary>
		protected override void FetchData( WMIConnection wmiConnection, Matrix matrix )
		{
			string wql = this.FormWQLString( matrix );
			if ( wmiConnection == null )
			{
				if ( Logger.IsErrorEnabled )
				{
					Logger.Error( "FetchData: Null reference to a wmi connection object." );
				}
				throw new GenericException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_035" , 2) + matrix.MatrixIndex );
			}

			if ( matrix == null )
			{
				if ( Logger.IsErrorEnabled )
				{
					Logger.Error( "FetchData: Null reference to a matrix object." );
				}
				throw new GenericException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_001" ) );
			}
			if ( !string.IsNullOrEmpty( wql ) )
			{
				// The connection is opened on demand, so callers may pass one that is not yet
				// connected.
				if ( !wmiConnection.IsConnected() )
				{
					wmiConnection.Connect();
				}
				try
				{
					ObjectQuery query = new ObjectQuery( wql );
					ManagementObjectSearcher searcher = new ManagementObjectSearcher( wmiConnection.WMIScope, query );
					// ReturnImmediately lets Get return before all results arrive, so errors may
					// only appear while the collection is enumerated, which is still inside this
					// try.
					EnumerationOptions options = new EnumerationOptions();
					options.ReturnImmediately = true;
					searcher.Options = options;

					ManagementObjectCollection objectCollection = searcher.Get();
					// In Count mode every variable's CurValue is cleared and then holds exactly
					// one entry, the instance count as Int64; three instances give each variable a
					// single value of 3.
					if ( matrix.ProcessType == MatrixProcessingType.Count )
					{
						if ( Logger.IsDebugEnabled )
						{
							Logger.DebugFormat( "FetchData: process matrix of \"count\" type." );
						}
						int count = objectCollection.Count;
						if ( Logger.IsDebugEnabled )
						{
							Logger.DebugFormat( "FetchData: {0} instances fetched for matrix {1}",count,matrix.MatrixIndex );
						}
						for ( int j = 0; j < matrix.Variables.Count; j++ )
						{
							matrix.Variables[j].CurValue.Clear();
							matrix.Variables[j].CurValue.Add( Convert.ToString( count ) );
							matrix.Variables[j].DataType = AgentDataType.Int64;
							matrix.Variables[j].CurScanTime = DateTime.UtcNow;
						}
					}
					else
					{
						if ( Logger.IsDebugEnabled )
						{
							Logger.DebugFormat( "FetchData: process matrix of {0} type", matrix.ProcessType );
						}
						// This counter rises once per variable per instance, so two instances and
						// three variables give 6. Because the variable list is never empty, it
						// stays zero only when no instance came back.
						int nInstanceCount = 0;
						// Values are appended here without clearing, one per instance, in
						// enumeration order.
						foreach ( ManagementObject o in objectCollection )
						{
							int nVarCount = matrix.Variables.Count;
							for ( int k = 0; k < nVarCount; k++ )
							{
								PropertyData pd = o.Properties[matrix.Variables[k].PropertyName];
								// A missing property is only logged; pd is still passed to the
								// conversion, and a NullReferenceException from it becomes
								// AG_ERR_WMI_057.
								if ( pd == null )
								{
									if ( Logger.IsInfoEnabled )
									{
										Logger.InfoFormat( "FetchData: null value fetched . Matrix = {0}. Variable = {1}, Property = {2}", matrix.MatrixIndex, matrix.Variables[k].Name, matrix.Variables[k].PropertyName );
									}
								}

								WMIPropertyData pdWrapper;
								try
								{
									pdWrapper = WMIHelper.ConvertWMIDataType( pd );
								}
								catch ( System.NullReferenceException neex )
								{
									if ( Logger.IsErrorEnabled )
									{
										Logger.ErrorFormat( "Null reference exception for property: {0}\n{1}", matrix.Variables[k].PropertyName, neex.Message );
									}
									throw new GenericException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_057", 2 ) + " " + matrix.Variables[k].PropertyName  );
								}
								catch ( Exception ex )
								{
									if ( Logger.IsErrorEnabled )
									{
										Logger.ErrorFormat( "Exception while converting WMI data type for property: {0}\n{1}", matrix.Variables[k].PropertyName, ex.Message );
									}
									throw new GenericException( NLocalMsg.Get_Exception_String( "AG_ERR_CIRC_022", 2 ) + ex.Message );
								}
								if ( Logger.IsDebugEnabled )
								{
									Logger.DebugFormat( "FetchData: Get one instance data. Matrix = {0}, Variable ={1}, Property = {2}, Value = {3}, Type ={4}", 
										matrix.MatrixIndex,matrix.Variables[k].Name,matrix.Variables[k].PropertyName,pdWrapper.DataValue,pdWrapper.DataType.ToString());
								}
								// DataType is overwritten on each instance, so the type of the
								// last instance read remains.
								matrix.Variables[k].DataType = pdWrapper.DataType;
								matrix.Variables[k].CurValue.Add( pdWrapper.DataValue );
								matrix.Variables[k].CurScanTime = DateTime.UtcNow;
								nInstanceCount++;
							}
						}
						if ( nInstanceCount < 1 )
						{
							string[] args = new string[4] { "AG_ERR_WMI_003", matrix.MatrixIndex.ToString(), " WQL = ", wql };
							throw new GenericException( NLocalMsg.Get_Exception_String( args ) );
						}
					}
				}
				catch ( UnauthorizedAccessException uaeex )
				{
					if ( Logger.IsErrorEnabled )
					{
						Logger.Error( "FetchData: UnauthorizedAccessException", uaeex );
					}
					string[] args = new string[2] { "AG_ERR_WMI_004", matrix.MatrixIndex.ToString() };
					throw new WMIAccessDenyException( NLocalMsg.Get_Exception_String( args ) );
				}
				catch ( System.Runtime.InteropServices.COMException coexp )
				{
					if ( Logger.IsErrorEnabled )
					{
						Logger.Error( "FetchData: COMException", coexp );
					}
					
					string[] args = new string[2] { "AG_ERR_WMI_005", matrix.MatrixIndex.ToString() };
					throw new WMIUnreachableException( NLocalMsg.Get_Exception_String( args ) );
				}
				catch ( ManagementException mgeex )
				{
					if ( Logger.IsErrorEnabled )
					{
						Logger.Error( "FetchData: ManagementException", mgeex );
					}
					ManagementStatus ecode = mgeex.ErrorCode;
					switch ( ecode )
					{
						case ManagementStatus.AccessDenied:
							{
								string[] args = new string[2] { "AG_ERR_WMI_006", matrix.MatrixIndex.ToString() };
								throw new WMIAccessDenyException( NLocalMsg.Get_Exception_String( args ) );
							}
						case ManagementStatus.InvalidClass:
							{
								string[] args = new string[2] { "AG_ERR_WMI_054", matrix.MatrixIndex.ToString() };
								throw new InvalidParameterException( NLocalMsg.Get_Exception_String( args ) + " WQL = " + wql );
							}
						case ManagementStatus.InvalidNamespace:
							{
								string[] args = new string[2] { "AG_ERR_WMI_055", matrix.MatrixIndex.ToString() };
								throw new InvalidParameterException( NLocalMsg.Get_Exception_String( args ) + " Namespace = " + wmiConnection.TargetNamespace );
							}
						case ManagementStatus.InvalidQuery:
							{
								throw new InvalidParameterException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_003", 2 ) + wql );
							}
						// Other status codes reuse the COM message key but throw GenericException
						// instead of WMIUnreachableException.
						default:
							{
								string[] args = new string[2] { "AG_ERR_WMI_005", matrix.MatrixIndex.ToString() };
								throw new GenericException( NLocalMsg.Get_Exception_String( args ) );
							}
					}
				}
			}
			else
			{
				if ( Logger.IsErrorEnabled )
				{
					Logger.ErrorFormat( "FetchData: Null or empty WQL query string." );
				}
				throw new InvalidParameterException( NLocalMsg.Get_Exception_String( "AG_ERR_WMI_003", 2 ) + wql );
			}
		}
	}
}
