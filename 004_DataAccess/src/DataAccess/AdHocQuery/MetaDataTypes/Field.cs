/*
 * Field holds the metadata of one query field: its id, operator and functor association ids,
 * default operator, type, default value, value set id, and select and filter types. The regex and
 * range validation settings live in two validator objects that each constructor creates. The
 * pass-through properties read and write those objects, so a Field keeps no copy of the values.
 * Equality looks at FieldID alone, and FieldSet.IndexOf depends on this.
 */
using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class Field : IEquatable<Field>
    {
        private string m_fieldID;
        private string m_operatorAssID;
        private string m_functorAssID;
        private string m_defaultOperatorID;
        private FieldType m_fieldType;
        private string m_defaultString;
        private string m_valueSetID;
        /// <summary>
        /// Internal, so code in the same assembly can read or replace the validator object
        /// directly. If it is replaced with null, the RegEx properties below throw.
        /// </summary>
        internal RegExValidator m_regExValidator;
        internal RangeValidator m_rangeValidator;
        private FieldSelectType m_selectType;
        private FieldFilterType m_filterType;

        public Field()
        {
            this.m_regExValidator = new RegExValidator();
            this.m_rangeValidator = new RangeValidator();
        }

        /// <summary>
        /// Sets only the id. FieldSet.IndexOf uses this to build a probe, which is enough because
        /// equality depends on FieldID alone.
        /// </summary>
        public Field(string fieldId)
        {
            this.m_fieldID = fieldId;
            this.m_regExValidator = new RegExValidator();
            this.m_rangeValidator = new RangeValidator();
        }

        public string FieldID
        {
            get { return this.m_fieldID; }
            set { this.m_fieldID = value; }
        }

        public string OperatorAssID
        {
            get { return this.m_operatorAssID; }
            set { this.m_operatorAssID = value; }
        }

        public string FunctorAssID
        {
            get { return this.m_functorAssID; }
            set { this.m_functorAssID = value; }
        }

        public FieldType FieldType
        {
            get { return this.m_fieldType; }
            set { this.m_fieldType = value; }
        }

        public string Default
        {
            get { return this.m_defaultString; }
            set { this.m_defaultString = value; }
        }

        public string ValueSetID
        {
            get { return this.m_valueSetID; }
            set { this.m_valueSetID = value; }
        }

        public FieldSelectType SelectType
        {
            get { return this.m_selectType; }
            set { this.m_selectType = value; }
        }

        public FieldFilterType FilterType
        {
            get { return this.m_filterType; }
            set { this.m_filterType = value; }
        }

        public string DefaultOpID
        {
            get { return this.m_defaultOperatorID; }
            set { this.m_defaultOperatorID = value; }
        }

        public string RegExErrorMsg
        {
            get { return this.m_regExValidator.ErrorMsg; }
            set { this.m_regExValidator.ErrorMsg = value; }
        }

        public string RegExString
        {
            get { return this.m_regExValidator.RegEx; }
            set { this.m_regExValidator.RegEx = value; }
        }

        /// <summary>
        /// Type, Min and Max are passed through as strings, and nothing in Field parses or compares
        /// them.
        /// </summary>
        public string RangeValidatorType
        {
            get { return this.m_rangeValidator.Type; }
            set { this.m_rangeValidator.Type = value; }
        }

        public string RangeValidatorMinValue
        {
            get { return this.m_rangeValidator.Min; }
            set { this.m_rangeValidator.Min = value; }
        }

        public string RangeValidatorMaxValue
        {
            get { return this.m_rangeValidator.Max; }
            set { this.m_rangeValidator.Max = value; }
        }

        public string RangeErrorMsg
        {
            get { return this.m_rangeValidator.ErrorMsg; }
            set { this.m_rangeValidator.ErrorMsg = value; }
        }

        /// <summary>
        /// Compares only FieldID, using ordinal string equality. Two Fields with the same id but
        /// different types or validators therefore count as equal. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public bool Equals(Field field)
        {
            return field.FieldID == this.m_fieldID;
        }

        /// <summary>
        /// Tests a raw id without building a Field. A null id matches only a Field whose own id is
        /// also null.
        /// </summary>
        public bool Equals(string fieldId)
        {
            return fieldId == this.m_fieldID;
        }

    }
}
