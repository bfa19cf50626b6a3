/*
 * FieldSet is a list of Field that can find an entry by id. RegExValidator and RangeValidator are
 * plain holders for the pattern, bounds and message strings that Field exposes. View has no
 * members.
 */
using System.Collections.Generic;
using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{

    public class FieldSet : List<Field>
    {
        /// <summary>
        /// Wraps the id in a temporary Field and lets List.IndexOf compare entries through
        /// Field.Equals(Field). It returns the first match or -1. For example, ids [A, B, A]
        /// searched for "A" give 0.
        /// </summary>
        public int IndexOf(string fieldId)
        {
            Field field = new Field(fieldId);
            return base.IndexOf(field);
        }
    }

    public class RegExValidator
    {
        private string regExString;
        private string errorMsg;

        public string RegEx
        {
            get { return this.regExString; }
            set { this.regExString = value; }
        }

        public string ErrorMsg
        {
            get { return this.errorMsg; }
            set { this.errorMsg = value; }
        }
    }


    /// <summary>
    /// Bounds are kept as strings beside a Type string, and no comparison is done here.
    /// </summary>
    public class RangeValidator
    {
        private string type;
        private string minValue;
        private string maxValue;
        private string errorMsg;

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Min
        {
            get { return minValue; }
            set { minValue = value; }
        }

        public string Max
        {
            get { return maxValue; }
            set { maxValue = value; }
        }

        public string ErrorMsg
        {
            get { return this.errorMsg; }
            set { this.errorMsg = value; }
        }
    }

    /* View */
    public class View
    {
    }
}
