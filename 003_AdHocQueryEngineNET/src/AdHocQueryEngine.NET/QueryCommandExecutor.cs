/*
 * Executes QueryCommand objects against whatever ADO.NET provider each command names, through
 * DbProviderFactories. Each call creates its own connection from the command's connection string
 * and copies the command's parameters onto a provider command. The using block disposes that
 * connection when the call ends. The three query methods return elapsed wall-clock seconds, while
 * GetRecordCount returns a row estimate.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	public class QueryCommandExecutor
	{
		public QueryCommandExecutor()
		{
		}

		/// <summary>
		/// Get the query result count.
		/// </summary>
		/// <param name="qCmd"></param>
		/// <returns>query result count</returns>
		public int GetRecordCount(QueryCommand qCmd)
		{
			// Runs each count statement in SelectCountCmdText on one parameterized command and
			// multiplies the non-zero results, e.g. counts 3 and 4 give 12. A zero stops the loop
			// and returns 0, and an empty list also returns 0. A timeout of 0 lets each count run
			// without limit.
			int count = 0;
			DbProviderFactory fact = DbProviderFactories.GetFactory(qCmd.ProviderName);
			using ( DbConnection conn = fact.CreateConnection() )
			{
				conn.ConnectionString = qCmd.ConnString;
				conn.Open();

				DbCommand command = getCmdWithParamters(qCmd.Params, conn, fact);
					
				foreach(string cmdText in qCmd.SelectCountCmdText)
				{
					command.CommandText = cmdText;
					command.CommandTimeout = 0;
						
					int tempCount = Convert.ToInt32(command.ExecuteScalar());
					if ( tempCount == 0 ) 
					{
						count = 0;
						break;
					}
					if ( count == 0 ) 
					{
						count = tempCount;
					}
					else
					{
						count = count * tempCount;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Builds a command on the connection with one provider parameter per QueryParameter,
		/// copying type, name and value; a null list gives a command with no parameters.
		/// </summary>
		private DbCommand getCmdWithParamters(QueryParameterList queryParameterList, DbConnection conn, DbProviderFactory fact)
		{
			DbCommand command = conn.CreateCommand();
			if (queryParameterList != null)
			{
				for(int j=0; j<queryParameterList.Count; j++)
				{
					DbParameter param = fact.CreateParameter();

					param.DbType = queryParameterList[j].ParamType;
					param.ParameterName = queryParameterList[j].ParamName;
					param.Value = queryParameterList[j].ParamValue;
					command.Parameters.Add(param);
				}
			}
			return command;
		}

		/// <summary>
		/// Do a query and fill the result to a data table
		/// </summary>
		/// <param name="qCmd"></param>
		/// <param name="table"></param>
		public double DoDirectQuery(QueryCommand qCmd, out DataTable table)
		{
			table = new DataTable();
			
			double queryDuration = 0; 
			
			DbProviderFactory fact = DbProviderFactories.GetFactory(qCmd.ProviderName);
			using ( DbConnection conn = fact.CreateConnection() )
			{
				conn.ConnectionString = qCmd.ConnString;
				
				DbCommand command = getCmdWithParamters(qCmd.Params, conn, fact);
				command.CommandText=qCmd.CommandText;	
				// Direct queries get a 600-second timeout, while the count, serialize and render
				// paths use 0, meaning no limit.
				command.CommandTimeout=600;

				DbDataAdapter adapter = fact.CreateDataAdapter();
				adapter.SelectCommand = command;

				DateTime beginQueryTime = DateTime.Now;

				// Fill opens the still-closed connection itself and closes it afterwards, which is
				// why Open is not called above.
				adapter.Fill(table);

				TimeSpan span = DateTime.Now.Subtract(beginQueryTime);

				queryDuration = span.TotalSeconds;
			}
			return queryDuration;
		}

		/// <summary>
		/// Do a query and serialize the result reader by given serializer
		/// </summary>
		/// <param name="qCmd"></param>
		/// <param name="serializer"></param>
		public double DoSerializedQuery(QueryCommand qCmd, QueryResultSerializer serializer)
		{
			double queryDuration = 0;

			DbProviderFactory fact = DbProviderFactories.GetFactory(qCmd.ProviderName);
			using (DbConnection conn = fact.CreateConnection())
			{
				conn.ConnectionString = qCmd.ConnString;
				conn.Open();
				
				DbCommand command = getCmdWithParamters(qCmd.Params, conn, fact);

				command.CommandText = qCmd.CommandText;
				command.CommandTimeout = 0;
				
				DbDataReader reader = null;

				// The finally block closes the reader even when the serializer throws, before the
				// using block disposes the connection; the exception still reaches the caller.
				try 
				{
					DateTime beginQueryTime = DateTime.Now;

					reader = command.ExecuteReader();
					serializer.serialize(reader);

					TimeSpan span = DateTime.Now.Subtract(beginQueryTime);

					queryDuration = span.TotalSeconds;
				}
				finally
				{
					if(reader != null)
					{
						reader.Close();
					}
				}
			}
			return queryDuration;
		}

		/// <summary>
		/// Do a query and render result reader by given renderer
		/// </summary>
		/// <param name="qCmd"></param>
		/// <param name="renderer"></param>
		public double DoTemplateRenderQuery(QueryCommand qCmd, XlsTemplateRenderer renderer)
		{
			// Same flow as DoSerializedQuery, with the renderer consuming the reader, so the
			// timing includes rendering.
			double queryDuration = 0; 

			DbProviderFactory fact = DbProviderFactories.GetFactory(qCmd.ProviderName);
			using (DbConnection conn = fact.CreateConnection())
			{
				conn.ConnectionString = qCmd.ConnString;
				conn.Open();
				
				DbCommand command = getCmdWithParamters(qCmd.Params, conn, fact);

				command.CommandText = qCmd.CommandText;
				command.CommandTimeout = 0;
				
				DbDataReader reader = null;

				try 
				{
					DateTime beginQueryTime = DateTime.Now;

					reader = command.ExecuteReader();
					renderer.render(reader);

					TimeSpan span = DateTime.Now.Subtract(beginQueryTime);

					queryDuration = span.TotalSeconds;
				}
				finally
				{
					if(reader != null)
					{
						reader.Close();
					}
				}
			}
			return queryDuration;
		}
	}
}
