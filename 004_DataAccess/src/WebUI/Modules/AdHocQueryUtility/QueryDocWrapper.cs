namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// One query of a job: the wrapper the pages, the engine and the reports use over a QueryDoc.
	/// All but NewInstace stands in the QueryDoc, as QueryJobWrapper keeps only the QueryDoc.
	/// </summary>
	public class QueryDocWrapper
	{
		private QueryDoc queryDoc;
		private bool newInstance = true;

		public QueryDocWrapper()
		{
			queryDoc = new QueryDoc();
			queryDoc.Guid = System.Guid.NewGuid().ToString();
		}

		public QueryDocWrapper( QueryDoc doc )
		{
			queryDoc = doc;
		}

		public QueryDoc QueryDoc { get { return queryDoc; } }

		public string Name { get { return queryDoc.Name; } set { queryDoc.Name = value; } }
		public string Guid { get { return queryDoc.Guid; } set { queryDoc.Guid = value; } }
		public string UserGuid { get { return queryDoc.UserGuid; } set { queryDoc.UserGuid = value; } }
		public string ViewID { get { return queryDoc.ViewID; } set { queryDoc.ViewID = value; } }
		public string ReferenceKey { get { return queryDoc.ReferenceKey; } set { queryDoc.ReferenceKey = value; } }
		public string ResultType { get { return queryDoc.ResultType ?? string.Empty; } set { queryDoc.ResultType = value; } }
		public string WFQueryCount { get { return queryDoc.WFQueryCount ?? string.Empty; } set { queryDoc.WFQueryCount = value; } }

		/// <summary>False for a saved query loaded back.</summary>
		public bool NewInstace { get { return newInstance; } set { newInstance = value; } }

		public ViewType ViewType
		{
			get { return (ViewType)Enum.Parse(typeof(ViewType), queryDoc.ViewType); }
			set { queryDoc.ViewType = value.ToString(); }
		}

		public bool OnlyCALLEDORSelected
		{
			get { return queryDoc.OnlyCALLEDORSelected == bool.TrueString; }
			set { queryDoc.OnlyCALLEDORSelected = value.ToString(); }
		}

		public bool SelectDistinct
		{
			get { return queryDoc.SelectClause.Distinct == bool.TrueString; }
			set { queryDoc.SelectClause.Distinct = value.ToString(); }
		}

		public int SelectTopN
		{
			get { return string.IsNullOrEmpty(queryDoc.SelectClause.TopN) ? 0 : int.Parse(queryDoc.SelectClause.TopN); }
			set { queryDoc.SelectClause.TopN = value.ToString(); }
		}

		public SelectClause SelectClause { get { return queryDoc.SelectClause; } }
		public WhereClause WhereClause { get { return queryDoc.WhereClause; } }
		public ParameterClause ParameterClause { get { return queryDoc.ParameterClause; } }

		/// <summary>Criteria in brackets; empty when the criteria are not grouped.</summary>
		public List<CriteriaBrace> BraceList { get { return queryDoc.CriteriaBraceList; } }

		/// <summary>"field1, field2"; empty when there is no grouping.</summary>
		public string GroupByClause
		{
			get { return queryDoc.GroupByClause.value ?? string.Empty; }
			set { queryDoc.GroupByClause.value = value; }
		}

		/// <summary>"field1 ASC, field2 DESC"; empty when there is no ordering.</summary>
		public string OrderByClause
		{
			get { return queryDoc.OrderByClause.value ?? string.Empty; }
			set { queryDoc.OrderByClause.value = value; }
		}

		public void AddCriterion( Criterion criterion )
		{
			queryDoc.WhereClause.Add(criterion);
		}

		/// <summary>A parameter of an inline table function that takes the function's default.</summary>
		public void AddParameter( string name )
		{
			Parameter parameter = new Parameter();
			parameter.name = name;
			parameter.Value = string.Empty;
			parameter.DefaultValue = true;
			queryDoc.ParameterClause.Add(parameter);
		}

		public void AddParameter( string name, string value )
		{
			Parameter parameter = new Parameter();
			parameter.name = name;
			parameter.Value = value;
			queryDoc.ParameterClause.Add(parameter);
		}

		public void AddSelectField( string fieldId )
		{
			AddSelectField(fieldId, string.Empty, string.Empty);
		}

		public void AddSelectField( string fieldId, string functorId, string alias )
		{
			SelectField field = new SelectField();
			field.FieldID = fieldId;
			field.FunctorID = functorId;
			field.AliasName = alias;
			field.FixedValue = string.Empty;
			queryDoc.SelectClause.Add(field);
		}

		public void AddGroupByItem( string fieldId )
		{
			GroupByClause = GroupByClause == string.Empty ? fieldId : GroupByClause + ", " + fieldId;
		}
	}
}
