/*
 * Gives typed, null-tolerant access to a QueryJob and moves it to and from XML files. Most string
 * properties read through to nested parts of the job. When a value is null, they store an empty
 * string back into the job before returning it, so reading a property changes the job.
 * DeserializeFrom loads a job from a file. DeserializeFromEx also registers each query document as
 * a custom view and rebuilds the document set from the stored views. SerializeTo writes the
 * current job back out.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Xml.Serialization;
	
	public class QueryJobWrapper
	{
		private QueryJob queryJob;
		/// <summary>
		/// Left null until ITranslator is first read, and that read then supplies a default.
		/// </summary>
		private IResultTranslator m_ITranslator = null;      
		
		public QueryJobWrapper()
		{
			queryJob = new QueryJob();
		}
	

		public QueryJobWrapper( string jobId )
		{
			queryJob = new QueryJob();
            queryJob.__JobID = jobId;

		}

		public QueryJobWrapper( QueryJob job )
		{
			queryJob = job;
		}

		

		public QueryJob QueryJob { 
            get{ return queryJob; } 
            set{ queryJob = value; } 
        }

        public string DBProfile_ConnectionString
        {
            get
            {
                // A null connection string is replaced by an empty one inside the job itself, so
                // later reads see the empty value.
                if (this.QueryJob.DBProfile.ConnectionString == null)
                {
                    this.QueryJob.DBProfile.ConnectionString = string.Empty;
                }

                return this.QueryJob.DBProfile.ConnectionString;
            }
            set
            {
                this.QueryJob.DBProfile.ConnectionString = value;
            }
        }

        public string DBProfile_ProviderName
        {
            get
            {
                if (this.QueryJob.DBProfile.ProviderName == null)
                {
                    this.QueryJob.DBProfile.ProviderName = string.Empty;
                }

                return this.QueryJob.DBProfile.ProviderName;
            }
            set
            {
                this.QueryJob.DBProfile.ProviderName = value;
            }
        }

        public ResultSerializeType ResultSerializerType
        {
            get
            {
                // A null or empty Type gives None, and a string naming a ResultSerializeType
                // member is parsed to that member. Anything else gives NoSupport. The check is
                // case-sensitive and matches names only, so a differently cased name or a numeric
                // string such as "1" yields NoSupport.
                if (this.QueryJob.ResultSerializer.Type != null && this.QueryJob.ResultSerializer.Type != string.Empty)
                {
                    if (Enum.IsDefined(typeof(ResultSerializeType), this.QueryJob.ResultSerializer.Type) == true)
                        return (ResultSerializeType)Enum.Parse(typeof(ResultSerializeType), this.QueryJob.ResultSerializer.Type);
                    else
                        return ResultSerializeType.NoSupport;
                }

                return ResultSerializeType.None;
            }
            set
            {
                // Stores the member name, which the getter's IsDefined check accepts, so a value
                // set here reads back unchanged.
                this.QueryJob.ResultSerializer.Type = value.ToString();
            }
        }

        public string ResultSerializerFilePath
        {
            get
            {
                if (this.QueryJob.ResultSerializer.FilePath == null)
                {
                    this.QueryJob.ResultSerializer.FilePath = string.Empty;
                }

                return this.QueryJob.ResultSerializer.FilePath;
            }
            set
            {
                this.QueryJob.ResultSerializer.FilePath = value;
            }
        }

        public string SerializerClassName
        {
            get
            {
                if (this.QueryJob.ResultSerializer.ClassName == null)
                {
                    this.QueryJob.ResultSerializer.ClassName = string.Empty;
                }

                return this.QueryJob.ResultSerializer.ClassName;
            }
            set
            {
                this.QueryJob.ResultSerializer.ClassName = value;
            }
        }

        public string SerializerLibPath
        {
            get
            {
                if (this.QueryJob.ResultSerializer.LibPath == null)
                {
                    this.QueryJob.ResultSerializer.LibPath = string.Empty;
                }

                return this.QueryJob.ResultSerializer.LibPath;
            }
            set
            {
                this.QueryJob.ResultSerializer.LibPath = value;
            }
        }

        public string XlsExportInfoRange
        {
            get
            {
                if (this.QueryJob.XlsExportInfo.Range == null)
                {
                    this.QueryJob.XlsExportInfo.Range = string.Empty;
                }

                return this.QueryJob.XlsExportInfo.Range;
            }
            set
            {
                this.QueryJob.XlsExportInfo.Range = value;
            }
        }

        public string XlsExportInfoTemplatePath
        {
            get
            {
                if (this.QueryJob.XlsExportInfo.TemplatePath == null)
                {
                    this.QueryJob.XlsExportInfo.TemplatePath = string.Empty;
                }

                return this.QueryJob.XlsExportInfo.TemplatePath;
            }
            set
            {
                this.QueryJob.XlsExportInfo.TemplatePath = value;
            }
        }

        public int DocumentCount
        {
            get
            {
                // Counts the documents in the set directly, so the count reflects documents added
                // through AddQueryDoc.
                return this.QueryJob.QueryDocSet.Count;
            }
        }

        public string JobID
        {
            get
            {
                if (this.QueryJob.JobID == null)
                {
                    this.QueryJob.JobID = string.Empty;
                }

                return this.QueryJob.JobID;
            }
            set
            {
                this.QueryJob.JobID = value;
            }
        }

        public IResultTranslator ITranslator
        {
            get
            {
                // Created lazily. Assigning null makes the next read create a fresh
                // DefaultTranslator.
                if (m_ITranslator == null)
                {
                    m_ITranslator = new DefaultTranslator();
                }

                return m_ITranslator;
            }
            set
            {
                this.m_ITranslator = value;
            }
        }

        /// <summary>
        /// Deserialize from xml file
        /// </summary>
        public static QueryJobWrapper DeserializeFrom(string filePath)
        {
            QueryJob queryJob = null;

            FileStream fs = null;

            try
            {
                // FileMode.Open fails when the file is missing. That failure, like any read or XML
                // error, is written to the console and turned into a null return.
                fs = new FileStream(filePath, FileMode.Open);
                XmlSerializer serializer = new XmlSerializer(typeof(QueryJob));
                queryJob = (QueryJob)serializer.Deserialize(fs);

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
            finally
            {
                if (fs != null)
                {
                    // Closing in finally releases the file whether or not deserialization
                    // succeeded.
                    fs.Close();
                }
            }

            return new QueryJobWrapper(queryJob);
        }        

        /// <summary>
        /// Deserialize AdHocQueryInfo into QueryJobWrapper.
        /// Add all the adhoc query definitions into CustomViewTable
        /// Store the resulting custom view IDs to overwrite the adhoc query definition.
        /// 
        /// NOTE: When overwriting adhoc query definition in QueryJob.QueryDocSet,
        /// the old QueryDoc must be removed
        /// </summary>
        public static QueryJobWrapper DeserializeFromEx( string filePath, 
            bool oneTime, UIMetaQuery uiMeta, AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString connStr )
        {            
            QueryJobWrapper qj = DeserializeFrom(filePath);
            if (qj == null)
            {
                // A null from DeserializeFrom only signals that loading failed, so this path
                // throws instead of passing the null on.
                throw new InvalidOperationException("Unable to load query job from file: " + filePath);
            }

            // get the ArrayList of all the Query definitions... This ArrayList contains QueryDoc
            ArrayList queryList = qj.GetAllQueryDocWrapper();
            
            // The documents were collected into queryList before this clear. Clearing first would
            // lose them, and enumerating QueryDocSet while adding to it would break the
            // enumerator.
            qj.QueryJob.QueryDocSet.Clear();

            // Each document is inserted as a custom view with the Private ACL type, persistent
            // unless oneTime is set. The stored view is then read back by the returned ID and its
            // QueryDoc appended, so the rebuilt set keeps the original order. An exception
            // part-way leaves the set holding only the documents handled so far.
            foreach ( QueryDocWrapper queryDocWrapper in queryList )
            {
                // insert into custom view
                string instanceID = CustomViewTable.InsertCustomView(queryDocWrapper, 
                    !oneTime, ResourceACLType.Private, connStr);

                // retrieve the ID we just inserted..
                QueryDocWrapper queryDoc = CustomViewTable.GetUIUsedCustomViewByID(
                    queryDocWrapper.UserGuid, instanceID, connStr ) ;

                qj.QueryJob.QueryDocSet.Add(queryDoc.QueryDoc);
            }

            return qj;
        }

        /// <summary>
        /// Serialize this into a xml file
        /// </summary>
        /// <returns>
        ///     true for success
        /// </returns>
        public bool SerializeTo(string filePath)
        {
            bool bRet = true;
            
            FileStream fs = null;
            try
            {
                // FileMode.Create overwrites an existing file. Any failure is written to the
                // console and reported as false.
                fs = new FileStream(filePath, FileMode.Create);
                XmlSerializer serializer = new XmlSerializer(typeof(QueryJob));
                serializer.Serialize(fs, this.QueryJob);
            }            
            catch (Exception e)
            {
                bRet = false;
                Console.WriteLine( e.Message );
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return bRet;
        }


        /// <summary>
        /// Set DBProfile settings
        /// </summary>
        public void SetDBProfile(string connStr, string providerName)
        {
            // The values go through the properties, so a null passed here is later read back as an
            // empty string by the getters.
            this.DBProfile_ConnectionString = connStr;
            this.DBProfile_ProviderName = providerName;
        }
        
        /// <summary>
        /// Append a new queryDoc into queryDocSet
        /// </summary>
        /// <returns>
        ///     QueryDocWrapper object
        /// </returns>
        public QueryDocWrapper AddQueryDoc(string docName)
        {
            QueryDocWrapper qc = new QueryDocWrapper();
            qc.Name = docName;

            return this.AddQueryDoc(qc);
        }

        public QueryDocWrapper AddQueryDoc(QueryDocWrapper docWrapper)
        {
            // Appends docWrapper's QueryDoc and returns a new wrapper around the object that the
            // set's Add returns, not docWrapper itself.
            return new QueryDocWrapper(this.QueryJob.QueryDocSet.Add(docWrapper.QueryDoc));
        }

        public ArrayList GetAllQueryDocWrapper()
        {
            ArrayList resultArr = new ArrayList();

            foreach (object queryDoc in this.QueryJob.QueryDocSet)
            {
                // Each element is cast to QueryDoc, so a foreign object in the set throws
                // InvalidCastException. The returned list is separate from QueryDocSet.
                resultArr.Add(new QueryDocWrapper((QueryDoc)queryDoc));
            }
            return resultArr;
        }
	}
}
