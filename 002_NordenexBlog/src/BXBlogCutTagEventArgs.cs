using System;
using System.IO;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents the event arguments object used in <see cref="BXBlogCutTagProcessor"/> BBCodeTag rendering events.
	/// </summary>
	public class BXBlogCutTagEventArgs : EventArgs
	{
		/// <summary>
		/// Holds property values.
		/// </summary>
		private readonly TextWriter writer;

		/// <summary>
		/// Holds property values.
		/// </summary>
		private readonly string option;

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogCutTagEventArgs" /> class.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="option">The option.</param>
		internal BXBlogCutTagEventArgs(string option, TextWriter writer)
		{
			// Note that the parameter order is option first, then writer.
			this.writer = writer;
			this.option = option;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the writer.
		/// </summary>
		/// <value>The writer.</value>
		public TextWriter Writer
		{
			// Handlers write their markup to this writer so it appears in place of the cut tag.
			get { return writer; }
		}

		/// <summary>
		/// Gets the option.
		/// </summary>
		/// <value>The option.</value>
		public string Option
		{
			// Holds the value given after "=" in the cut tag, as passed by the processor.
			get	{ return option; }
		}

		#endregion
	}
}
