using System.Collections.Generic;
using System.Web.UI;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	/// <summary>
	/// HTML editor of one typed field value: loads the value, renders the input under a form field
	/// name, validates and saves what was posted under that name.
	/// </summary>
	public interface IBXFieldEditor<T>
	{
		void Load(T value, BXParamsBag<object> settings);
		string Render(string formFieldName, string uniqueID);
		void Render(string formFieldName, string uniqueID, HtmlTextWriter writer);
		T Save(string formFieldName);
		/// <summary>
		/// Adds the messages of what is wrong to errors; true when the posted value is valid.
		/// </summary>
		bool Validate(string formFieldName, ICollection<string> errors);
	}
}
