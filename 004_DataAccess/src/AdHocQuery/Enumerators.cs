namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;

	/// <summary>
	/// Enumeration defines serialize type for query result.
	/// </summary>
	public enum ResultSerializeType
	{
		/// <summary>
		/// Values follow declaration order, so XML is 0 and the later Xml is 7. The upper-case and
		/// mixed-case names are different values.
		/// </summary>
		XML,
		CSV ,
		XLS,
		/// <summary>
		///  Do not return result at all
		/// </summary>
		None,
		/// <summary>
		/// Defined by individual client
		/// </summary>
		Extend,
		/// <summary>
		/// Not supported serialize type
		/// </summary>
		NoSupport,
		DirectQuery,
		Xml,
		Csv,
		XlsTemplate,
		/// <summary>
		/// These aliases share a value with an earlier member, so RST_XML == Xml == XML_STREAM and
		/// MEMORY == DirectQuery. A switch cannot list both names of a pair, and ToString on such a
		/// value may give either name.
		/// </summary>
		RST_XML = Xml,
		RST_CSV = Csv,
		MEMORY = DirectQuery,
		XML_STREAM = Xml
	};

	/// <summary>
	/// Enumeration defines query view type
	/// </summary>
	public enum ViewType
	{
		/// <summary>
		/// default value.
		/// </summary>
		Normalized, 
		InlineTable,
		AtomView,
		FunctionView,
		Log,
		Summary };

	/// <summary>
	/// PaFW internal used value sources
	/// </summary>
	public enum SrcKeyType
	{ 
		/// <summary>
		/// parameter data
		/// </summary>
		Param,
		/// <summary>
		/// system entity views
		/// </summary>
		Field
	};

	/// <summary>
	/// Indicator of value set types
	/// </summary>
	public enum ValueSetGeneratedType
	{ 
		embedded, 
		SQLQuery 
	};


	/// <summary>
	/// Indicator of criterion conditions.
	/// </summary>
	public enum CriteriaMatchCondition
	{ 
		AND, 
		OR 
	};

	/// <summary>
	/// Indicator of criterion types
	/// </summary>
	public enum CriterionType
	{ 
		Custom, 
		System ,
		Parameter,
		EventCriterion,
		RecordCriterion
	};

	/// <summary>
	/// Indicator of operands involved in expression
	/// </summary>
	public enum OperandType 
	{ 
		Single, 
		Dual 
	};

	/// <summary>
	/// Indicator of operator types
	/// </summary>
	public enum OperatorID
	{
		/// <summary>
		/// Values count up from NONE = 0 in declaration order, so inserting or moving a member
		/// shifts the number of every later operator.
		/// </summary>
		NONE,
		OP_EQUAL, //=
		OP_NOT_EQUAL, //!=
		OP_GREAT,//>
		OP_GREAT_EQUAL,//>=
		OP_LESS,//<
		OP_LESS_EQUAL,//<=
		OP_ONE_OF,//in
		OP_NOT_ONE_OF, //not in
		OP_BETWEEN, //between timeStamp1 and timestamp2
		OP_NOT_BETWEEN, //not between  timeStamp1 and timestamp2
		OP_CONTAIN, // LIKE '%abc%'
		
		// replicated from  PaFW PProtocol, OperatorDef.h
	    OP_STR_EQUAL, // = abc 
	    OP_STR_NOT_EQUAL, // != abc
	    OP_STR_GREAT, // > abc
	    OP_STR_GREAT_EQUAL, // >= abc
	    OP_STR_LESS, // < abc
	    OP_STR_LESS_EQUAL, // <= abc
		OP_STR_ONE_OF, // in (a,b,c)
		OP_STR_NOT_ONE_OF, // not in (a,b,c)
		OP_STR_BETWEEN,  // between timeStamp1 timestamp2(inclusive)
		OP_STR_NOT_BETWEEN,  // not between timeStamp1 timestamp2(inclusive)
		OP_STR_CONTAIN, // LIKE %abc%
	    OP_STR_NOT_CONTAIN, // NOT LIKE %abc%
	    OP_STR_START_WITH,  //LIKE %abc
	    OP_STR_NOT_START_WITH, // NOT LIKE %abc
	    OP_STR_END_WITH, // LIKE abc%
	    OP_STR_NOT_END_WITH, // NOT LIKE abc%
		OP_STR_FROM_TO, // like from (time1,time2) to (time1,time2)
		OP_IP_RANGE // an IP address between two addresses
	};
	
	/// <summary>
	/// Indicator of field filter types.
	/// </summary>
	public enum FieldFilterType 
	{ 
		/// <summary>
		/// None is 0, so a field whose filter type was never set reads as None.
		/// </summary>
		None = 0,
		Optional,
		Required
	};

	/// <summary>
	/// Indicator of field selecter types.
	/// </summary>
	public enum FieldSelectType 
	{
		None = 0,
		Optional, 
		DefaultSelected,
		Hidden,
		/// <summary>
		/// notSelected is the same value as None, not a separate state.
		/// </summary>
		notSelected = None
	};

	/// <summary>
	/// Indicator of field types. 
	/// </summary>
	public enum FieldType
	{
		None = 0,
		Text,
		List, 
		Date,
		Ip_Wizard,
		Machine_Wizard,
		Date_Wizard,
		User_Identity,
		Collection,
		Datetime,
		EntityGuid,
		MyAccount
	};

	/// <summary>
	/// Indicator of selection modes
	/// </summary>
	public enum SelectMode 
	{
		Single, 
		Multi
	};

	/// <summary>
	/// Indicator of order types
	/// </summary>
	public enum OrderByClauseType
	{
		/// <summary>
		/// ASC is 0, so a default-initialised order is ascending.
		/// </summary>
		ASC,DESC
	};

	/// <summary>
	/// Indicator of hidden fields
	/// </summary>
	public enum HiddenFieldType 
	{ 
        Entity = 0,
		Time,
		User 
	};
	
	/// <summary>
	/// This is a replication of the <ReqXMLSchema.h>...<AsChemDeclaration> of PaFW
	/// </summary>
	public struct Declarations
	{
		/// <summary>
		/// the version of Ad-Hoc query Schema
		/// </summary>
		public const string SchemaVersion ="";
	};


}
