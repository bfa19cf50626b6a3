namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	/// <summary>
	/// CriteriaBrace represents that a set of criteria is enlosed with brackets and the criteria within brackets
	/// are OR'd if match = "Any"; they are AND'd if match = "All".
	/// 	example:
	/// p = ( q1 OR q2 OR q3 )
	/// m_criteriaList = { q1, q2, q3 }
	/// m_match = "Any"
	/// </summary>
	public class CriteriaBrace
	{

		private CriterionCollection m_criteriaList;
		/// <summary>
		/// m_match: how the criteria enclosed in this brace are connected, AND or OR.
		/// </summary>
		private CriteriaMatchCondition m_match;


		/// <summary>
		/// The getter never returns null. If the list was never set, or was set to null, an empty
		/// collection is created on first read.
		/// </summary>
		public CriterionCollection CriteriaList
		{
			get
			{
				if( m_criteriaList == null )
				{
					m_criteriaList = new CriterionCollection();
				}
				return m_criteriaList;
			}
			set{ m_criteriaList = value; }
		}

		/// <summary>
		/// If never set, Match holds the enum's zero value.
		/// </summary>
		public CriteriaMatchCondition Match
		{
			get{ return m_match; }
			set{ m_match = value; }
		}
	}
}
