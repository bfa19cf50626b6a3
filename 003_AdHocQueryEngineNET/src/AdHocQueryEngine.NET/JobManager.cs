/*
 * Runs an ad hoc query job one document at a time and collects the outcome in a QueryResultReader.
 * Execute picks one of three handlers by the job's serializer type. Each handler turns a document
 * into a QueryCommand through the shared command creator, runs it through the shared
 * QueryCommandExecutor, and adds one QueryResult per document. Direct queries return in-memory
 * tables and may first count rows to decide on a shortened preview query, while Xml, Csv and
 * XlsTemplate jobs write one file per document. The first failing document marks the whole reader
 * failed, clears results already gathered and stops the loop.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using log4net;
using log4net.Config;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	public class JobManager
	{
		private static readonly ILog m_logger = LogManager.GetLogger(typeof(JobManager));
		/// <summary>
		/// Row limit for direct queries; zero turns off the size check and preview mode entirely.
		/// </summary>
		private int m_maxRecordSize;
		/// <summary>
		/// Row count put into the TOP clause when a direct query is cut down to a preview.
		/// </summary>
		private int m_previewRecordSize;
		private IQueryCommandCreator m_queryCmdCreator;
		private QueryCommandExecutor m_cmdExecutor;

		/// <summary>
		/// Configures log4net from the application configuration and uses the command creator's
		/// parameterless constructor; both limits stay zero, so direct queries always run in full.
		/// </summary>
		public JobManager()
		{
			XmlConfigurator.Configure();

			m_logger.Debug("a job manager is created");
			
			m_queryCmdCreator = new TSQLQueryCommandCreator();
			m_cmdExecutor = new QueryCommandExecutor();
			m_maxRecordSize = 0;
			m_previewRecordSize = 0;
		}

		public JobManager(string metaFilePath, 
			string schemaFilePath, 
			string log4netCfgFilePath, 
			int maxRecordSize, 
			int previewSize)
		{
			XmlConfigurator.Configure(new FileInfo(log4netCfgFilePath));

			m_logger.Debug("a job manager is created with given configuration");
			m_logger.Debug("logical schema = " + metaFilePath);
			m_logger.Debug("physical schema = " + schemaFilePath);
			m_queryCmdCreator = new TSQLQueryCommandCreator(metaFilePath, schemaFilePath);
			m_cmdExecutor = new QueryCommandExecutor();

			m_maxRecordSize = maxRecordSize;
			// The preview size is clamped to the maximum, e.g. previewSize 500 with maxRecordSize
			// 200 gives 200.
			m_previewRecordSize = previewSize < maxRecordSize ? previewSize : maxRecordSize;

			m_logger.Debug("m_maxRecordSize = maxRecordSize = " + m_maxRecordSize);
		}

		/// <summary>
		/// Dispatches on ResultSerializerType and logs the outcome; document failures caught in the
		/// handlers are reported through Succeed, FailDocumentName and FailReason on the returned
		/// reader.
		/// </summary>
		public QueryResultReader Execute(QueryJobWrapper jobWrapper)
		{
			m_logger.Info("Executing job...");
			m_logger.Info("job id = " + jobWrapper.JobID);
			m_logger.Info("serializer type = " + jobWrapper.ResultSerializerType);
			m_logger.Info("total query document count = " + jobWrapper.DocumentCount);

			QueryResultReader resultReader = null;

			switch ( jobWrapper.ResultSerializerType )
			{
				case ResultSerializeType.DirectQuery:
					resultReader = directQueryJobHandler( jobWrapper );
					break;
				case ResultSerializeType.Xml:
				case ResultSerializeType.Csv:
					resultReader = serializeQueryJobHandler( jobWrapper );
					break;
				case ResultSerializeType.XlsTemplate:
					resultReader = templateRenderQueryJobHandler( jobWrapper );
					break;
				// Any other type yields a failed reader with an empty document name and no
				// results.
				default:
					resultReader = noSupportJobHandler( jobWrapper );
					break;
			}

			if (resultReader == null) {
				m_logger.Error("result reader is null");
			}
			else {
				m_logger.Info("Job finished..." + resultReader.Succeed + "( job id = " + jobWrapper.JobID + " )");
				dumpResultInfo(resultReader);
			}
			return resultReader;
		}

		public void AsyncExecute(QueryJobWrapper jobWrapper)
		{
			throw new Exception("this method is not implemented yet.");
		}

		public void Cancel()
		{
		}

		private QueryResultReader noSupportJobHandler(QueryJobWrapper jobWrapper)
		{
			QueryResultReader resultReader = new QueryResultReader(jobWrapper.JobID);
			
			setFailJobInfo(resultReader, string.Empty, "Unsupported Seralize Type: " + jobWrapper.ResultSerializerType);

			return resultReader;
		}

		/// <summary>
		/// Runs each document into an in-memory DataTable. When m_maxRecordSize is non-zero it
		/// first estimates the result size, and if the estimate exceeds the limit it rewrites the
		/// SQL to fetch only m_previewRecordSize rows.
		/// </summary>
		private QueryResultReader directQueryJobHandler(QueryJobWrapper jobWrapper)
		{
			QueryResultReader resultReader = new QueryResultReader(jobWrapper.JobID);

			//BEGIN LOOP---------------------------------------------------------
			foreach (QueryDocWrapper docWrapper in jobWrapper.GetAllQueryDocWrapper())
			{
				m_logger.Info("Executing document ...");
				m_logger.Info("document name : " + docWrapper.Name);
				m_logger.Info("document guid : " + docWrapper.Guid);
				m_logger.Info("document owner guid : " + docWrapper.UserGuid);

				QueryCommand queryCmd = null;
				string errMsg = null;

				if(jobWrapper.ResultSerializerType == ResultSerializeType.Csv || jobWrapper.ResultSerializerType == ResultSerializeType.Xml)
				{
					docWrapper.ResultType = "WFExport";
				}
				// A document whose command can't be built fails the job, and the break skips every
				// later document.
				if ( !getCommandByDoc(docWrapper, jobWrapper.DBProfile_ConnectionString, out queryCmd, out errMsg) )
				{
					m_logger.Error(errMsg);
					setFailJobInfo(resultReader, docWrapper.Name, errMsg);
					break;
				}
		
				int wfQueyCount=0;
				// An empty WFQueryCount leaves the count at zero; any other value goes through
				// int.Parse.
				if ( docWrapper.WFQueryCount != "" ) 
				{
					wfQueyCount = int.Parse(docWrapper.WFQueryCount);
				}

				m_logger.Debug("original document sql : " + queryCmd.CommandText);

				int exptedResultSize = 0;
				double checkResultSizeTime = 0;
				bool bIsPreviewMode = false;

				m_logger.Debug("m_maxRecordSize = " + m_maxRecordSize);

				// The estimate comes from the first matching case: an explicit SelectTopN above
				// the limit, then a database count when neither SelectTopN nor the WF count is
				// set, then a positive WF count, and otherwise SelectTopN itself, which is then
				// not above the limit.
				if ( m_maxRecordSize != 0 )
				{//check result size
					m_logger.Debug("checking result size ..." );
					if ( docWrapper.SelectTopN > m_maxRecordSize )
					{
						exptedResultSize = docWrapper.SelectTopN;
						bIsPreviewMode = true;
					}
					else if ( docWrapper.SelectTopN == 0 && wfQueyCount == 0 )
					{
						try 
						{
							DateTime beginQueryCountTime = DateTime.Now;
							
							// Only this branch hits the database before the main query, and its
							// duration is reported as QueryCountTime; e.g. with a limit of 1000, a
							// count of 5000 switches to preview mode.
							exptedResultSize = m_cmdExecutor.GetRecordCount(queryCmd);

							TimeSpan span = DateTime.Now.Subtract(beginQueryCountTime);

							checkResultSizeTime = span.TotalSeconds;
						}
						catch (Exception e) 
						{
							m_logger.Fatal(e.GetType().ToString() + " : " + e.Message);
							setFailJobInfo(resultReader, docWrapper.Name, e.Message);
							break;
						}

						if(exptedResultSize > m_maxRecordSize)
						{
							bIsPreviewMode = true;
						}
					}
					else if ( wfQueyCount > 0 )
					{
						exptedResultSize = wfQueyCount;
						if ( exptedResultSize > m_maxRecordSize ) 
						{
							bIsPreviewMode = true;
						}
					}
					else 
					{
						exptedResultSize = docWrapper.SelectTopN;
					}

					m_logger.Debug("expected result size = " + exptedResultSize);
					m_logger.Debug("checking time(seconds) = " + checkResultSizeTime);
				}
			
				// Preview mode caps both the document's SelectTopN and the TOP clause in the SQL
				// text to the preview size.
				if(bIsPreviewMode)
				{
					m_logger.InfoFormat("Preview mode: select top {0}", m_previewRecordSize);
					docWrapper.SelectTopN = m_previewRecordSize;
					queryCmd.CommandText = getPreviewModeSQLString(queryCmd.CommandText);
				}
		
				// Logs an equivalent sp_executesql statement and does not change the command that
				// runs.
				dumpQueryCommand(queryCmd);
			
				DataTable resultTable = null;
				double queryTime = 0;
				int actualResultSize = 0;

				try
				{
					queryTime = m_cmdExecutor.DoDirectQuery(queryCmd, out resultTable);
						
					resultTable.TableName = docWrapper.ViewID;

					if ( resultTable != null )
					{
						actualResultSize = resultTable.Rows.Count;
					}
				}
				catch (Exception e) 
				{
					m_logger.Fatal(e.GetType().ToString() + " : " + e.Message);
					setFailJobInfo(resultReader, docWrapper.Name, e.Message);
					break;
				}

				m_logger.Debug("actual result size = " + actualResultSize);
				m_logger.Debug("query time(seconds) = " + queryTime);

				QueryResult result = QueryResult.CreateMemoryResult(docWrapper.Name, resultTable);
				result.BaseViewId = docWrapper.ViewID;
				// Without a limit no estimate was made, so the expected size falls back to the
				// actual row count. Example: limit 1000, count 5000, preview 100 gives
				// ExpectedSize 5000 and ActualSize at most 100, so the check below sets
				// IsFullResult to false.
				result.ExpectedSize = m_maxRecordSize != 0 ? exptedResultSize : actualResultSize;
				result.ActualSize = actualResultSize;
				result.QueryTime = queryTime;
				result.MaxQuerySize = m_maxRecordSize;
				result.QueryCountTime = checkResultSizeTime;

				if ( result.ExpectedSize != result.ActualSize )
				{
					result.IsFullResult = false;
				}

				resultReader.AddResult( result );
			}//END LOOP------------------------------------------------

			return resultReader;
		}

		private void dumpQueryCommand(QueryCommand qCmd)
		{
			string sDeclareString="";
			string sSetValueString="";
			for(int i=0;i<qCmd.Params.Count;i++)
			{
				QueryParameter qp=qCmd.Params[i];
				string sMssqlType="";
				string sMssqlValue="";
				switch(qp.ParamType)
				{
					case DbType.Int32:
						sMssqlType="int";
						sMssqlValue=qp.ParamValue.ToString();
						break;
					case DbType.Decimal:
						sMssqlType="decimal";
						sMssqlValue=qp.ParamValue.ToString();
						break;
					case DbType.String:
						sMssqlType=string.Format("nvarchar({0})",qp.ParamValue.ToString().Length);
						sMssqlValue=string.Format("N'{0}'",qp.ParamValue.ToString());
						break;
					case DbType.DateTime:
						sMssqlType="datetime";
						sMssqlValue=string.Format("'{0}'",qp.ParamValue.ToString());
						break;
					default:
						break;
				}
				if(i>0)
				{
					sDeclareString+=",";
					sSetValueString+=",";
				}
				sDeclareString+=qp.ParamName+" "+sMssqlType;
				sSetValueString+=qp.ParamName+"="+sMssqlValue;
			}
			string sMssqlExecute=string.Format("exec sp_executesql N'{0}',N'{1}',{2}",qCmd.CommandText,sDeclareString,sSetValueString);
			m_logger.Info(sMssqlExecute);
		}

		private string sanitizeFileName(string filename)
		{
			//convert any disallowed character to '_'
			Regex sanitized_filename=new Regex("[^A-Za-z0-9+-\\.\\s]+");
			// Each run of characters other than letters, digits, whitespace and the range '+' to
			// '.' (which covers '+', ',', '-' and '.') becomes one '_', e.g. "Q1/2?" becomes
			// "Q1_2_" and "a//b" becomes "a_b".
			return sanitized_filename.Replace(filename,"_");
		}

		/// <summary>
		/// Streams each document's rows into its own file through a serializer chosen by the job's
		/// type. Each result refers to that file rather than holding rows.
		/// </summary>
		private QueryResultReader serializeQueryJobHandler(QueryJobWrapper jobWrapper)
		{
			QueryResultReader resultReader = new QueryResultReader(jobWrapper.JobID);

			//BEGIN LOOP---------------------------------------------------------
			string seriesFileFormat = getSeriesFileFormat(jobWrapper.ResultSerializerFilePath);
		
			foreach (QueryDocWrapper docWrapper in jobWrapper.GetAllQueryDocWrapper())
			{
				m_logger.Info("Executing document ...");
				m_logger.Info("document name : " + docWrapper.Name);
				m_logger.Info("document guid : " + docWrapper.Guid);
				m_logger.Info("document owner guid : " + docWrapper.UserGuid);

				QueryCommand queryCmd = null;
				string errMsg = null;

				if(jobWrapper.ResultSerializerType == ResultSerializeType.Csv || jobWrapper.ResultSerializerType == ResultSerializeType.Xml)
				{
					docWrapper.ResultType = "WFExport";
				}
				if ( !getCommandByDoc(docWrapper, jobWrapper.DBProfile_ConnectionString, out queryCmd, out errMsg) )
				{
					m_logger.Error(errMsg);
					setFailJobInfo(resultReader, docWrapper.Name, errMsg);
					break;
				}

				// Example: path out/report.csv and document "Sales Q1" give out/report_Sales
				// Q1.csv.
				string serializerFilePath = seriesFileFormat.Replace
					("#", sanitizeFileName(docWrapper.Name));

				QueryResultSerializer serializer = 
					QueryResultSerializer.GetSerializerByType(
					jobWrapper.ResultSerializerType,
					serializerFilePath,
					docWrapper.ViewID,
					jobWrapper.ITranslator,
					jobWrapper.SerializerClassName,
					jobWrapper.SerializerLibPath);

				m_logger.Info("querying with sql :" + queryCmd.CommandText);
				QueryParameterList qpList=queryCmd.Params;
				foreach(QueryParameter qp in qpList)
				{
					m_logger.DebugFormat("Paramter : {0} - {1}",qp.ParamName,qp.ParamValue);
				}

				double queryTime = 0;
				try
				{
					// The serializer writes during this call, so the returned time covers both the
					// query and serialization.
					queryTime = m_cmdExecutor.DoSerializedQuery(queryCmd, serializer);
				}
				catch (Exception e) 
				{
					m_logger.Fatal(e.GetType().ToString() + " : " + e.Message);
					setFailJobInfo(resultReader, docWrapper.Name, e.Message);
					break;
				}
				m_logger.Debug("query time(seconds) = " + queryTime);

				QueryResult result = QueryResult.CreateFileResult(docWrapper.Name, serializerFilePath);
				result.BaseViewId = docWrapper.ViewID;
				result.QueryTime = queryTime;
			
				resultReader.AddResult( result );
			}//END LOOP------------------------------------------------

			return resultReader;
		}

		/// <summary>
		/// Same per-document flow as the Xml and Csv handler, except that the rows go to an
		/// XlsTemplateRenderer. The renderer is built from the job's XLS range, translator and
		/// template path and writes to a per-document file path.
		/// </summary>
		private QueryResultReader templateRenderQueryJobHandler(QueryJobWrapper jobWrapper)
		{
			QueryResultReader resultReader = new QueryResultReader(jobWrapper.JobID);

			//BEGIN LOOP---------------------------------------------------------
			string seriesFileFormat = getSeriesFileFormat(jobWrapper.ResultSerializerFilePath);

			foreach (QueryDocWrapper docWrapper in jobWrapper.GetAllQueryDocWrapper())
			{
				m_logger.Info("Executing document ...");
				m_logger.Info("document name : " + docWrapper.Name);
				m_logger.Info("document guid : " + docWrapper.Guid);
				m_logger.Info("document owner guid : " + docWrapper.UserGuid);
				QueryCommand queryCmd = null;
				string errMsg = null;

				if(jobWrapper.ResultSerializerType == ResultSerializeType.XlsTemplate)
				{
					docWrapper.ResultType = "WFExport";
				}

				if ( !getCommandByDoc(docWrapper, jobWrapper.DBProfile_ConnectionString, out queryCmd, out errMsg) )
				{
					m_logger.Error(errMsg);
					setFailJobInfo(resultReader, docWrapper.Name, errMsg);
					break;
				}

				string renderedXlsfFilePath = seriesFileFormat.Replace("#", sanitizeFileName(docWrapper.Name));

				XlsTemplateRenderer renderer = new XlsTemplateRenderer(
					renderedXlsfFilePath, 
					jobWrapper.XlsExportInfoRange, 
					jobWrapper.ITranslator,
					jobWrapper.XlsExportInfoTemplatePath);

				m_logger.Info("querying with sql :" + queryCmd.CommandText);
				QueryParameterList qpList=queryCmd.Params;

				foreach(QueryParameter qp in qpList)
				{
					m_logger.DebugFormat("Paramter : {0} - {1}",qp.ParamName,qp.ParamValue);
				}

				double queryTime = 0;
				try
				{
					queryTime = m_cmdExecutor.DoTemplateRenderQuery(queryCmd, renderer);
				}
				catch (Exception e) 
				{
					m_logger.Fatal(e.GetType().ToString() + " : " + e.Message);
					setFailJobInfo(resultReader, docWrapper.Name, e.Message);
					break;
				}
				m_logger.Debug("query time(seconds) = " + queryTime);
					
				QueryResult result = QueryResult.CreateFileResult(docWrapper.Name, renderedXlsfFilePath);
				result.BaseViewId = docWrapper.ViewID;
				result.QueryTime = queryTime;

				resultReader.AddResult( result );
			}//END LOOP------------------------------------------------

			return resultReader;
		}

		/// <summary>
		/// Wraps command creation so every failure, including an empty command text, comes back as
		/// false plus a message instead of an exception. The handlers rely on this to fail the job
		/// and stop.
		/// </summary>
		private bool getCommandByDoc(QueryDocWrapper docWrapper, string connStr, out QueryCommand qCmd, out string errMsg)
		{
			qCmd = null;
			errMsg = string.Empty;

			try
			{
				qCmd = m_queryCmdCreator.GetQueryCommand(docWrapper, connStr);

				if ( qCmd.CommandText == string.Empty ) 
				{
					errMsg = "blank query document";
					return false;
				}
			}
			catch (AdHocQueryException e) 
			{
				errMsg = e.GetType().ToString() + " : " + e.Message;
				return false;
			}
			catch (Exception e)
			{
				errMsg = e.GetType().ToString() + " : " + e.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Forces a TOP clause at the start of the SQL: with preview size 100, "SELECT DISTINCT TOP
		/// 5000 a FROM t" becomes "SELECT DISTINCT TOP 100 a FROM t", and "SELECT a FROM t" becomes
		/// "SELECT TOP 100 a FROM t". The match is case-sensitive and anchored, so text not
		/// starting with "SELECT " is returned unchanged.
		/// </summary>
		private string getPreviewModeSQLString(string sql)
		{
			return Regex.Replace(sql, @"^SELECT (DISTINCT )?(TOP \d+ )?", "SELECT $1TOP " + m_previewRecordSize + " ");
		}

		/// <summary>
		/// Turns a path into a pattern by inserting "_#" before the last dot, e.g. out/report.csv
		/// becomes out/report_#.csv. A path with no dot is returned as is, so it gets no '#' to
		/// replace.
		/// </summary>
		private string getSeriesFileFormat(string filePath)
		{
			int pos = filePath.LastIndexOf('.');
			if ( pos != -1 )
			{
				return filePath.Insert(pos, "_#");
			}
			return filePath;
		}

		/// <summary>
		/// Marks the whole job failed and drops results from documents that had already succeeded,
		/// so a failed reader carries no results.
		/// </summary>
		private void setFailJobInfo(QueryResultReader resultReader, string failDocName, string failReason)
		{
			resultReader.Succeed = false;
			resultReader.FailDocumentName = failDocName;
			resultReader.FailReason = failReason;
			resultReader.ClearAllResult();
		}

		private void dumpResultInfo(QueryResultReader resultReader)
		{
			if ( !resultReader.Succeed )
			{
				m_logger.Debug("failed document name : " + resultReader.FailDocumentName);
				m_logger.Debug("failed reason : " + resultReader.FailReason);
			}
			m_logger.Debug("total result number : " + resultReader.QueryResultNumber);
		}
	}
}
