using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Microsoft.Security.Application;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// And the DefaultTranslator class to perform nothing translation, which will not return displayName of stringtable.
    /// The xml encode is the only work it done.
    /// </summary>
    public class DefaultTranslator : IResultTranslator
    {
        #region IResultTranslator Members

        /// <summary>
        /// Get display name of system view.
        /// It just return the view id.
        /// </summary>
        /// <param name="viewId">The view id.</param>
        /// <returns>View id.</returns>
        public string GetViewDisplayNameById(string viewId)
        {
            // Ids pass through unchanged. Only field names are XML encoded here, so view, value
            // and category names reach the caller as given.
            return viewId;
        }

        /// <summary>
        /// Get display name of field
        /// It do xml encode work only.
        /// </summary>
        /// <param name="fieldId">The field id</param>
        /// <returns>The xml encoded field value.</returns>
        public string GetFieldDisplayNameById(string fieldId)
        {
            return AntiXss.XmlEncode(fieldId);
        }

        /// <summary>
        /// Get display name of value.
        /// It just return the value id.
        /// </summary>
        /// <param name="valueId">The id of the value.</param>
        /// <returns>The value id</returns>
        public string GetValueDisplayNameById(string valueId)
        {
            return valueId;
        }

        /// <summary>
        /// Get display name of value.
        /// It just return the value.
        /// </summary>
        /// <param name="fieldId">The id of the field.</param>
        /// <param name="name">The value.</param>
        /// <returns>The value</returns>
        public string GetValueDisplayNameByValue(string fieldId, string name)
        {
            return name;
        }

        /// <summary>
        /// Check if the field is translator applicable
        /// It just return false.
        /// </summary>
        /// <param name="fieldId">Field id</param>
        /// <returns>True or False</returns>
        public bool IsTranslatableField(string fieldId)
        {
            // Always false, so QueryResult.GetResultTable never calls the value lookups of this
            // class and keeps each column's original type.
            return false;
        }

        /// <summary>
        /// Get category display name by id
        /// </summary>
        /// <param name="cateId">Category id</param>
        /// <returns>Display name</returns>
        public string GetCategoryDisplayNameById(string cateId)
        {
            return cateId;
        }

        #endregion
    }
}
