/*
 * Presents one element as a one-item array, so code indexing GetElementArray works the same for
 * single and repeated ids.
 */
using System;

namespace AlmeZo.CALLEDOR.MCP
{
    class SingleElementArray : IMsgElementArray
    {
        public SingleElementArray(MsgElement ele)
        {
            m_element = ele;
        }

        public int Count
        {
            get { return 1; }
        }

        public AlmeZo.CALLEDOR.MCP.MsgElement this[int index]
        {
            get
            {
                // Only index 0 is valid; any other index throws ArgumentException, not
                // IndexOutOfRangeException.
                if(index!=0)
                {
                    throw (new System.ArgumentException("Index out of bound: " + index.ToString()));
                }

                return m_element; 
            }
        }

        #region Private fields
        private MsgElement m_element;
        #endregion Private fields
    }
}
