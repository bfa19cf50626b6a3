/*
 * Holds the data of a jump case. AssociatedKey pairs a source key with a destination key and
 * records what kind of source it is. Case groups a matching value, a destination view id,
 * additional criteria text and a list of such keys.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class AssociatedKey
    {
        private string srcKey;
        private string destKey;
        private SrcKeyType keyType;

        public string SrcKey
        {
            get { return srcKey; }
            set { srcKey = value; }
        }

        public string DestKey
        {
            get { return destKey; }
            set { destKey = value; }
        }

        /// <summary>
        /// JumpQueryGenerator reads a Field key from the source row and any other kind from a
        /// criterion of the last query.
        /// </summary>
        public SrcKeyType SrcKeyType
        {
            get { return keyType; }
            set { keyType = value; }
        }
    }

    public class Case
    {

        private string value;
        private string destViewId;
        private string additionalCriteria;
        /// <summary>
        /// Public field with no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public List<AssociatedKey> assKeyList;

        public string AdditionalCriteria
        {
            get { return additionalCriteria; }
            set { additionalCriteria = value; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public string DestViewId
        {
            get { return destViewId; }
            set { destViewId = value; }
        }

    }
}
