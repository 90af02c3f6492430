using System;

namespace Nordenex.Search
{
	/// <summary>
	/// Whether a scheme field is shown to users browsing the entity's fields.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class BXBrowsableAttribute : Attribute
	{
		private bool browsable;

		public BXBrowsableAttribute(bool browsable)
		{
			this.browsable = browsable;
		}

		public bool Browsable
		{
			get { return browsable; }
		}
	}
}
