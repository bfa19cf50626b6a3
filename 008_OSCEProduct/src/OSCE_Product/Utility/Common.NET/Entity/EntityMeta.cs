namespace AlmeZo.Entity
{
    public class EntityMeta
    {
        /// <summary>
        /// The kinds of entity of the product tree, as tb_TreeNode.Type (db/230_ACL.sql): the company root is the system
        /// node (6), a domain an agent group (3), a client an agent (4); other devices (5) this database does not hold.
        /// </summary>
        public enum EntityMetaType
        {
            EMT_DOMAIN = 3,
            EMT_CLIENT = 4,
            EMT_ODEVICE = 5,
            EMT_COMPANY = 6
        }
    }
}
