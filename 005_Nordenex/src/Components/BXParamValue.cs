/*
 * Holds a display title paired with a string value; both can be changed after construction and
 * neither is checked for null.
 */
using System.Web;

namespace Nordenex.Components
{
	/// <summary>
	/// Summary description for BXParamValue.
	/// </summary>
	public sealed class BXParamValue
	{
		private string title;
		private string value;

		public string Title
		{
			set { title = value; }
			get { return title; }
		}

		public string Value
		{
			set { this.value = value; }
			get { return value; }
		}

		public BXParamValue(string title, string value)
		{
			this.title = title;
			this.value = value;
		}
	}
}
