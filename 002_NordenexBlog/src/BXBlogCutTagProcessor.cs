using System;
using Nordenex.CommunicationUtility;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents an object that process cut markup. This class is specific to blog processing.
	/// </summary>
	public class BXBlogCutTagProcessor : BXBBCodeTagProcessor
	{
		/// <summary>
		/// Holds processor data.
		/// </summary>
		private class Data
		{
			/// <summary>
			/// Gets or sets a flag indicating whether to render cut markups as a link to transfer control to visitor.
			/// </summary>
			/// <value>A flag indicating whether to render cut markups as a link to transfer control to visitor.</value>
			public bool HideCut = false;

			public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut;

			public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut;

			public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut;

			public void DoRenderBeginCut(object sender, BXBlogCutTagEventArgs args)
			{
				if(RenderBeginCut != null)
				{
					// Handlers receive the shared data object as sender, not the processor.
					RenderBeginCut(this, args);
				}
			}

			public void DoRenderEndCut(object sender, BXBlogCutTagEventArgs args)
			{
				if(RenderEndCut != null)
				{
					RenderEndCut(this, args);
				}
			}

			public void DoRenderHideCut(object sender, BXBlogCutTagEventArgs args)
			{
				if (RenderHideCut != null)
				{
					RenderHideCut(this, args);
				}
			}
		}

		/// <summary>
		/// Holds processor data.
		/// </summary>
		private Data data;

		/// <summary>
		/// Gets or sets a flag indicating whether to render cut markups as a link to transfer control to visitor.
		/// </summary>
		/// <value>A flag indicating whether to render cut markups as a link to transfer control to visitor.</value>
		public bool HideCut
		{
			get { return data.HideCut; }
			set { data.HideCut = value; }
		}

		public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut
		{
			add { data.RenderBeginCut += value; }
			remove { data.RenderBeginCut -= value; }
		}

		public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut
		{
			add { data.RenderEndCut += value; }
			remove { data.RenderEndCut -= value; }
		}

		public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut
		{
			add { data.RenderHideCut += value; }
			remove { data.RenderHideCut -= value; }
		}

		/// <summary>
		/// The option passed with cut tag.
		/// </summary>
		private string option;

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogCutTagProcessor"/> class.
		/// </summary>
		public BXBlogCutTagProcessor()
		{
			data = new Data();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogCutTagProcessor" /> class.
		/// </summary>
		private BXBlogCutTagProcessor(Data data)
		{
			this.data = data;
		}

		/// <summary>
		/// Produces this instance.
		/// </summary>
		/// <returns>A new instance of the same processor type, which may carry same settings.</returns>
		public override BXBBCodeTagProcessor Produce()
		{
			// Produced copies share this processor's data, so settings changed on the original
			// apply to them too.
			return new BXBlogCutTagProcessor(data);
		}

		/// <summary>
		/// This method is called by the framework when BBCode open tag markup is encountered.
		/// </summary>
		/// <param name="tagNameLowerCase">The name of the tag in lower case.</param>
		/// <param name="level">The level of code dept. Tags, processed by the current handler have override.</param>
		/// <param name="option">The tag option (parameter).</param>
		/// <returns>The content mode that specifies how inner contents are treated.</returns>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			// The option is kept until Close, which passes it to the render events.
			this.option = option;
			return BXBBCodeContentMode.ProcessAsChildTags;		//As if no action
		}

		/// <summary>
		/// This method is called by the framework when BBCode close tag markup is encountered.
		/// </summary>
		/// <param name="tagNameLowerCase">The name of the tag in lower case.</param>
		/// <param name="level">The level of code dept. Tags, processed by the current handler have override.</param>
		/// <param name="content">The rendered content of the tag body.</param>
		/// <param name="start">The index of the first character of the tag body in <paramref name="content"/> string.</param>
		/// <param name="length">The number of character occupied by tag body within <paramref name="content"/> string.</param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			// Handlers write through the args writer, the same writer the tag body is rendered to.
			BXBlogCutTagEventArgs args = new BXBlogCutTagEventArgs(option, TagWriter.Writer);
			if (!HideCut)
			{
				data.DoRenderBeginCut(this, args);
				// The body is rendered with a filter denying this same tag, so a cut nested inside
				// a cut is not processed as a cut.
				TagWriter.Process(content, start, length, new BXBBCodeTagDenyFilter(tagNameLowerCase));
				data.DoRenderEndCut(this, args);
			}
			else
			{
				// When cuts are hidden the body is not rendered at all; only the hide-cut handlers
				// write output.
				data.DoRenderHideCut(this, args);
			}
		}
	}
}
