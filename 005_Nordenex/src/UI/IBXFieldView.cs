using System.Web.UI;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	/// <summary>
	/// Read-only HTML view of one typed field value.
	/// </summary>
	public interface IBXFieldView<T>
	{
		void Init(T value, BXParamsBag<object> settings);
		string Render(string uniqueId);
		void Render(string uniqueId, HtmlTextWriter writer);
		/// <summary>
		/// True when there is no value to show.
		/// </summary>
		bool IsEmpty { get; }
	}
}
