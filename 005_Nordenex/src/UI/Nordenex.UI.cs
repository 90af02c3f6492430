/*
 * Attribute that marks a class and can carry an optional page title, set through the constructor
 * or the Title property.
 */
using System;

namespace Nordenex.UI
{
	public class BXPublicPageAttribute : Attribute
	{
		#region private fields
		private string title;
		#endregion

		#region public properties
		public string Title
		{
			get { return title; }
			set { title = value; }
		}
		#endregion

		#region constructors & destructors
		public BXPublicPageAttribute()
		{
		}

		public BXPublicPageAttribute(string title)
		{
			this.title = title;
		}
		#endregion
	}
}
