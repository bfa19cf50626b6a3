namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Collections;

    /// <summary>
    /// this class mapped to the Job Execution Result.
    /// it contains all the result informations.
    /// </summary>
    public class QueryResultReader
	{
		/// <summary>
		/// used to save all of the query results, save as qurey result object.
		/// </summary>
		private System.Collections.Hashtable resultCollection;

		/// <summary>
		/// request job id
		/// </summary>
		private string jobID;

		/// <summary>
		/// false if query job not finished well
		/// </summary>
		private bool jobSucceed;

		/// <summary>
		/// name of the failed job
		/// </summary>
		private string failDocName;
		
		/// <summary>
		/// Failed reason indicator
		/// NORMAL_FAIL = "FAILED.NORMAL";
		/// NO_FIELD_FOR_VALIDATION_FAIL = "FAILED.NO_FIELD_FOR_VALIDATION";
		/// INVALID_RESOURCE_MANAGER_FAIL = "FAILED.INVALID_RESOURCE_MANAGER";
		/// INVALID_REQ_XMLDOC_FAIL = "FAILED.INVALID_REQ_XMLDOC";
		/// INVALID_VIEW_CONFIG_DOC_FAIL = "FAILED.INVALID_VIEW_CONFIG_DOC";
		/// </summary>
		private string failReason;

		/// <summary>
		/// Query result.
		/// </summary>
		/// <param name="jobID">request job id</param>
		public QueryResultReader(string jobID)
		{
			// A new reader reports success until a caller sets Succeed to false.
			this.jobID = jobID;
			resultCollection = new System.Collections.Hashtable();
			jobSucceed = true;
			failDocName = String.Empty;
			failReason = String.Empty;
		}

		/// <summary>
		/// the number of result
		/// </summary>
		public int QueryResultNumber
		{
			get{return resultCollection.Count;}
		}

		#region Property accessors


		/// <summary>
		/// false if query job not finished well
		/// </summary>
		public bool Succeed
		{
			get{return jobSucceed;}
			set{jobSucceed = value;}
		}

		/// <summary>
		/// name of the failed job
		/// </summary>
		public string FailDocumentName
		{
			get{return failDocName;}
			set{failDocName = value;}
		}

		
		/// <summary>
		/// Failed reason indicator
		/// NORMAL_FAIL = "FAILED.NORMAL";
		/// NO_FIELD_FOR_VALIDATION_FAIL = "FAILED.NO_FIELD_FOR_VALIDATION";
		/// INVALID_RESOURCE_MANAGER_FAIL = "FAILED.INVALID_RESOURCE_MANAGER";
		/// INVALID_REQ_XMLDOC_FAIL = "FAILED.INVALID_REQ_XMLDOC";
		/// INVALID_VIEW_CONFIG_DOC_FAIL = "FAILED.INVALID_VIEW_CONFIG_DOC";
		/// </summary>
		public string FailReason
		{
			get{return failReason;}
			set{failReason = value;}
		}

		/// <summary>
		/// Get the collection of all the queryresults of this Job.
		/// </summary>
		public Hashtable Results
		{
			// Returns the live collection, so changes made through it show up in GetResultByName
			// and QueryResultNumber.
			get{return resultCollection;}
		}

		#endregion

		/// <summary>
		/// Add a query result.
		/// </summary>
		/// <param name="result">QueryResult object.</param>
		public void AddResult(QueryResult result)
		{
			// Results are keyed by name. As with Hashtable.Add, a second result with the same name
			// throws ArgumentException and a null name throws ArgumentNullException.
			resultCollection.Add(result.Name, result);
		}

		/// <summary>
		/// Get query result by result name.
		/// </summary>
		/// <param name="resultName">The name of result.</param>
		/// <returns>QueryResult object.</returns>
		public QueryResult GetResultByName(string resultName)
		{
			// Returns null when no result has that name.
			return (QueryResult)resultCollection[resultName];
		}

		/// <summary>
		/// Clear all the query results.
		/// </summary>
		public void ClearAllResult()
		{
			resultCollection.Clear();
		}
	}
}
