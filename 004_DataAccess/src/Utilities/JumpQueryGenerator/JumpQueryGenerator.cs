/*
 * Builds a new query document for a destination view from a row of a source view and the query
 * that produced that row. The constructor reads its inputs from JumpInfoParameters by fixed keys
 * and checks them for null. GetJumpQueryDoc asks the UI metadata for the jump case that matches
 * the source field's value in the row. It turns each associated key into a criterion taken from
 * the row or from the last query, then appends the case's additional criteria. Finally, it adds a
 * one-of criterion on the view's entity key, filled with a node guid from a stored procedure,
 * unless a criterion on that key already exists. The private helpers share the metadata,
 * destination view id and last query stored by the constructor.
 */
using System;
using System.Collections.Generic;

using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class JumpQueryGenerator
    {

        #region Variable Declaration
        private string m_srcViewId;
        private string m_srcFieldId;
        private string m_destViewId;
        private Dictionary<string, object> m_jumpMap;
        private IConnectionString m_connStr;
        private UIMetaQuery m_uiMeta;
        private QueryDocWrapper m_lastUIQuery;
        #endregion

        #region Public Functions
        public JumpQueryGenerator(JumpInfoParameters parameters)
        {
            // Each value is cast from object, and a value of the wrong type throws
            // InvalidCastException here. A missing key gives null, which the check below catches.
            m_srcViewId = (string)parameters.GetConfiguration("Source_View_Id");
            m_srcFieldId = (string)parameters.GetConfiguration("Source_Field_Id");
            m_destViewId = (string)parameters.GetConfiguration("Destination_View_Id");
            // Maps column ids of the source row to their values; the source field's value in it
            // selects the jump case.
            m_jumpMap = (Dictionary<string, object>)parameters.GetConfiguration("Source_Data_Row");
            m_uiMeta = (UIMetaQuery)parameters.GetConfiguration("UI_Metadata_File");
            m_lastUIQuery = (QueryDocWrapper)parameters.GetConfiguration("Last_UI_Query");
            // Left out of the null check because only the entity-key criterion uses it, through
            // the stored procedure.
            m_connStr = (IConnectionString)parameters.GetConfiguration("Interface_Connection_String");
            if (m_destViewId == null || m_jumpMap == null
            || m_srcFieldId == null || m_srcViewId == null
            || m_uiMeta == null || m_lastUIQuery == null)
            {
                throw new AdHocQueryException("JumpInfoParameters error: parameter is null.");
            }
        }

        public QueryDocWrapper GetJumpQueryDoc()
        {
            //begin gen jump destination info
            QueryDocWrapper jumpQuery = new QueryDocWrapper();
            jumpQuery.ViewID = m_destViewId;
            // The view type text from the metadata must exactly match a ViewType name, or
            // Enum.Parse throws.
            jumpQuery.ViewType = (ViewType)Enum.Parse(typeof(ViewType), m_uiMeta.GetViewType(jumpQuery.ViewID));
            jumpQuery.Name = "JumpQueryDoc";
            jumpQuery.UserGuid = m_lastUIQuery.UserGuid;
            //begin gen criteria which is associated from last query
            Case srcCase = m_uiMeta.GetJumpCase(m_srcViewId, m_srcFieldId, m_jumpMap[m_srcFieldId].ToString(), m_destViewId);
            foreach (AssociatedKey key in srcCase.assKeyList)
            {
                Criterion criterion = new Criterion();
                criterion.Guid = Guid.NewGuid().ToString();
                criterion.FieldId = key.DestKey;
                criterion.MatchCondition = "AND";
                List<string> paramList = new List<string>();
                // A field with parameter names in the destination view becomes a Parameter
                // criterion, and any other field becomes Custom. The same rule is repeated in
                // getAdditionalCriterionObj and for the entity-key criterion.
                m_uiMeta.GetParameterNames(criterion.FieldId, jumpQuery.ViewID, out paramList);
                if (paramList.Count != 0)
                {
                    criterion.CriterionType = CriterionType.Parameter.ToString();
                }
                else
                {
                    criterion.CriterionType = CriterionType.Custom.ToString();
                }
                // A Field key copies the row value with an equality operator and type Text. Any
                // other key copies the operator, encoded value and type of the last query's
                // criterion on SrcKey. In both branches, a missing source drops the criterion
                // without error.
                if (key.SrcKeyType == SrcKeyType.Field)
                {
                    if (m_jumpMap.ContainsKey(key.SrcKey))
                    {
                        criterion.OperatorID = getEqualOpIDByFieldID(criterion.FieldId);
                        criterion.SetValue(m_jumpMap[key.SrcKey].ToString());
                        criterion.FieldType = "Text";
                        jumpQuery.AddCriterion(criterion);
                    }
                }
                else
                {
                    Criterion oldCriterion = getLastCriterion(key.SrcKey);
                    if (oldCriterion != null)
                    {
                        criterion.OperatorID = oldCriterion.OperatorID;
                        criterion.encodedValue = oldCriterion.encodedValue;
                        criterion.FieldType = oldCriterion.FieldType;
                        jumpQuery.AddCriterion(criterion);
                    }
                }
            }
            //begin gen additional criteria
            string[] criterionList = srcCase.AdditionalCriteria.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens left over that do not fill a whole group end the loop and are ignored.
            for (int i = 0; i < criterionList.Length; )
            {
                if (i == 0 && (i + 2 < criterionList.Length))
                {
                    jumpQuery.AddCriterion(getAdditionalCriterionObj(criterionList[i], criterionList[i + 1], criterionList[i + 2], CriteriaMatchCondition.AND));
                    i = i + 3;
                }
                else if ((i + 3 < criterionList.Length))
                {
                    // The match word is upper-cased first, so "or" works. A word that is not a
                    // CriteriaMatchCondition name throws ArgumentException.
                    CriteriaMatchCondition match = (CriteriaMatchCondition)Enum.Parse(typeof(CriteriaMatchCondition), criterionList[i].ToUpper());
                    jumpQuery.AddCriterion(getAdditionalCriterionObj(criterionList[i + 1], criterionList[i + 2], criterionList[i + 3], match));
                    i = i + 4;
                }
                else
                {
                    break;
                }
            }
            //begin gen criterion field 'matched child'

            string agentIdFieldId = m_uiMeta.GetEntityKeyByViewID(jumpQuery.ViewID);
            // Views without an entity key return the query as built so far.
            if (agentIdFieldId == null || agentIdFieldId == string.Empty)
            {
                return jumpQuery;
            }
            // Stays true only if no criterion in the new query targets the entity key. The
            // matched-child criterion is added only then, so a key value carried over by the jump
            // is kept.
            bool isCriterionExisted = true;

            foreach (Criterion criterion in jumpQuery.WhereClause)
            {
                if (criterion.FieldId == agentIdFieldId)
                {
                    isCriterionExisted = false;
                    break;
                }
            }

            if (isCriterionExisted)
            {
                // The only database call in this class; the single node guid is wrapped in an
                // array to serve as the one-of value list.
                string[] guid = { StoreProcedures.sp_ACL_DM_QueryNodeGuidByNodeType(SystemNodeType.MatchedToRootNode, m_connStr) };
                Criterion matchedChild = new Criterion();
                matchedChild.Guid = Guid.NewGuid().ToString();
                matchedChild.FieldId = agentIdFieldId;
                matchedChild.OperatorID = "OP_ONE_OF";
                // Unlike the other criteria, which are typed Text, this one takes its field type
                // from the metadata.
                matchedChild.FieldType = m_uiMeta.GetFieldTypeByFieldId(matchedChild.FieldId);
                matchedChild.MatchCondition = "AND";
                matchedChild.SetValue(guid);
                List<string> paramList = new List<string>();
                m_uiMeta.GetParameterNames(matchedChild.FieldId, jumpQuery.ViewID, out paramList);
                if (paramList.Count != 0)
                {
                    matchedChild.CriterionType = CriterionType.Parameter.ToString();
                }
                else
                {
                    matchedChild.CriterionType = CriterionType.Custom.ToString();
                }
                jumpQuery.AddCriterion(matchedChild);
            }
            return jumpQuery;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Builds one additional criterion with its parameter names looked up in the destination
        /// view. The value is split on commas, so "a,b" gives two values, and the field type is
        /// always Text.
        /// </summary>
        private Criterion getAdditionalCriterionObj(string field, string op, string value, CriteriaMatchCondition match)
        {
            Criterion criterion = new Criterion();
            criterion.Guid = Guid.NewGuid().ToString();
            criterion.FieldId = field;
            criterion.MatchCondition = match.ToString();
            List<string> paramList = new List<string>();
            m_uiMeta.GetParameterNames(criterion.FieldId, m_destViewId, out paramList);
            if (paramList.Count != 0)
            {
                criterion.CriterionType = CriterionType.Parameter.ToString();
            }
            else
            {
                criterion.CriterionType = CriterionType.Custom.ToString();
            }
            criterion.OperatorID = op;
            criterion.SetValue(value.Split(new char[] { ',' }));
            criterion.FieldType = "Text";
            return criterion;
        }
        /// <summary>
        /// Returns the first criterion of the last query on the given field, or null if there is
        /// none.
        /// </summary>
        private Criterion getLastCriterion(string crit_fieldID)
        {
            foreach (Criterion criterion in m_lastUIQuery.WhereClause)
            {
                if (criterion.FieldId == crit_fieldID)
                {
                    return criterion;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns OP_EQUAL if the field's operator association lists it. Otherwise it returns
        /// OP_STR_EQUAL without checking the list.
        /// </summary>
        private string getEqualOpIDByFieldID(string srcField)
        {
            string opAssID = m_uiMeta.GetOperatorAssociationIDByFieldID(srcField);
            List<OperatorInfo> opList = new List<OperatorInfo>();
            m_uiMeta.GetOperatorAssociationsByID(opAssID, out opList);
            foreach (OperatorInfo op in opList)
            {
                if (op.OperatorID == "OP_EQUAL")
                {
                    return "OP_EQUAL";
                }
            }
            return "OP_STR_EQUAL";
        }
        #endregion
    }
}
