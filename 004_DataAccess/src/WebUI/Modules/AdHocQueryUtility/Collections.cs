/*
 * Four typed wrappers over ArrayList, one each for QueryDoc, SelectField, Criterion and Parameter,
 * add Add, Insert, Remove and an indexer that take and return the element type, so callers need no
 * casts. The inherited object-typed ArrayList members stay callable, so the typed overloads narrow
 * what callers see but not what the list can hold.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Collections;
	using System.Xml.Serialization;
	using System.ComponentModel;


	/// <summary>
	/// Summary description for QueryDocCollection.
	/// </summary>
	[Serializable()]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class QueryDocCollection : System.Collections.ArrayList
	{
		/// <summary>
		/// Returns the same object it appended, so a caller can add it and keep configuring it in
		/// one expression.
		/// </summary>
		public QueryDoc Add( QueryDoc obj )
		{
			base.Add( obj );
			return obj;
		}
		/// <summary>
		/// Appends a newly constructed default QueryDoc and hands it back for the caller to fill
		/// in.
		/// </summary>
		public QueryDoc Add()
		{
			return this.Add(new QueryDoc());
		}
		public void Insert ( int index, QueryDoc obj )
		{
			base.Insert ( index, obj );
		}
		/// <summary>
		/// Removes only the first element equal to obj; if obj is absent, the list is left
		/// unchanged.
		/// </summary>
		public void Remove( QueryDoc obj )
		{    
			base.Remove(obj);
		}
		public QueryDoc this[int index]  
		{
			get
			{
				// The cast throws InvalidCastException if an element of another type was put in
				// through an inherited object overload.
				return (QueryDoc) base[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}

	/// <summary>
	/// Summary description for SelectFieldCollection.
	/// </summary>
	[Serializable()]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class SelectFieldCollection : System.Collections.ArrayList
	{
		public SelectField Add( SelectField obj )
		{
			base.Add( obj );
			return obj;
		}

		public SelectField Add()
		{
			return this.Add(new SelectField());
		}

		public void Insert ( int index, SelectField obj )
		{
			base.Insert ( index, obj );
		}

		public void Remove( SelectField obj )
		{    
			base.Remove(obj);
		}

		public SelectField this[int index]  
		{
			get
			{
				// Same cast-on-read rule as QueryDocCollection's indexer: an element that is not a
				// SelectField fails here.
				return (SelectField) base[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}

	/// <summary>
	/// Summary description for CriterionCollection.
	/// </summary>
	[Serializable()]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class CriterionCollection : System.Collections.ArrayList
	{
		public Criterion Add( Criterion obj )
		{
			base.Add( obj );
			return obj;
		}

		public Criterion Add()
		{
			return this.Add(new Criterion());
		}

		public void Insert ( int index, Criterion obj )
		{
			base.Insert ( index, obj );
		}

		public void Remove( Criterion obj )
		{    
			base.Remove(obj);
		}

		public Criterion this[int index]  
		{
			get
			{
				return (Criterion) base[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}
	
	/// <summary>
	/// Summary description for ParameterCollection.
	/// </summary>
	[Serializable()]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class ParameterCollection : System.Collections.ArrayList
	{
		public Parameter Add( Parameter obj )
		{
			base.Add( obj );
			return obj;
		}

		public Parameter Add()
		{
			return this.Add(new Parameter());

		}

		public void Insert ( int index, Parameter obj )
		{
			base.Insert ( index, obj );
		}

		public void Remove( Parameter obj )
		{    
			base.Remove(obj);
		}

		public Parameter this[int index]  
		{
			get
			{
				return (Parameter) base[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}
}
