/*
 * Holds one log entry (id, user, channel, template, time and an integer index) in read-write
 * properties, and ranks entries by template. groupByTemplateTop5 buckets the records by their
 * Template value and returns at most the five largest buckets, largest first, each with its record
 * list.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class DLPLogRecord
    {
        private string m_id;
        private string m_user;
        private string m_channel;
        private string m_template;
        private string m_time;
        private int m_index;

        public DLPLogRecord(
                    string id,
                    string user,
                    string channel,
                    string template,
                    string time,
                    int index)
        {
            m_id = id;
            m_user = user;
            m_channel = channel;
            m_template = template;
            m_time = time;

            m_index = index;
        }//DLPLogRecord

        public string ID
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public string User
        {
            get { return m_user; }
            set { m_user = value; }
        }

        public string Channel
        {
            get { return m_channel; }
            set { m_channel = value; }
        }

        public string Template
        {
            get { return m_template; }
            set { m_template = value; }
        }

        public string Time
        {
            get { return m_time; }
            set { m_time = value; }
        }

        public int INDEX
        {
            get { return m_index; }
            set { m_index = value; }
        }

        /// <summary>
        /// Example: templates A, C, A, C, B, C give C with 3 records, then A with 2, then B with 1.
        /// With more than five distinct templates, only the first five after sorting are kept.
        /// List.Sort is not stable, so buckets of equal size may come out in any order.
        /// </summary>
        public static List<KeyValuePair<string, List<DLPLogRecord>>>
            groupByTemplateTop5(List<DLPLogRecord> records)
        {
            Dictionary<string, List<DLPLogRecord>> result =
                new Dictionary<string, List<DLPLogRecord>>();

            foreach (DLPLogRecord record in records)
            {
                string templateId = record.Template;
                // Template is the dictionary key, so a null Template makes ContainsKey throw.
                // Within a bucket, records keep their input order.
                if (!result.ContainsKey(templateId))
                {
                    result.Add(templateId, new List<DLPLogRecord>());
                }
                result[templateId].Add(record);
            }//foreach

            List<KeyValuePair<string, List<DLPLogRecord>>> sorted =
                new List<KeyValuePair<string, List<DLPLogRecord>>>(result);

            // Sort
            sorted.Sort(
               delegate(KeyValuePair<string, List<DLPLogRecord>> firstPair,
                        KeyValuePair<string, List<DLPLogRecord>> nextPair)
               {
                   // descending order
                   return -firstPair.Value.Count.CompareTo(nextPair.Value.Count);
               }
            );

            // GetRange returns a new list holding only the first five pairs. Shorter lists are
            // returned whole, including an empty list for empty input.
            if (sorted.Count > 5)
                return sorted.GetRange(0, 5);
            else
                return sorted;
        }//groupByTemplateTop5

    }//class DLPLogRecord
}//namespaece AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
