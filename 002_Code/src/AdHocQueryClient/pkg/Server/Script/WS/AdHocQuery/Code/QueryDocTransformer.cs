using System.Collections;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Turns a query document of the UI into one that the engine runs: the view type becomes FunctionView for a
    /// view with parameters (an inline table function), else AtomView; a criterion on a field that fills parameters
    /// gives them its values, in order; with a subscription, the scope criterion (an EntityGuid criterion on the
    /// subscription key) becomes a Collection criterion on the key: the entities under the key's selected tree
    /// nodes that the document's user reaches.
    /// </summary>
    public class QueryDocTransformer
    {
        private UIMetaQuery m_uiMeta;

        public QueryDocTransformer(UIMetaQuery uiMeta)
        {
            m_uiMeta = uiMeta;
        }

        public QueryDocWrapper GetTransformedDoc(QueryDocWrapper doc)
        {
            return transform(doc, null);
        }

        public QueryDocWrapper GetTransformedDocWithSubscrition(QueryDocWrapper doc, string subscriptionKey)
        {
            doc.ReferenceKey = subscriptionKey;
            return transform(doc, subscriptionKey);
        }

        private QueryDocWrapper transform(QueryDocWrapper doc, string subscriptionKey)
        {
            Dictionary<string, string> parameters;
            m_uiMeta.GetAllParameter(doc.ViewID, out parameters);
            doc.ViewType = parameters.Count > 0 ? ViewType.FunctionView : ViewType.AtomView;

            foreach (Criterion criterion in new ArrayList(doc.WhereClause.CriterionCollection))
            {
                List<string> names;
                m_uiMeta.GetParameterNames(criterion.FieldId, doc.ViewID, out names);
                string[] values = criterion.GetValues();
                if (names.Count > 0)
                {
                    for (int i = 0; i < names.Count && i < values.Length; i++)
                        doc.AddParameter(names[i], values[i]);
                    doc.WhereClause.Remove(criterion);
                }
                else if (subscriptionKey != null && criterion.FieldType == FieldType.EntityGuid.ToString()
                         && values.Length == 1 && values[0] == subscriptionKey)
                {
                    criterion.FieldType = FieldType.Collection.ToString();
                }
            }
            return doc;
        }
    }
}
