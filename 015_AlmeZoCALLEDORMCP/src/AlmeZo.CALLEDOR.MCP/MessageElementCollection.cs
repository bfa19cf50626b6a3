using System;
using System.Collections.Generic;
using System.Collections;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Represent a collection of message elements.  
    /// </summary>
    /// <seealso cref="IReadableMessage"/>
    /// <seealso cref="Message"/>
    public class MessageElementCollection : IEnumerable<MsgElement>
    {
        #region Private fields

        /// <summary>
        /// Shared with the owning Message, not copied, so this collection reflects later additions.
        /// </summary>
        List<MsgElement> m_elements;
        /// <summary>
        /// For a repeated id the dictionary holds one MultiMsgElement, while the list holds each
        /// occurrence separately.
        /// </summary>
        Dictionary<int, MsgElement> m_dic;
        #endregion Private fields

        #region Constructors

        /// <param name="elements">element content as array</param>
        /// <param name="dic">dictionary of element content</param>
        public MessageElementCollection(List<MsgElement> elements, Dictionary<int, MsgElement> dic)
        {
            m_elements = elements;
            m_dic = dic;
        }
        #endregion Constructors

        #region Public methods

        /// <overloads>IEnumerable implementation method</overloads>
        /// <summary>Get the enumerator</summary>
        public IEnumerator<MsgElement> GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }

        /// <summary>Get the enumerator</summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }

        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Get count of this collection
        /// </summary>
        public int Count
        {
            // Counts every occurrence, so a repeated id adds more than one.
            get { return m_elements.Count; }
        }

        /// <summary>
        /// Indexing
        /// </summary>
        public MsgElement this[int index]
        {
            get
            {
                // The index is the insertion position; out of range throws
                // ArgumentOutOfRangeException from List.
                return m_elements[index];
            }
        }
        #endregion Public properties

        /// <summary>
        /// Get the message element by its id
        /// </summary>
        /// <param name="id">target element id</param>
        /// <returns>the target element. If the target element cannot be found, a System.Collections.Generic.KeyNotFoundException will be thrown.</returns>
        public MsgElement GetById(int id)
        {
            // For a repeated id this returns a MultiMsgElement, whose typed getters read the first
            // occurrence. Use GetElementArray to reach all of them.
            return m_dic[id];
        }

        /// <summary>
        /// Checks whether an element with the given id exists in this collection.
        /// </summary>
        public bool Contains(int elementId)
        {
            return m_dic.ContainsKey(elementId);
        }

        /// <summary>
        /// object.Equals implementation
        /// </summary>
        public override bool Equals(object obj)
        {
            // Only the ordered lists are compared, since the dictionary is built from the same
            // elements.
            MessageElementCollection that = obj as MessageElementCollection;

            if (that == null || Count != that.Count)
            {
                return false;
            }

            for (int i = 0; i < Count; ++i)
            {
                if (!m_elements[i].Equals(that.m_elements[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
