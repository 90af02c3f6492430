/*
 * Attaches one description string to a property or field; AllowMultiple is not set, so each member
 * carries at most one.
 */
using System;

namespace Nordenex.Search
{
	/// <summary>
	/// Description of a scheme field.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class BXDescriptionAttribute : Attribute
	{
		private string description;

		public BXDescriptionAttribute(string description)
		{
			this.description = description;
		}

		public string Description
		{
			get { return description; }
		}
	}
}
