/*
 * HiddenField pairs a field id with a HiddenFieldType value and stores both without checking
 * either.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class HiddenField
    {
        private string fieldID;
        private HiddenFieldType type;

        public string FieldID
        {
            get { return fieldID; }
            set { fieldID = value; }
        }

        public HiddenFieldType Type
        {
            get { return type; }
            set { type = value; }
        }
    }
}
