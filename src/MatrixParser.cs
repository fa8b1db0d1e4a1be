/*
 * Reads a flat key=value text format into Matrix and ScanDetail objects and writes them back out
 * in the same format. The file readers load each usable line into a Hashtable. The Hashtable
 * overloads then walk indexed keys such as Matrix.0.Var.1.Name. They rely on low-level helpers
 * that trim values and either require them or default them, and on case-insensitive validators
 * that map text to enum values and reject unknown text with InvalidParameterException.
 * DumpMatrixIntoString emits keys in the shape the readers expect, and DumpMatrixIntoFile writes
 * that text to disk. Matrix keys and scan-detail keys have different prefixes, so one file can
 * carry both and each parser reads the whole file on its own.
 */
namespace dradaria.agent.module.GenericWMIModule
{
    using dradaria.agent.module.GenericWMIModule.GenericMatrix;
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Text;
    using dradaria.agent.framework.wmi.common;
    using dradaria.agent.framework.exception;
    using dradaria.agent.framework.util;
    using System.IO;

    /// <summary>
    /// Apart from LoadTaskParamsFromFile, which needs an instance, every member is static. The
    /// string fields define the key names and value spellings shared by the readers and the dump.
    /// </summary>
    internal sealed class MatrixParser
    {
        #region Initial Parameters
        /// <summary>
        /// Full key of the top-level matrix count, looked up as it stands rather than used as a
        /// suffix. ParseMatrix(Hashtable) requires it, and DumpMatrixIntoString writes it before
        /// any matrix.
        /// </summary>
        public static readonly string MatrixSizeKey = "Matrix.MatrixSize";

        /// <summary>
        /// First segment of every per-matrix key, followed by the matrix index, as in
        /// Matrix.0.NameSpace for the first matrix.
        /// </summary>
        public static readonly string MatrixPrefix = "Matrix";

        /// <summary>
        /// Suffix under Matrix.{i}. Its value must be one of the five processing-type spellings
        /// further down, matched ignoring case.
        /// </summary>
        public static readonly string MatrixProcessTypeKey = "ProcessingType";

        /// <summary>
        /// Required suffix. The trimmed text is stored as Matrix.ClassName with no further check.
        /// </summary>
        public static readonly string MatrixWMIClassNameKey = "WMIClassName";

        /// <summary>
        /// Suffix whose value must spell QUERY or REGISTRY. REGISTRY also forces the matrix to have
        /// three or four constraints.
        /// </summary>
        public static readonly string MatrixImplMethodKey = "ImpMethod";

        public static readonly string MatrixWMINamespaceKey = "NameSpace";

        /// <summary>
        /// Suffix for a matrix's variable count. It is read leniently, so a missing value becomes
        /// 0, but any count below one is then rejected.
        /// </summary>
        public static readonly string VarSizeKey = "VarSize";

        /// <summary>
        /// Segment that introduces a variable index inside a matrix key, giving five-part keys such
        /// as Matrix.0.Var.2.Property.
        /// </summary>
        public static readonly string VarPrefix = "Var";

        public static readonly string VarPropertyKey = "Property";

        public static readonly string VarNameKey = "VarName";

        /// <summary>
        /// Optional delta pair with OldTimestamp. When OldValue has text, OldTimestamp must also be
        /// present and parse as a date, or ParseVariable throws.
        /// </summary>
        public static readonly string VarOldValueKey = "OldValue";

        public static readonly string VarOldTimeStampKey = "OldTimestamp";

        /// <summary>
        /// Constraint count suffix. A missing count reads as 0, so a matrix may have no constraints
        /// unless it uses the registry method.
        /// </summary>
        public static readonly string ConstraintSizeKey = "ConstraintSize";

        public static readonly string ConstraintPrefix = "Constraint";

        /// <summary>
        /// Para and Value are both required for every constraint index below the count.
        /// </summary>
        public static readonly string ConstraintParamKey = "Para";

        public static readonly string ConstraintValueKey = "Value";

        /// <summary>
        /// Optional AND/OR joiner for a constraint. A missing or blank value reads as And.
        /// </summary>
        public static readonly string ConstraintTypeKey = "Type";

        /// <summary>
        /// Optional padding setting. A missing value reads as Nothing; otherwise the text must be
        /// DoubleQuote, Path or PathAndQuotes, ignoring case.
        /// </summary>
        public static readonly string ConstraintPaddingTypeKey = "PaddingType";

        public static readonly string ComparingSizeKey = "ComparingSize";

        /// <summary>
        /// Comparing entries use a four-part key, Matrix.{i}.Comparing.{k}, with no trailing
        /// suffix. Blank entries are dropped on read.
        /// </summary>
        public static readonly string ComparingPrefix = "Comparing";

        public static readonly string MatrixFilterTypeKey = "FilterType";

        /// <summary>
        /// The only filter value that is recognized. Any other FilterType text, or none, gives
        /// MatrixFilterType.Normal rather than an error.
        /// </summary>
        public static readonly string MatrixRemoveHotFix = "RemoveHotFix";

        /// <summary>
        /// Processing-type spellings are compared ignoring case, so both value and Value select
        /// MatrixProcessingType.Value.
        /// </summary>
        public static readonly string MatrixProcessingTypeValue = "VALUE";

        public static readonly string MatrixProcessingTypeCount = "COUNT";

        public static readonly string MatrixProcessingTypeSum = "SUM";

        public static readonly string MatrixProcessingTypeList = "LIST";

        public static readonly string MatrixProcessingTypeCompare = "COMPARE";

        /// <summary>
        /// Implementation-method spellings. ValidateImpMethod maps anything else to Invalid, which
        /// ParseMatrix rejects.
        /// </summary>
        public static readonly string MatrixImpMethodRegistry = "REGISTRY";

        public static readonly string MatrixImpMethodQuery = "QUERY";

        /// <summary>
        /// Full key of the scan-detail count, looked up as it stands like MatrixSizeKey. Per-entry
        /// keys are Scandetail.{i}.Name, .Recipe and .Type.
        /// </summary>
        public static readonly string ScanDetailSizeKey = "Scandetail.Size";

        public static readonly string ScanDetailPrefix = "Scandetail";

        public static readonly string ScanDetailNameKey = "Name";

        public static readonly string ScanDetailRecipeKey = "Recipe";

        public static readonly string ScanDetailTypeKey = "Type";

        /// <summary>
        /// Scan-detail type spellings. ValidateScanDetailType maps them to AgentDataType ignoring
        /// case, and DumpMatrixIntoString writes them back from the same fields, so reading and
        /// writing use identical text.
        /// </summary>
        public static readonly string ScanDetailTypePercent = "PERCENTAGE";

        public static readonly string ScanDetailTypeRange = "RANGE";

        public static readonly string ScanDetailTypeBool = "BOOLEAN";

        public static readonly string ScanDetailTypeString = "STRING";

        public static readonly string ScanDetailTypeTimeStamp = "TIMESTAMP";

        public static readonly string ScanDetailTypeINT8 = "INT8";

        public static readonly string ScanDetailTypeUINT8 = "UINT8";

        public static readonly string ScanDetailTypeINT16 = "INT16";

        public static readonly string ScanDetailTypeUINT16 = "UINT16";

        public static readonly string ScanDetailTypeINT32 = "INT32";

        public static readonly string ScanDetailTypeUINT32 = "UINT32";

        public static readonly string ScanDetailTypeINT64 = "INT64";

        public static readonly string ScanDetailTypeUINT64 = "UINT64";

        /// <summary>
        /// Same text as MatrixProcessingTypeList, but the two sit under different keys and map to
        /// different enums.
        /// </summary>
        public static readonly string ScanDetailTypeList = "LIST";

        public static readonly string ScanDetailTypeCompare = "COMPARE";

        public static readonly string ScanDetailTypeFloat = "FLOAT";

        #endregion

        #region Methods for parsing Parameters
        #region Low level parsers
        /// <summary>
        /// Strict integer lookup. A missing key, a null or whitespace-only value, and text that
        /// Convert.ToInt32 cannot convert each raise InvalidParameterException with the key
        /// appended to the message. For example, " 12 " gives 12, while "1.5" or "3000000000" fail
        /// in the conversion.
        /// </summary>
        public static int ParseInteger(Hashtable parameters, string key)
        {
            string valueString = null;
            int result = 0;

            // A missing key and a blank value are separate errors, AG_ERR_DEF_002 and
            // AG_ERR_INV_008, so the message shows which one happened.
            if (parameters.ContainsKey(key))
            {
                // The stored value is cast to string; the file readers only ever store strings.
                valueString = (string)parameters[key];
                if (valueString != null)
                {
                    // Trimming first means a value made only of spaces counts as empty.
                    valueString = valueString.Trim();
                }
                if (string.IsNullOrEmpty(valueString))
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_008", 2) + key);
                }

                // Any exception from the conversion, whether a format or an overflow problem,
                // surfaces as InvalidParameterException with AG_ERR_WMI_032.
                try
                {
                    result = Convert.ToInt32(valueString);
                }
                catch (Exception)
                {
                    throw new InvalidParameterException(
                        NLocalMsg.Get_Exception_String("AG_ERR_WMI_032", 2) + key);
                }

            }
            else
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + key);
            }

            return result;
        }

        /// <summary>
        /// Lenient variant used for counts. A missing key, a null value or blank text all return 0,
        /// but text that is present and not an int still throws. ParseMatrix relies on that 0 to
        /// skip the constraint and comparing loops when those counts are left out.
        /// </summary>
        private static int ParseNullableInteger(Hashtable parameters, string key)
        {
            string valueString = null;
            int result = 0;

            if (parameters.ContainsKey(key))
            {
                valueString = (string)parameters[key];

                if (valueString != null)
                {
                    valueString = valueString.Trim();
                }
                // Only non-blank text reaches the conversion; everything else falls through to the
                // initial 0.
                if (!string.IsNullOrEmpty(valueString))
                {

                    try
                    {
                        result = Convert.ToInt32(valueString);
                    }
                    catch (Exception)
                    {
                        throw new InvalidParameterException(
                            NLocalMsg.Get_Exception_String("AG_ERR_WMI_032", 2) + key);
                    }
                    
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the trimmed value of a required key. Missing and blank values raise the same two
        /// errors as ParseInteger, so a caller gets either non-empty text or an exception.
        /// </summary>
        public static string ParseString(Hashtable parameters, string key)
        {
            if (parameters.ContainsKey(key))
            {
                string result = (string)parameters[key];

                if (result != null)
                {
                    result = result.Trim();
                }
                
                if (string.IsNullOrEmpty(result))
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_008", 2) + key);
                }
                return result;
            }
            else
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + key);
            }
        }

        /// <summary>
        /// Optional lookup. A missing key gives string.Empty, a stored null stays null, and present
        /// text comes back trimmed. Callers therefore test the result with string.IsNullOrEmpty
        /// rather than comparing it to either value.
        /// </summary>
        private static string ParseNullableString(Hashtable parameters, string key)
        {
            string result = string.Empty;

            if (parameters.ContainsKey(key))
            {
                result = (string)parameters[key];

                if (result != null)
                {
                    result = result.Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// Maps method text to MatrixImplMethod ignoring case. Anything unmatched, including null,
        /// stays Invalid for the caller to reject.
        /// </summary>
        private static MatrixImplMethod ValidateImpMethod(string value)
        {
            MatrixImplMethod result = MatrixImplMethod.Invalid;

            if (string.Compare(MatrixParser.MatrixImpMethodQuery, value, true) == 0)
            {
                result = MatrixImplMethod.Query;
            }
            else if (string.Compare(MatrixParser.MatrixImpMethodRegistry, value, true) == 0)
            {
                result = MatrixImplMethod.Registry;
            }

            return result;
        }

        /// <summary>
        /// Same pattern for the processing type: the five spellings are tried in turn, so "sum"
        /// yields Sum and unknown text returns Invalid.
        /// </summary>
        private static MatrixProcessingType ValidateProcessingType(string value)
        {
            MatrixProcessingType result = MatrixProcessingType.Invalid;

            if (string.Compare(MatrixParser.MatrixProcessingTypeCompare, value, true) == 0)
            {
                result = MatrixProcessingType.Compare;
            }
            else if (string.Compare(MatrixParser.MatrixProcessingTypeCount, value, true) == 0)
            {
                result = MatrixProcessingType.Count;
            }
            else if (string.Compare(MatrixParser.MatrixProcessingTypeList, value, true) == 0)
            {
                result = MatrixProcessingType.List;
            }
            else if (string.Compare(MatrixParser.MatrixProcessingTypeSum, value, true) == 0)
            {
                result = MatrixProcessingType.Sum;
            }
            else if (string.Compare(MatrixParser.MatrixProcessingTypeValue, value, true) == 0)
            {
                result = MatrixProcessingType.Value;
            } 

            return result;
        }

        /// <summary>
        /// Constraint join type. Blank means And, so a constraint without a Type line behaves as
        /// AND; otherwise only AND or OR, in any case, are accepted.
        /// </summary>
        private static MatrixConstraintType ValidateConstraintType(string value)
        {
            MatrixConstraintType result = MatrixConstraintType.Invalid;
            // The default is handled before any comparison because the caller passes whatever
            // ParseNullableString returned, which may be empty or null.
            if (string.IsNullOrEmpty(value))
            {
                return MatrixConstraintType.And;
            }

            if (string.Compare(value, "AND", true) == 0)
            {
                result = MatrixConstraintType.And;
            }
            else if (string.Compare(value, "OR", true) == 0)
            {
                result = MatrixConstraintType.Or;
            }

            return result;
        }

        /// <summary>
        /// Padding type. Blank means Nothing, which is also the value DumpMatrixIntoString leaves
        /// unwritten.
        /// </summary>
        private static MatrixConstraintPaddingType ValidateConstraintPaddingType(string value)
        {
            MatrixConstraintPaddingType result = MatrixConstraintPaddingType.Invalid;
            if (string.IsNullOrEmpty(value))
            {
                return MatrixConstraintPaddingType.Nothing;
            }

            if (string.Compare(value, "DoubleQuote", true) == 0)
            {
                result = MatrixConstraintPaddingType.DoubleQuote;
            }
            else if (string.Compare(value, "Path", true) == 0)
            {
                result = MatrixConstraintPaddingType.Path;
            }
            else if (string.Compare(value, "PathAndQuotes", true) == 0)
            {
                result = MatrixConstraintPaddingType.PathAndQuotes;
            }
            else
            {
                result = MatrixConstraintPaddingType.Invalid;
            }

            return result;
        }

        /// <summary>
        /// Maps a scan-detail type name to AgentDataType ignoring case. Blank or unknown text gives
        /// UNKNOWN, which ParseScanDetail reports as an error; "uint32", for example, gives UINT32.
        /// </summary>
        private static AgentDataType ValidateScanDetailType(string value)
        {
            AgentDataType result = AgentDataType.UNKNOWN;
            if (value == null || value.Length == 0)
            {
                return AgentDataType.UNKNOWN;
            }

            if (string.Compare(value, ScanDetailTypeBool, true) == 0)
            {
                result = AgentDataType.BOOLEAN;
            }
            else if (string.Compare(value, ScanDetailTypeCompare, true) == 0)
            {
                result = AgentDataType.COMPARE;
            }
            else if (string.Compare(value, ScanDetailTypeFloat, true) == 0)
            {
                result = AgentDataType.FLOAT;
            }
            else if (string.Compare(value, ScanDetailTypeINT16, true) == 0)
            {
                result = AgentDataType.INT16;
            }
            else if (string.Compare(value, ScanDetailTypeINT32, true) == 0)
            {
                result = AgentDataType.INT32;
            }
            else if (string.Compare(value, ScanDetailTypeINT64, true) == 0)
            {
                result = AgentDataType.INT64;
            }
            else if (string.Compare(value, ScanDetailTypeINT8, true) == 0)
            {
                result = AgentDataType.INT8;
            }
            else if (string.Compare(value, ScanDetailTypeList, true) == 0)
            {
                result = AgentDataType.LIST;
            }
            else if (string.Compare(value, ScanDetailTypePercent, true) == 0)
            {
                result = AgentDataType.PERCENTAGE;
            }
            else if (string.Compare(value, ScanDetailTypeRange, true) == 0)
            {
                result = AgentDataType.RANGE;
            }
            else if (string.Compare(value, ScanDetailTypeString, true) == 0)
            {
                result = AgentDataType.STRING;
            }
            else if (string.Compare(value, ScanDetailTypeTimeStamp, true) == 0)
            {
                result = AgentDataType.TIMESTAMP;
            }
            else if (string.Compare(value, ScanDetailTypeUINT16, true) == 0)
            {
                result = AgentDataType.UINT16;
            }
            else if (string.Compare(value, ScanDetailTypeUINT32, true) == 0)
            {
                result = AgentDataType.UINT32;
            }
            else if (string.Compare(value, ScanDetailTypeUINT64, true) == 0)
            {
                result = AgentDataType.UINT64;
            }
            else if (string.Compare(value, ScanDetailTypeUINT8, true) == 0)
            {
                result = AgentDataType.UINT8;
            }

            return result;
        }
        #endregion

        #region High Level Parser

        /// <summary>
        /// Builds one Variable from the keys under Matrix.{matrixIndex}.Var.{variableIndex}.
        /// Property and VarName are required, while OldValue and OldTimestamp carry optional delta
        /// data. Both indexes are stored on the Variable, and one StringBuilder is reused for every
        /// key.
        /// </summary>
        private static Variable ParseVariable(Hashtable parameters, int matrixIndex, int variableIndex)
        {
            StringBuilder builder = new StringBuilder();

            // For matrixIndex 1 and variableIndex 0 this builds the key Matrix.1.Var.0.Property.
            builder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.VarPrefix, variableIndex,
                MatrixParser.VarPropertyKey);
            string property = ParseString(parameters, builder.ToString());
            // The builder must be cleared before the next AppendFormat, otherwise the next key
            // would be appended to this one.
            builder.Remove(0, builder.Length);

            builder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.VarPrefix, variableIndex,
                MatrixParser.VarNameKey);
            // A missing or blank name aborts the whole matrix through ParseString's exception.
            string name = ParseString(parameters, builder.ToString());
            builder.Remove(0, builder.Length);

            //Check delta information.
            builder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.VarPrefix, variableIndex,
                MatrixParser.VarOldValueKey);
            // Read leniently, so a matrix without history loads with no delta data.
            string oldValueString = ParseNullableString(parameters, builder.ToString());
            builder.Remove(0, builder.Length);

            builder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.VarPrefix, variableIndex,
                MatrixParser.VarOldTimeStampKey);
            string oldTimeStampString = ParseNullableString(parameters, builder.ToString());

            Variable variable = new Variable(property, name);
            variable.VarIndex = variableIndex;
            variable.MatrixIndex = matrixIndex;
            // Delta data counts as present only when OldValue has text; an OldTimestamp on its own
            // is ignored.
            if (!string.IsNullOrEmpty(oldValueString))
            {
                // Exactly one old value is added, taken from the text as read.
                variable.OldValue.Add(oldValueString);
                try
                {
                    // A missing OldTimestamp arrives here as an empty string, which makes
                    // Convert.ToDateTime throw FormatException. An OldValue without a timestamp is
                    // therefore rejected as an invalid LastScanTime.
                    variable.LastScanTime = Convert.ToDateTime(oldTimeStampString);
                }
                catch (FormatException)
                {
                    throw new InvalidParameterException(
                            NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "LastScanTime");
                }
                // Set only after both delta values were accepted. DumpMatrixIntoString checks this
                // flag, not OldValue, when it decides whether to write the pair.
                variable.HasDeltaValue = true;
            }

            return variable;
        }

        /// <summary>
        /// Reads constraint constraintIndex of matrix matrixIndex. Para and Value are required;
        /// Type and PaddingType are optional and default to And and Nothing. Unknown Type or
        /// PaddingType text is rejected, and the error message names the full key taken from that
        /// key's own builder.
        /// </summary>
        private static Constraint ParseConstraint(Hashtable parameters, int matrixIndex, int constraintIndex)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.ConstraintPrefix, constraintIndex,
                MatrixParser.ConstraintParamKey);
            // The first required key; if it is missing, the remaining keys of this constraint are
            // never read.
            string param = ParseString(parameters, builder.ToString());

            StringBuilder valueBuilder = new StringBuilder();
            valueBuilder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.ConstraintPrefix, constraintIndex,
                MatrixParser.ConstraintValueKey);

            string value = ParseString(parameters, valueBuilder.ToString());


            StringBuilder typeBuilder = new StringBuilder();
            typeBuilder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.ConstraintPrefix, constraintIndex,
                MatrixParser.ConstraintTypeKey);
            string typeValue = ParseNullableString(parameters, typeBuilder.ToString());

            // For Matrix.0.Constraint.1.Type = or, typeValue is "or" and the result is Or. A
            // missing Type gives And, and text such as XOR gives Invalid.
            MatrixConstraintType type = ValidateConstraintType(typeValue);
            if (type == MatrixConstraintType.Invalid)
            {
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "type :" + typeBuilder.ToString());

            }

            StringBuilder paddingTypeBuilder = new StringBuilder();
            paddingTypeBuilder.AppendFormat("{0}.{1}.{2}.{3}.{4}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.ConstraintPrefix, constraintIndex,
                MatrixParser.ConstraintPaddingTypeKey);
            string paddingTypeValue = ParseNullableString(parameters, paddingTypeBuilder.ToString());

            // As with Type, a blank value is valid here; only present but unrecognized text
            // reaches the throw.
            MatrixConstraintPaddingType paddingType = ValidateConstraintPaddingType(paddingTypeValue);
            if (paddingType == MatrixConstraintPaddingType.Invalid)
            {
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "PaddingType :" + paddingTypeBuilder.ToString());

            }

            Constraint result = new Constraint(param, value, type, paddingType);
            return result;
        }

        /// <summary>
        /// Returns the value of the four-part key Matrix.{matrixIndex}.Comparing.{comparingIndex}.
        /// When the key is missing it returns empty, so the caller can skip absent entries instead
        /// of failing.
        /// </summary>
        private static string ParseComparing(Hashtable parameters, int matrixIndex, int comparingIndex)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("{0}.{1}.{2}.{3}",
                MatrixParser.MatrixPrefix, matrixIndex,
                MatrixParser.ComparingPrefix, comparingIndex);
            string result = ParseNullableString(parameters, builder.ToString());
            return result;
        }

        /// <summary>
        /// Builds the matrix at the given index from its keys in a fixed order: the counts, then
        /// namespace, class name, method, processing type and filter, then the variable, constraint
        /// and comparing lists, and finally the count rules. The first missing or bad key throws
        /// InvalidParameterException and no partial matrix is returned.
        /// </summary>
        private static Matrix ParseMatrix(Hashtable parameters, int index)
        {
            Matrix result = new Matrix();

            StringBuilder builder = new StringBuilder();

            builder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.VarSizeKey);
            // VarSize goes through the lenient reader, so a missing VarSize yields 0 and is
            // reported by the check below with the matrix index rather than as a missing key.
            int varSize = ParseNullableInteger(parameters, builder.ToString());
            if (varSize <= 0)
            {
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "Size :" + Convert.ToString(index));
            }

            StringBuilder constraintSizeBuilder = new StringBuilder();
            constraintSizeBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.ConstraintSizeKey);
            // A missing ConstraintSize or ComparingSize reads as 0 and the matching loop runs zero
            // times; a negative count has the same effect.
            int constraintSize = ParseNullableInteger(parameters, constraintSizeBuilder.ToString());

            StringBuilder comparingSizeBuilder = new StringBuilder();
            comparingSizeBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.ComparingSizeKey);
            int comparingSize = ParseNullableInteger(parameters, comparingSizeBuilder.ToString());


            StringBuilder nameSpaceBuilder = new StringBuilder();
            nameSpaceBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.MatrixWMINamespaceKey);
            // Namespace and class name are required and stored as the trimmed text.
            string nameSpace = ParseString(parameters, nameSpaceBuilder.ToString());
            result.Namespace = nameSpace;

            StringBuilder classNameBuilder = new StringBuilder();
            classNameBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.MatrixWMIClassNameKey);
            string className = ParseString(parameters, classNameBuilder.ToString());
            result.ClassName = className;

            StringBuilder implMethodBuilder = new StringBuilder();
            implMethodBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.MatrixImplMethodKey);
            string implMethodString = ParseString(parameters, implMethodBuilder.ToString());
            // The method text must be present, through ParseString, and also recognized; unknown
            // text fails with the full key in the message.
            MatrixImplMethod implMethod = ValidateImpMethod(implMethodString);
            if (implMethod == MatrixImplMethod.Invalid)
            {
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "Method : " + implMethodBuilder.ToString());
            }
            result.ImplMethod = implMethod;


            StringBuilder processTypeBuilder = new StringBuilder();
            processTypeBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.MatrixProcessTypeKey);
            // Same two-step rule for the processing type: the key must be present and its text one
            // of the five spellings.
            string processType = ParseString(parameters, processTypeBuilder.ToString());
            MatrixProcessingType type = ValidateProcessingType(processType);
            if (type == MatrixProcessingType.Invalid)
            {
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + "Type : " + processTypeBuilder.ToString());
            }
            result.ProcessType = type;

            //Parse the filter type
            StringBuilder filterTypeBuilder = new StringBuilder();
            filterTypeBuilder.AppendFormat("{0}.{1}.{2}", MatrixParser.MatrixPrefix, index, MatrixParser.MatrixFilterTypeKey);
            string filterString = ParseNullableString(parameters, filterTypeBuilder.ToString());
            // ParseNullableString can return null for a stored null, hence the null test. Any text
            // other than RemoveHotFix, in any case, falls back to Normal.
            if (filterString != null && string.Compare(filterString, MatrixParser.MatrixRemoveHotFix, true) == 0)
            {
                result.FilterType = MatrixFilterType.RemoveHotFix;
            }
            else
            {
                 result.FilterType = MatrixFilterType.Normal;
            }
         

            //Parse Variable
            for (int varIndex = 0; varIndex < varSize; varIndex++)
            {
                // Variables are read for indexes 0 through varSize-1. A gap in that range fails on
                // the first missing Property key.
                result.Variables.Add(ParseVariable(parameters, index, varIndex));
            }

            //Parse Constraint
            for (int constraintIndex = 0; constraintIndex < constraintSize; constraintIndex++)
            {
                // Every constraint index below constraintSize must exist, because ParseConstraint
                // requires Para and Value.
                result.Constraints.Add(ParseConstraint(parameters, index, constraintIndex));
            }

            //Parse Comparing
            for (int comparingIndex = 0; comparingIndex < comparingSize; comparingIndex++)
            {
                // Unlike variables and constraints, a missing comparing entry is skipped and the
                // list is compacted. For example, ComparingSize 3 with only Comparing.0 and
                // Comparing.2 set gives two strings.
                string comparingString = ParseComparing(parameters, index, comparingIndex);
                if (!string.IsNullOrEmpty(comparingString))
                {
                    result.Comparings.Add(comparingString);
                }
            }

            // Because varSize > 0 was enforced earlier and every ParseVariable either returns or
            // throws, this check is a backstop.
            if (result.Variables.Count == 0)
            {
                // The index is appended to the message so the failing matrix can be located in the
                // file.
                throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + " Idx : " + index.ToString());
            }

            //The number of the constraint must be 3 or 4.
            //When in registry mode.
            if (result.ImplMethod == MatrixImplMethod.Registry && 
                (result.Constraints.Count != 3 && result.Constraints.Count != 4))
            {
                // The count checked is that of the parsed list, which equals ConstraintSize
                // because every constraint index either parses or throws. A registry matrix with
                // ConstraintSize 2 or 5 therefore fails here.
                throw new InvalidParameterException(
                   NLocalMsg.Get_Exception_String("AG_ERR_WMI_033", 2) + 
                   " Idx : " + index.ToString());
            }

            return result;
        }

        #endregion

        #endregion

        #region File parsers
        /// <summary>
        /// Loads key=value pairs from the file and hands them to the Hashtable overload. Blank
        /// lines and lines starting with # are skipped, and so is any line that does not split into
        /// exactly two non-empty parts on '='.
        /// </summary>
        public static Collection<Matrix> ParseMatrix(string fileName)
        {
            Hashtable parameters = new Hashtable();

            try
            {
                using (StreamReader reader = new StreamReader(fileName))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }
                        // RemoveEmptyEntries drops empty pieces, so "a==b" still yields two tokens
                        // while "a=b=c" yields three and the line is ignored. A value that itself
                        // contains '=' therefore never reaches the table.
                        string[] tokens = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length != 2)
                        {
                            continue;
                        }

                        string key = tokens[0];
                        key = key.Trim();

                        string value = tokens[1];
                        value = value.Trim();

                        // With two non-empty tokens this can still happen when a token is only
                        // whitespace, as in "a= " around another '='; such lines are skipped.
                        if (key.Length == 0 || value.Length == 0)
                        {
                            continue;
                        }
                        // Hashtable.Add throws ArgumentException for a repeated key, so a file
                        // that sets the same key twice fails to load rather than keeping one of
                        // the values.
                        parameters.Add(key, value);
                    }

                }
            }
            catch (Exception)
            {
                // The catch only rethrows, so I/O errors from StreamReader and the duplicate-key
                // exception reach the caller unchanged.
                throw;
            }

            return ParseMatrix(parameters);
        }

        #region DumpMatrix

        /// <summary>
        /// Entry point for an already-loaded table. It reads Matrix.MatrixSize and parses matrices
        /// 0 through size-1, so a size of 3 requires keys for Matrix.0, Matrix.1 and Matrix.2.
        /// </summary>
        public static Collection<Matrix> ParseMatrix(Hashtable parameters)
        {
            Collection<Matrix> result = new Collection<Matrix>();

            // ParseInteger makes the count mandatory: a missing or non-numeric Matrix.MatrixSize
            // throws before any matrix is read.
            int size = ParseInteger(parameters, MatrixParser.MatrixSizeKey);

            if (size < 0)
            {
                throw new InvalidParameterException("Matrix count is a negative integer: " + size.ToString());
            }

            if (size == 0)
            {
                throw new InvalidParameterException("Matrix count is zero.");
            }

            for (int i = 0; i < size; ++i)
            {
                // Matrices are added in index order, and an exception from any one of them
                // discards those already parsed.
                result.Add(ParseMatrix(parameters, i));
            }

            return result;
        }

        /// <summary>
        /// Dump matrixs into a string.
        /// </summary>
       public static string DumpMatrixIntoString(Collection<Matrix> matrixs, Collection<ScanDetail> scanDetails)
       { 
            // Emits the same key layout the readers parse. Indentation, the spaces around '=' and
            // the trailing space on each line do no harm because the reader trims lines, keys and
            // values, and the header lines starting with # are skipped on reload. Values that
            // contain '=' or are empty do not survive a reload.
            StringBuilder temp = new StringBuilder();

            temp.AppendFormat("# This is a generic WMI service matrix.\n");

            temp.AppendFormat("\n\n#Matrixs\n");
            // The count is the collection size, so the indexes written below run from 0 to
            // Count-1, exactly as ParseMatrix(Hashtable) expects.
            temp.AppendFormat("{0} = {1} \n", MatrixSizeKey, matrixs.Count);

            for (int index = 0; index < matrixs.Count; index++)
            {
                temp.AppendFormat("#Matrix {0} :\n ", index);

                Matrix matrix = matrixs[index];

                temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                    MatrixParser.MatrixWMINamespaceKey, matrix.Namespace);

                temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                    MatrixParser.MatrixWMIClassNameKey, matrix.ClassName);

                // Enums are written back with the spellings the validators accept. The default
                // branch writes text that ValidateImpMethod maps to Invalid, so such a dump fails
                // to reload instead of picking a method.
                switch (matrix.ImplMethod)
                {
                    case MatrixImplMethod.Query:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixImplMethodKey, MatrixParser.MatrixImpMethodQuery);
                        break;
                    case MatrixImplMethod.Registry:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixImplMethodKey, MatrixParser.MatrixImpMethodRegistry);
                        break;
                    default:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixImplMethodKey, "Invalid  implementation method!!!!.");
                        break;
                }

                //Write out process type.
                switch (matrix.ProcessType)
                {
                    case MatrixProcessingType.Compare:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, MatrixParser.MatrixProcessingTypeCompare);
                        break;
                    case MatrixProcessingType.Count:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, MatrixParser.MatrixProcessingTypeCount);
                        break;
                    case MatrixProcessingType.List:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, MatrixParser.MatrixProcessingTypeList);
                        break;
                    case MatrixProcessingType.Sum:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, MatrixParser.MatrixProcessingTypeSum);
                        break;
                    case MatrixProcessingType.Value:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, MatrixParser.MatrixProcessingTypeValue);
                        break;
                    // As with the method, only the five known processing types produce text that
                    // reads back.
                    default:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixProcessTypeKey, "Invalid processing type !!!!");
                        break;

                }

                //Write out filter type.
                switch (matrix.FilterType)
                {
                    // Written with the exact spelling the reader compares against. Normal is
                    // omitted because a missing FilterType already reads back as Normal.
                    case MatrixFilterType.RemoveHotFix:
                        temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                        MatrixParser.MatrixFilterTypeKey, "RemoveHotFix");
                        break;
                    case MatrixFilterType.Normal:
                        //Don't need to write out filter type now.
                        break;
                }

                // A null list is dumped as a count of zero, which ParseMatrix would reject on
                // reload because it requires VarSize above zero.
                int variableSize = 0;
                if (matrix.Variables != null)
                {
                    variableSize = matrix.Variables.Count;
                }

                temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                    MatrixParser.VarSizeKey, variableSize);

                if (variableSize > 0)
                {
                    for (int varIndex = 0; varIndex < variableSize; varIndex++)
                    {
                        Variable variable = matrix.Variables[varIndex];
                        temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                            MatrixParser.MatrixPrefix, index,
                            MatrixParser.VarPrefix, varIndex,
                            MatrixParser.VarPropertyKey, variable.PropertyName);

                        temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                            MatrixParser.MatrixPrefix, index,
                            MatrixParser.VarPrefix, varIndex,
                            MatrixParser.VarNameKey, variable.Name);

                        // OldValue and OldTimestamp are written only when HasDeltaValue is set,
                        // and only OldValue[0] is written. This mirrors ParseVariable, which stores
                        // a single old value.
                        if (variable.HasDeltaValue)
                        {
                            temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                MatrixParser.MatrixPrefix, index,
                                MatrixParser.VarPrefix, varIndex,
                                MatrixParser.VarOldValueKey, variable.OldValue[0]);

                            // Written with the current culture's date format, which the
                            // culture-dependent Convert.ToDateTime in ParseVariable expects when
                            // the file is reloaded.
                            temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                MatrixParser.MatrixPrefix, index,
                                MatrixParser.VarPrefix, varIndex,
                                MatrixParser.VarOldTimeStampKey, variable.LastScanTime.ToString());
                        }

                    }
                }


                // The constraint count comes from the list, so a reload runs ParseConstraint once
                // per entry. For a registry matrix this count must be 3 or 4 to reload.
                int constraintSize = 0;
                if (matrix.Constraints != null)
                {
                    constraintSize = matrix.Constraints.Count;
                }
    
                temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                    MatrixParser.ConstraintSizeKey, constraintSize);


                if (constraintSize > 0)
                {
                    for (int constraintIndex = 0; constraintIndex < constraintSize; constraintIndex++)
                    {
                        Constraint constraint = matrix.Constraints[constraintIndex];

                        temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                            MatrixParser.MatrixPrefix, index,
                            MatrixParser.ConstraintPrefix, constraintIndex,
                            MatrixParser.ConstraintParamKey, constraint.ConstraintName);

                        temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                             MatrixParser.MatrixPrefix, index,
                             MatrixParser.ConstraintPrefix, constraintIndex,
                             MatrixParser.ConstraintValueKey, constraint.ConstraintValue);

                        // Type is always written, even for And, although a missing Type would also
                        // read back as And.
                        MatrixConstraintType type = constraint.ConstraintType;
                        switch (type)
                        {
                            case MatrixConstraintType.And:
                                temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                   MatrixParser.MatrixPrefix, index,
                                   MatrixParser.ConstraintPrefix, constraintIndex,
                                   MatrixParser.ConstraintTypeKey, "And");
                                break;
                            case MatrixConstraintType.Or:
                                temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                   MatrixParser.MatrixPrefix, index,
                                   MatrixParser.ConstraintPrefix, constraintIndex,
                                   MatrixParser.ConstraintTypeKey, "Or");
                                break;
                            // On reading, ValidateConstraintType rejects this type.
                            default:
                                temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                    MatrixParser.MatrixPrefix, index,
                                    MatrixParser.ConstraintPrefix, constraintIndex,
                                    MatrixParser.ConstraintTypeKey, "Invalid type!!!!");
                                break;

                        }

                        // Nothing is left out, because reading a missing PaddingType gives Nothing.
                        if (constraint.ConstraintPaddingType != MatrixConstraintPaddingType.Nothing)
                        {
                            // The enum is formatted by member name, giving DoubleQuote, Path or
                            // PathAndQuotes, the spellings ValidateConstraintPaddingType accepts.
                            // Invalid would be written as its name and rejected on reload.
                            temp.AppendFormat("         {0}.{1}.{2}.{3}.{4} = {5} \n",
                                MatrixParser.MatrixPrefix, index,
                                MatrixParser.ConstraintPrefix, constraintIndex,
                                MatrixParser.ConstraintPaddingTypeKey, constraint.ConstraintPaddingType);
                        }
                    }
                }


                int comparingSize = 0;
                if (matrix.Comparings != null)
                {
                    comparingSize = matrix.Comparings.Count;
                }

                // The count includes null entries, which are written as empty values below.
                temp.AppendFormat("     {0}.{1}.{2} = {3} \n", MatrixParser.MatrixPrefix, index,
                    MatrixParser.ComparingSizeKey, comparingSize);

                if (comparingSize > 0)
                {
                    for (int compareIndex = 0; compareIndex < comparingSize; compareIndex++)
                    {
                        string comparingValue = matrix.Comparings[compareIndex];
                        if (comparingValue == null)
                        {
                            //Set it to empty string for printing out.
                            comparingValue = "";
                        }
                        // An empty value leaves the line ending in '=' after trimming, so it
                        // splits into one token and is dropped on reload. ParseComparing then
                        // returns empty, the entry is skipped, and fewer comparings come back than
                        // ComparingSize states.
                        temp.AppendFormat("         {0}.{1}.{2}.{3} = {4} \n",
                                   MatrixParser.MatrixPrefix, index,
                                   MatrixParser.ComparingPrefix, compareIndex,
                                   comparingValue);
                    }
                }
            }



            // Scan details follow the matrices in the same text. Their Scandetail prefix keeps
            // their keys apart from the Matrix keys, so ParseScanDetail and ParseMatrix can each
            // read the whole file.
            int scanDetailSize = 0;
            if (scanDetails != null)
            {
                scanDetailSize = scanDetails.Count;
            }

            temp.AppendFormat("#Scan Details \n");
            // Written without spaces around '=', unlike the other lines; the reader trims either
            // form. A count of zero, from a null or empty collection, is one that ParseScanDetail
            // refuses.
            temp.AppendFormat("{0}={1}\n", ScanDetailSizeKey, scanDetailSize);

            if (scanDetailSize > 0)
            {
                for (int index = 0; index < scanDetailSize; index++)
                {
                    temp.AppendFormat("#Scandetail {0}\n", index);
                    // Name and Recipe are written as they stand; ParseScanDetail requires both to
                    // be non-blank on reload.
                    temp.AppendFormat("     {0}.{1}.{2} = {3} \n",
                                ScanDetailPrefix, index,
                                ScanDetailNameKey, scanDetails[index].ScanDetailName);


                    temp.AppendFormat("     {0}.{1}.{2} = {3} \n",
                                ScanDetailPrefix, index,
                                ScanDetailRecipeKey, scanDetails[index].ScanDetailRecipe);


                    string scanDetailTypeStr = null;

                    AgentDataType type = scanDetails[index].ScanDetailType;
                    // Reverse of ValidateScanDetailType. UNKNOWN and any other value fall to the
                    // default text, which does not map back to a type on reload.
                    switch (type)
                    {
                        case AgentDataType.BOOLEAN:
                            scanDetailTypeStr = ScanDetailTypeBool;
                            break;
                        case AgentDataType.COMPARE:
                            scanDetailTypeStr = ScanDetailTypeCompare;
                            break;
                        case AgentDataType.FLOAT:
                            scanDetailTypeStr = ScanDetailTypeFloat;
                            break;
                        case AgentDataType.INT16:
                            scanDetailTypeStr = ScanDetailTypeINT16;
                            break;
                        case AgentDataType.INT32:
                            scanDetailTypeStr = ScanDetailTypeINT32;
                            break;
                        case AgentDataType.INT64:
                            scanDetailTypeStr = ScanDetailTypeINT64;
                            break;
                        case AgentDataType.INT8:
                            scanDetailTypeStr = ScanDetailTypeINT8;
                            break;
                        case AgentDataType.LIST:
                            scanDetailTypeStr = ScanDetailTypeList;
                            break;
                        case AgentDataType.PERCENTAGE:
                            scanDetailTypeStr = ScanDetailTypePercent;
                            break;
                        case AgentDataType.RANGE:
                            scanDetailTypeStr = ScanDetailTypeRange;
                            break;
                        case AgentDataType.STRING:
                            scanDetailTypeStr = ScanDetailTypeString;
                            break;
                        case AgentDataType.TIMESTAMP:
                            scanDetailTypeStr = ScanDetailTypeTimeStamp;
                            break;
                        case AgentDataType.UINT16:
                            scanDetailTypeStr = ScanDetailTypeUINT16;
                            break;
                        case AgentDataType.UINT32:
                            scanDetailTypeStr = ScanDetailTypeUINT32;
                            break;
                        case AgentDataType.UINT64:
                            scanDetailTypeStr = ScanDetailTypeUINT64;
                            break;
                        case AgentDataType.UINT8:
                            scanDetailTypeStr = ScanDetailTypeUINT8;
                            break;
                        default:
                            scanDetailTypeStr = " unsupported recipe type!!!!";
                            break;
                    }

                    temp.AppendFormat("     {0}.{1}.{2} = {3}\n", ScanDetailPrefix, index, ScanDetailTypeKey, scanDetailTypeStr);
                }
            }

            // The result is the complete file body; DumpMatrixIntoFile writes it without changes.
            return temp.ToString();

       }

       /// <summary>
       /// Dump matrix into a file.
       /// </summary>
        public static bool DumpMatrixIntoFile(string fileName, Collection<Matrix> matrixs, Collection<ScanDetail> scanDetails)
        {
            // Returns true only when the text was built and written without any exception. Every
            // failure, such as a bad path or an access error, yields false and the exception is
            // discarded.
            bool result = false;
            try
            {
                // The StreamWriter(string) constructor creates the file or overwrites an existing
                // one, writing UTF-8.
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    string temp = DumpMatrixIntoString(matrixs, scanDetails);
                    writer.Write(temp);
                }
                // The flag is set once the using block has flushed and disposed the writer.
                result = true;
            }
            catch (Exception)
            {

            }

            return result;
        }

        #endregion

        /// <summary>
        /// Applies the same line rules as the static file readers and returns the raw table with no
        /// matrix or scan-detail validation. Being an instance method, it needs a MatrixParser
        /// object to be called.
        /// </summary>
        public Hashtable LoadTaskParamsFromFile(string fileName)
        {
            Hashtable result = new Hashtable();

            try
            {
                using (StreamReader reader = new StreamReader(fileName))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }
                        // Same split rule as in ParseMatrix(string): exactly two non-empty tokens
                        // are required, so values containing '=' are skipped.
                        string[] tokens = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length != 2)
                        {
                            continue;
                        }

                        string key = tokens[0];
                        key = key.Trim();

                        string value = tokens[1];
                        value = value.Trim();

                        if (key.Length == 0 || value.Length == 0)
                        {
                            continue;
                        }
                        // As in the other readers, a repeated key makes Hashtable.Add throw, and
                        // the exception reaches the caller.
                        result.Add(key, value);
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }


        #endregion

        #region ScanDetail Methods

        /// <summary>
        /// Reads the file with the same line rules as ParseMatrix(string) and parses only the
        /// Scandetail keys; matrix keys in the same file are loaded but not used.
        /// </summary>
        public static Collection<ScanDetail> ParseScanDetail(string matrixFileName)
        {
            Hashtable paras = new Hashtable();
            try
            {
                using (StreamReader reader = new StreamReader(matrixFileName))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }
                        string[] tokens = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length != 2)
                        {
                            continue;
                        }

                        string key = tokens[0];
                        key = key.Trim();

                        string value = tokens[1];
                        value = value.Trim();

                        if (key.Length == 0 || value.Length == 0)
                        {
                            continue;
                        }
                        // A repeated key throws here as well, even when it is a matrix key this
                        // method does not use.
                        paras.Add(key, value);
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }

            // The table built here is discarded after parsing, so reading both matrices and scan
            // details from one file reads that file twice.
            return ParseScanDetail(paras);
        }

        /// <summary>
        /// Reads Scandetail.Size, which must be above zero, then requires Name, Recipe and a
        /// recognized Type for each index. Entries are added in index order, and the first invalid
        /// one stops parsing with an exception.
        /// </summary>
        public static Collection<ScanDetail> ParseScanDetail(Hashtable parameters)
        {
            Collection<ScanDetail> result = new Collection<ScanDetail>();

            // A missing or non-numeric count throws from ParseInteger before the range check
            // below.
            int size = MatrixParser.ParseInteger(parameters, MatrixParser.ScanDetailSizeKey);

            // Zero and negative counts share one message, with the count appended.
            if (size <= 0)
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_034", 2) + size.ToString());
            }

            for (int i = 0; i < size; ++i)
            {
                StringBuilder nameBuilder = new StringBuilder();
                nameBuilder.AppendFormat("{0}.{1}.{2}", ScanDetailPrefix, i, ScanDetailNameKey);
                // A gap in the indexes, such as Size 3 with no Scandetail.1 keys, fails on that
                // entry's Name key.
                string name = ParseString(parameters, nameBuilder.ToString());

                StringBuilder recipeBuilder = new StringBuilder();
                recipeBuilder.AppendFormat("{0}.{1}.{2}", ScanDetailPrefix, i, ScanDetailRecipeKey);
                string recipe = ParseString(parameters, recipeBuilder.ToString());

                StringBuilder typeBuilder = new StringBuilder();
                typeBuilder.AppendFormat("{0}.{1}.{2}", ScanDetailPrefix, i, ScanDetailTypeKey);

                string type = ParseString(parameters, typeBuilder.ToString());
                // For Scandetail.0.Type = percentage this gives PERCENTAGE. Unknown text such as
                // DOUBLE gives UNKNOWN, and the raw type text is appended to the error.
                AgentDataType scanDetailType = ValidateScanDetailType(type);
                if (scanDetailType == AgentDataType.UNKNOWN)
                {
                    throw new InvalidParameterException(
                    NLocalMsg.Get_Exception_String("AG_ERR_INV_027", 2) + type);
                }

                // Name and recipe are stored as trimmed by ParseString, without further checks.
                ScanDetail scanDetail = new ScanDetail();
                scanDetail.ScanDetailName = name;
                scanDetail.ScanDetailRecipe = recipe;
                scanDetail.ScanDetailType = scanDetailType;

                result.Add(scanDetail);
            }

            return result;
        }



        #endregion
    }
}
