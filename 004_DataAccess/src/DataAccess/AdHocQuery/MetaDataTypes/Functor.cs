/*
 * FunctorInfo holds a functor's id, its parameter count and its string. Unlike OperatorInfo, it
 * has no helpers that work on that string.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class FunctorInfo
    {
        private int _parameterNum;
        private string _functorString;
        private string id;

        public string FunctorID
        {
            get { return id; }
            set { id = value; }
        }

        public int ParameterNum
        {
            get { return _parameterNum; }
            set { _parameterNum = value; }
        }

        public string FunctorString
        {
            get { return _functorString; }
            set { _functorString = value; }
        }

    }
}
