/*
 * A mutable generic pair holding two values of independent types.
 */
namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class Pair<T, U>
    {
        private T t;
        private U u;

        /// <summary>
        /// Leaves both values at their type defaults until they are set.
        /// </summary>
        public Pair()
        {
        }

        public Pair(T first, U second)
        {
            this.First = first;
            this.Second = second;
        }

        public T First
        {
            get { return t; }
            set { t = value; }
        }
        public U Second
        {
            get { return u; }
            set { u = value; }
        }
    };
}
