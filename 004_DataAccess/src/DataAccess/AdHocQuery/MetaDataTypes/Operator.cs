/*
 * OperatorInfo holds an operator's metadata: id, parameter count, operator string, operand type,
 * select mode, quoting flag, cast string and variable-parameter flag. It also has three string
 * helpers. GetCastValue puts a value into the cast string at the @Value marker.
 * GetDilemeterOfVariableOperand returns the character just before the "..." marker in
 * OperatorString. GetReplacedVariableOpString swaps the span from @1 through "..." for a
 * ready-made operand list.
 */
using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class OperatorInfo
    {
        /// <summary>
        /// Marker in CastValueString that GetCastValue replaces with the operand value.
        /// </summary>
        private const string DILEMETER_OPERAND = "@Value";
        /// <summary>
        /// Marks a variable-length operand list in an operator string. The character just before it
        /// is read as the separator.
        /// </summary>
        private const string INDICATOR_OF_VARIABLE_OPERAND = "...";

        private int _parameterNum;
        private string _operatorString;
        private OperandType type;
        private string id;
        private SelectMode mode;
        private bool autoQuote;
        private string castValueString;
        private bool varaibleParam;

        public string OperatorID
        {
            get { return id; }
            set { id = value; }
        }

        public int ParameterNum
        {
            get { return _parameterNum; }
            set { _parameterNum = value; }
        }

        public string OperatorString
        {
            get { return _operatorString; }
            set { _operatorString = value; }
        }

        public OperandType OperandType
        {
            get { return type; }
            set { type = value; }
        }

        public SelectMode SelectMode
        {
            get { return mode; }
            set { mode = value; }
        }

        public bool AutoQuote
        {
            get { return this.autoQuote; }
            set { this.autoQuote = value; }
        }

        public string CastValueString
        {
            get { return this.castValueString; }
            set { this.castValueString = value; }
        }

        public bool VaraibleParam
        {
            get { return this.varaibleParam; }
            set { this.varaibleParam = value; }
        }

        public string GetCastValue(string original)
        {
            if (this.castValueString != null && this.castValueString.Contains(DILEMETER_OPERAND))
            {
                return this.castValueString.Replace(DILEMETER_OPERAND, original);
            }
            else
            {
                return original;
            }
        }

        public char GetDilemeterOfVariableOperand()
        {
            int index = this.OperatorString.IndexOf(INDICATOR_OF_VARIABLE_OPERAND);

            if (index == -1)
            {
                throw new AdHocQueryException(
                    string.Format("Cannot find indicator of varaiable operand ({0}) from operator string ({1}).", INDICATOR_OF_VARIABLE_OPERAND, this.OperatorString));
            }

            if (index == 0)
            {
                throw new AdHocQueryException(
                    string.Format("Cannot find delimiter of varaiable operand. There's no character in front of indicator ({0}).", INDICATOR_OF_VARIABLE_OPERAND));
            }

            return this.OperatorString[index - 1];
        }

        public string GetReplacedVariableOpString(string opStr, string variableListStr)
        {
            int firstIdxStr = opStr.IndexOf("@1");
            int lastIdxStr = opStr.IndexOf(INDICATOR_OF_VARIABLE_OPERAND);
            return opStr.Substring(0, firstIdxStr) + variableListStr +
                opStr.Substring(lastIdxStr + INDICATOR_OF_VARIABLE_OPERAND.Length);
        }
    }
}
