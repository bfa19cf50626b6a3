namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	/// <summary>
	/// Translates ids and values of query metadata and results into display names.
	/// </summary>
	public interface IResultTranslator
	{
		/// <summary>
		/// Get display name of view by its id.
		/// </summary>
		string GetViewDisplayNameById(string viewId);

		/// <summary>
		/// Get display name of field by its id.
		/// </summary>
		string GetFieldDisplayNameById(string fieldId);

		/// <summary>
		/// Get display name of value by its id.
		/// </summary>
		string GetValueDisplayNameById(string valueId);

		/// <summary>
		/// Get display name of a value of the given field.
		/// </summary>
		string GetValueDisplayNameByValue(string fieldId, string name);

		/// <summary>
		/// Get display name of category by its id.
		/// </summary>
		string GetCategoryDisplayNameById(string cateId);

		/// <summary>
		/// Check if the field values can be translated.
		/// </summary>
		bool IsTranslatableField(string fieldId);
	}
}
