/*
 * Runs ad hoc query jobs through one of two object pools and passes saved-query table operations
 * on to CustomViewTable. The constructor sets up only the pool that matches its PoolType, and
 * keeps the configuration for later metadata lookups. Execute can rewrite each query doc of a job
 * using UI metadata before it draws a pooled object, runs the job and returns the object to the
 * pool. Subscription settings made through the Enable/Disable methods belong to the instance and
 * are read on every translated execution. CancelJob acts only while Execute holds a pooled object.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;

using AlmeZo.CALLEDOR.Utilities.ObjectPooling;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public enum PoolType
    {
        AdHocQueryUI,
        ReportService,
        /// <summary>
        /// READER has the same value as ReportService, so READER also selects the report pool.
        /// </summary>
        READER = ReportService
    }

    public class AdHocQuery
    {
        private QueryPool m_uiPool;
        private QueryPool m_reportPool;
        private IConnectionString m_iConnStrReader;
        private string m_subscriptionKey = "";
        private bool m_EnableScopeSubscription = false;
        private string m_dateFrom = "";
        private string m_dateTo = "";
        private bool m_EnableDateSubscription = false;
        /// <summary>
        /// Set only between the draw and the finally block in Execute, so CancelJob can reach the
        /// running object from another call.
        /// </summary>
        private QueryPooledObject m_pooledObj = null;
        private AdHocQueryConfigurationWrapper m_configuration;
        
        public AdHocQuery(AdHocQueryConfigurationWrapper configuration, PoolType type)
        {
            // Only the field for the requested pool is assigned; the other pool field stays null
            // for this instance.
            if (type == PoolType.AdHocQueryUI)
                m_uiPool = QueryPool.GetUIPool(configuration);
            else
                m_reportPool = QueryPool.GetReportPool(configuration);

            m_iConnStrReader = (IConnectionString)configuration.GetConfiguration("Connection_String_Reader");

            m_configuration = configuration;
        }

        public static QueryJobWrapper CreateJob()
        {
            return new QueryJobWrapper();
        }
        public static QueryJobWrapper CreateJob(string jobId)
        {
            return new QueryJobWrapper(jobId);
        }
        public static QueryJobWrapper CreateJob(QueryJob job)
        {
            return new QueryJobWrapper(job);
        }

        /// <summary>
        /// Returns null if the pool yields nothing usable or if drawing or executing throws; the
        /// exception message is only traced. When translate is true, the job's docs are rewritten
        /// in place before execution.
        /// </summary>
        private QueryResultReader Execute(QueryJobWrapper job, PoolType type, bool translate)
        {
            QueryResultReader reader = null;

            QueryPool pool = null;
            if (type == PoolType.AdHocQueryUI)
                pool = m_uiPool;
            else
                pool = m_reportPool;

            // Transform query
            if (translate)
            {
                string fileName = (string)m_configuration.GetConfiguration("UI_Metadata_File_Path");
                UIMetaQuery uiMeta = UIMetaQuery.LoadXml(fileName);

                QueryDocTransformer transformer = new QueryDocTransformer(uiMeta);

                // The docs are read out before the set is cleared, then each rewritten doc is
                // added back in its original order.
                ArrayList queryDocList = job.GetAllQueryDocWrapper();
                job.QueryJob.QueryDocSet.Clear();

                for (int i = 0; i < queryDocList.Count; i++)
                {
                    QueryDocWrapper doc = (QueryDocWrapper)queryDocList[i];

                    // add subscription criteria if necessary
                    doc = addSubscriptionCriteria(doc, uiMeta);

                    // transform doc
                    if (m_EnableScopeSubscription)
                        doc = transformer.GetTransformedDocWithSubscrition(doc, m_subscriptionKey);
                    else
                        doc = transformer.GetTransformedDoc(doc);

                    // add system params
                    doc = addSystemParameters(doc, uiMeta);

                    job.AddQueryDoc(doc);
                }
            }

            // execute query
            try
            {
                // The "as" cast gives null for an object of another type, and then the job is not
                // run and null is returned.
                m_pooledObj = pool.Draw() as QueryPooledObject;

                if (m_pooledObj != null)
                {
                    reader = m_pooledObj.Execute(job);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            finally
            {
                // Runs even after an exception, so the drawn object always goes back to the pool;
                // clearing the field afterwards makes CancelJob report that no job is executing.
                if (m_pooledObj != null)
                    pool.Return(m_pooledObj);

                m_pooledObj = null;
            }

            return reader;
        }
        public QueryResultReader ExecuteJob(QueryJobWrapper job, PoolType type)
        {
            return this.Execute(job, type, true);
        }

        public QueryResultReader DirectExecuteJob(QueryJobWrapper job, PoolType type)
        {
            return this.Execute(job, type, false);
        }

        // control subscriptions
        public void EnableScopeSubscription(string subscriptionKey)
        {
            m_EnableScopeSubscription = true;
            m_subscriptionKey = subscriptionKey;
        }
        public void DisableScopeSubscription()
        {
            m_EnableScopeSubscription = false;
            m_subscriptionKey = "";
        }

        /// <summary>
        /// The dates are kept as strings and passed unchanged into an OP_STR_BETWEEN criterion.
        /// </summary>
        public void EnableDateSubscription(string dateFrom, string dateTo)
        {
            m_EnableDateSubscription = true;
            m_dateFrom = dateFrom;
            m_dateTo = dateTo;
        }
        public void DisableDateSubscription()
        {
            m_EnableDateSubscription = false;
            m_dateFrom = "";
            m_dateTo = "";
        }

        /// <summary>
        /// These static helpers take the connection string as an argument and do not use the
        /// instance's configured reader.
        /// </summary>
        public static string GetQueryNameByID(string queryID, IConnectionString connStrReader)
        {
            return CustomViewTable.GetProfileNameByID(queryID, connStrReader);
        }


        // manage query table
        public static string CreateSavedQueryDoc(QueryDocWrapper doc, ResourceACLType type, IConnectionString connStrReader)
        {
            return CustomViewTable.InsertCustomView(doc, true, type, connStrReader);
        }
        public static string CreateTempQueryDoc(QueryDocWrapper doc, ResourceACLType type, IConnectionString connStrReader)
        {
            return CustomViewTable.InsertCustomView(doc, false, type, connStrReader);
        }
        public static bool DeleteSavedQueryDoc(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            return CustomViewTable.DeleteCustomViewByGuid(user_guid, guid, type, connStrReader);
        }
        public static bool UpdateSavedQueryDoc(QueryDocWrapper doc, IConnectionString connStrReader)
        {
            return CustomViewTable.UpdateCustomView(doc, connStrReader);
        }
        public static bool ShareSavedQueryByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            return CustomViewTable.ShareCustomViewByGuid(user_guid, guid, type, connStrReader);
        }
        public static bool UnShareSavedQueryByGuid(string user_guid, string guid, ResourceACLType type, IConnectionString connStrReader)
        {
            return CustomViewTable.UnShareCustomViewByGuid(user_guid, guid, type, connStrReader);
        }

        public static QueryDocWrapper LoadUntranslatedSavedQueryDoc(string user_guid, string guid, IConnectionString connStrReader)
        {
            QueryDocWrapper doc = CustomViewTable.GetUIUsedCustomViewByID(user_guid, guid, connStrReader);
            // Marks a doc loaded from storage as not new; a null result (nothing found) is
            // returned as is.
            if (doc != null)
                doc.NewInstace = false;
            
            return doc;
        }

        /// <summary>
        /// Returns false when no pooled object is held, which is the case whenever Execute is not
        /// running, so a cancel only takes effect from a concurrent call.
        /// </summary>
        public bool CancelJob()
        {
            if (m_pooledObj == null)
            {
                Trace.WriteLine("There's no executing job.");
                return false;
            }

            m_pooledObj.Cancel();
            return true;
        }

        /// <summary>
        /// Adds each parameter the view's metadata declares that the doc does not already have,
        /// matching by exact name. Example: metadata {acct: "MyAccount", region: "Text"} with the
        /// doc already holding region adds only acct, with the doc's UserGuid as its value.
        /// </summary>
        private QueryDocWrapper addSystemParameters(QueryDocWrapper doc, UIMetaQuery uiMeta)
        {
            System.Collections.Generic.Dictionary<String, String> pairs;
            uiMeta.GetAllParameter(doc.ViewID, out pairs);

            foreach (KeyValuePair<String, String> pair in pairs)
            {
                bool found = false;
                for (int i = 0; i < doc.ParameterClause.Count; ++i)
                {
                    String key = doc.ParameterClause[i].name;
                    if (key == pair.Key)
                    {
                        found = true;
                        break;
                    }
                }
                if (found == false)
                {
                    FieldType type = FieldType.Text;
                    // The metadata value must exactly match a FieldType name (case-sensitive); any
                    // other string falls back to Text.
                    if (Enum.IsDefined(typeof(FieldType), pair.Value) != false)
                        type = (FieldType)Enum.Parse(typeof(FieldType), pair.Value);
                    switch (type)
                    {
                        case FieldType.MyAccount:
                            doc.AddParameter(pair.Key, doc.UserGuid);
                            break;

                        // Parameters of any type other than MyAccount are added by name only, with
                        // no value.
                        default:
                            doc.AddParameter(pair.Key);
                            break;
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Adds at most two AND criteria: a scope criterion and a date criterion. Each is added
        /// only when its subscription is enabled and the metadata gives a field key for the doc's
        /// view.
        /// </summary>
        private QueryDocWrapper addSubscriptionCriteria(QueryDocWrapper doc, UIMetaQuery uiMeta)
        {
            //scope criterion
            if (m_EnableScopeSubscription)
            {
                string entityCriteriaFieldKey = uiMeta.GetEntityKeyByViewID(doc.ViewID);

                // An empty key means the view has no entity field, so no scope criterion is added
                // for it.
                if (entityCriteriaFieldKey != string.Empty)
                {
                    Criterion c = new Criterion();
                    c.FieldId = entityCriteriaFieldKey;
                    c.FieldType = FieldType.EntityGuid.ToString();
                    c.OperatorID = "OP_ONE_OF";
                    c.SetValue(m_subscriptionKey);
                    c.MatchCondition = "AND";

                    // Log views filter on events; Summary and any other view type filter on
                    // records.
                    switch (doc.ViewType)
                    {
                        case ViewType.Log: c.CriterionType = CriterionType.EventCriterion.ToString(); break;
                        case ViewType.Summary:
                        default: c.CriterionType = CriterionType.RecordCriterion.ToString(); break;
                    }

                    doc.AddCriterion(c);
                }
            }

            //date criterion 
            if (m_EnableDateSubscription)
            {
                // As with scope, an empty time key means the view cannot be filtered by date, and
                // the doc is left unchanged.
                string dateCriteriaFieldKey = uiMeta.GetTimeKeyByViewID(doc.ViewID);

                if (dateCriteriaFieldKey != string.Empty)
                {
                    Criterion c = new Criterion();
                    c.FieldId = dateCriteriaFieldKey;
                    c.FieldType = FieldType.Datetime.ToString();
                    c.OperatorID = "OP_STR_BETWEEN";
                    c.SetValue(m_dateFrom, m_dateTo);
                    c.MatchCondition = "AND";

                    switch (doc.ViewType)
                    {
                        case ViewType.Log: c.CriterionType = CriterionType.EventCriterion.ToString(); break;
                        case ViewType.Summary:
                        default: c.CriterionType = CriterionType.RecordCriterion.ToString(); break;
                    }

                    doc.AddCriterion(c);
                }
            }

            return doc;
        }
    }
}
