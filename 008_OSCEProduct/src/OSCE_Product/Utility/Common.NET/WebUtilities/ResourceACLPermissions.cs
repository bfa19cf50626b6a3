using System.Data.SqlClient;


namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Class <c>Name</c> describes users resource access control list.
    /// </summary>
    public enum ResourcePermission
    {
        /// <summary>
        /// Five single bits, from 1 to 16. all is 255, which also sets three unnamed bits. count is
        /// 5, which as a flag value equals execute|view.
        /// </summary>
        execute = 1 << 0,
        configure = 1 << 1,
        view = 1 << 2,
        write = 1 << 3,
        read = 1 << 4,
        all = 255,
        count = 5,
        create = execute,
        edit = configure,
        delete = write,
        Transfer = read
    }
}
