using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.ObjectPooling
{
    /// <summary>A pool of reusable objects: Draw takes a free one or makes a new one, Return gives it back.</summary>
    public abstract class ObjectPool
    {
        private readonly Stack<object> m_free = new Stack<object>();

        protected abstract object Create();

        public object Draw()
        {
            lock (m_free)
            {
                if (m_free.Count > 0)
                    return m_free.Pop();
            }
            return Create();
        }

        public void Return(object obj)
        {
            lock (m_free)
            {
                m_free.Push(obj);
            }
        }
    }
}
